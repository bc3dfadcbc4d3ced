/*
 * Records that a waybill's equipment has arrived for a receipt and brings the matching appointment
 * up to date. Excute runs a fixed sequence. Init registers the receipt in the shared
 * CacheReceiptRelatedData and loads the appointment for receipt and waybill. Validation rejects a
 * missing order or an empty waybill. CreateEquipment inserts or updates the equipment row through
 * ReceiptEquipmentDetailService. ModifyAppointment sets the appointment to status 30, or creates
 * one. SetIsCreateAppointment must be called before Excute if a missing appointment is to be
 * created. CheckEquipmentNo and GenerateEquipmentNo are separate helpers for callers that check or
 * produce a waybill number.
 */
using System;
using System.Linq;
using Dapper;
using Quantum.Framework;

using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.TaskWave;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Others;
using SCM.WMS7.DTO.other.QUARETOR;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;


using static SCM.WMS7.Service.Common.CommonMethod;

using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class EquipmentArrivalProcess
    {
        IWmsWorkContext unity;

        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        string waybillNo;
        // The equipment status this process records: arrived ("11", the status an existing row is set to below).
        readonly string equipmentArrivalStatus = "11";
        ReceiptEquipmentDetailService equipMentService;

        /// <summary>
        /// Loaded by Init and reused by HasAppointmentExist and ModifyAppointment, so an existing
        /// appointment is queried only once per Excute call.
        /// </summary>
        receipt_appointment_detail appointmentDetail;
        /// <summary>
        /// False unless SetIsCreateAppointment(true) was called, in which case a waybill with no
        /// appointment gets none created.
        /// </summary>
        bool isCreateAppointment;

        BaseService baseService;
        decimal appointmentLineId;
        CacheReceiptRelatedData cacheReceiptRelatedData;

        public EquipmentArrivalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            equipMentService = unity.Resolve<ReceiptEquipmentDetailService>();
            baseService = unity.Resolve<BaseService>();
            cacheReceiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        void Init(string receiptId,string waybillNo)
        {
            // Register is called only when the cached order id differs, so repeated calls for the
            // same receipt keep what is already cached.
            if (cacheReceiptRelatedData.OrderId != receiptId)
            {
                appointmentLineId = default;
                cacheReceiptRelatedData.Register(receiptId, null, null, null);
            }

            this.waybillNo = waybillNo;
            this.appointmentDetail = GetAppointment(receiptId, waybillNo);
        }

        public void Excute(string receiptId, string waybillNo)
        {
            this.waybillNo = waybillNo;
            Init(receiptId, this.waybillNo);
            Validation();
            CreateEquipment();
            ModifyAppointment();
        }

        void Validation()
        {
            // Runs after Init, so the order checked is the one cached for receiptId.
            if (cacheReceiptRelatedData.GetOrder() == null)
            {
                throw new BusinessException("入库单不存在或已删除");
            }

            if (string.IsNullOrEmpty(this.waybillNo))
            {
                throw new BusinessException(C.R("运单号不能为空"));
            }
        }

        void ModifyAppointment()
        {          
            // An existing appointment is marked 30, the same status CreateAppointment gives a new
            // one.
            if (HasAppointmentExist(cacheReceiptRelatedData.OrderId, waybillNo))
            {
                this.appointmentDetail.APPOINTMENT_STATUS = 30;
                repo.Update(appointmentDetail);
            }
            else
            {
                if (isCreateAppointment) CreateAppointment();
            }
        }

        bool HasAppointmentExist(string receiptId, string waybillNo)
        {
            if (appointmentDetail == null)
            {
                // Queries again only when Init found nothing; a row already loaded is not
                // refreshed here.
                appointmentDetail = GetAppointment(receiptId, waybillNo);                
            }
            return appointmentDetail != null;
        }
      
        void CreateEquipment()
        {  
            // The service gets the cached receipt id and the waybill before Exist, Create or
            // Update run.
            equipMentService.Init(cacheReceiptRelatedData.OrderId,waybillNo);
            if (!equipMentService.Exist())
            {
                equipMentService.Create(this.GenerateEquipmentData());
            }
            else
            {
                // For an existing row the status becomes "11", and the status record is stamped
                // with the current user as executor and the same current time as begin and end.
                equipMentService.Update(
                x => new receipt_equipment_detail
                {
                    EQIPMENT_STATUS = "11"
                });

                var _userId = UserContext.GetLoginUser().UserID;
                equipMentService.UpdateStaus(this.equipmentArrivalStatus,x => new receipt_equipment_status
                {
                    EXECUTE_BY = _userId,EXECUTE_B_DATE = DateTime.Now,EXECUTE_E_DATE = DateTime.Now
                });
            }         
        }

        public void SetIsCreateAppointment(bool isCreateAppointment)
        {
            this.isCreateAppointment = isCreateAppointment;
        }

        ReceiptEquipmentDetailEditDTO GenerateEquipmentData()
        {
            return new ReceiptEquipmentDetailEditDTO
            {
                RECEIPT_ID = cacheReceiptRelatedData.OrderId,
                EQUIPMENT_NO = this.waybillNo,
                EQIPMENT_STATUS = equipmentArrivalStatus
            };
        }

        /// <summary>
        /// The waybill number is matched against APPOINTMENT_EQUIPMENT_ID; a null result is what
        /// HasAppointmentExist treats as no appointment.
        /// </summary>
        receipt_appointment_detail GetAppointment(string receiptId, string equipmentId)
        {
            return repo.Get<receipt_appointment_detail>(a => a.RECEIPT_ID == receiptId
            && a.APPOINTMENT_EQUIPMENT_ID == equipmentId);
        }

        decimal GetAppointmentDetailMaxLineId()
        {
            // Takes the highest LINE_ID among this receipt's appointment lines; with no lines,
            // FirstOrDefault yields 0.
            return repo.GetQueryableByQuery<receipt_appointment_detail>(a => a.RECEIPT_ID == this.cacheReceiptRelatedData.OrderId)
                .OrderByDescending(a => a.LINE_ID).Select(w => w.LINE_ID).FirstOrDefault();
        }        

        decimal GenerateNextAppointmentLineId() => GetAppointmentDetailMaxLineId() + 1;

        void CreateAppointment()
        {
            receipt_appointment_detail appoint = new receipt_appointment_detail();
            appoint.WH_ID = CommonMethod.GetWhGid(unity);
            appoint.RECEIPT_ID = cacheReceiptRelatedData.OrderId;
            // Needs the cached order, which Validation has already checked for null.
            appoint.EXTERNAL_RECEIPT_ID = cacheReceiptRelatedData.GetOrder().EXTERNAL_RECEIPT_ID;
            appoint.LINE_ID = GenerateNextAppointmentLineId();
            appoint.APPOINTMENT_EQUIPMENT_ID = this.waybillNo;
            appoint.APPOINTMENT_STATUS = 30;
            // The row is normalised by ConvertNULL and filled by AutoFillModelData before it is
            // inserted through the unit of work.
            CommonMethod.ConvertNULL(appoint, true);
            baseService.AutoFillModelData(appoint);
            unitOfWorkWrap.Insert(appoint);
        }

        public void CheckEquipmentNo(string equipmentNo)
        {
            // Null and empty both throw; a whitespace-only number passes.
            if (string.IsNullOrEmpty(equipmentNo))
            {
                throw new BusinessException("运单号不能为空");
            }
        }

        public string GenerateEquipmentNo(string arrivalType)
        {
            var arrivalTypes = GetSysCodeDictonary("EhsysArrivalType", this.unity);

            // The dictionary lookup uses arrivalType exactly as given, while the ONESELF/OTHER
            // test ignores case.
            if (!string.IsNullOrEmpty(arrivalType) && arrivalTypes.ContainsKey(arrivalType))
            {
                if (arrivalType.ToUpper() == "ONESELF" || arrivalType.ToUpper() == "OTHER")
                {
                    // The number comes from the WAYBILL_NO sequence of the current warehouse.
                    return NextNumGenService
                     .GetInstance()
                     .GenNextNumStr("WAYBILL_NO", CommonMethod.GetWh(this.unity));
                }
            }
            // An empty, unknown or other type yields an empty string, not an error.
            return string.Empty;
        }

    }
}
