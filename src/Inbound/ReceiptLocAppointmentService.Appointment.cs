/*
 * Manages location appointments for one receipt, reserving empty locations or zone capacity ahead
 * of putaway. Init must run first: it stores the receipt id and registers it with the shared
 * receipt cache that Receipt reads, and every later query filters on that id. The two Calc methods
 * only build unsaved DTOs from empty locations. Appointment saves them, marks the receipt as
 * appointed and reserves locations; Cancel deletes the rows and Close marks them cancelled, both
 * after releasing reserved locations. Each writing method ends with one unit-of-work commit.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.LocAppointmentProcess;
using SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 收货货位预约 业务逻辑层
    /// </summary>
    public class ReceiptLocAppointmentService : IReceiptLocAppointmentService
    {
        private IWmsWorkContext unity;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;
        private BaseService baseService;
        /// <summary>
        /// Stays null until Init runs; the generated DTOs, ReleaseLoc and the delete and update
        /// filters all use it.
        /// </summary>
        private string receiptId;
        private CacheReceiptRelatedData cacheReceiptData;
        public ReceiptLocAppointmentService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.baseService = unity.Resolve<BaseService>();
            this.cacheReceiptData = unity.Resolve<CacheReceiptRelatedData>();
        }
        public receipt Receipt
        {
            get
            {
                // CheckReceiptExist treats a null result here as a missing receipt.
                return cacheReceiptData.GetOrder();
            }
        }
        public void Init(string receiptId)
        {
            this.receiptId = receiptId;
            cacheReceiptData.Register(receiptId);
        }

        public List<receipt_loc_appointment> Search(SearchParameters parameters)
        {
            return repo.GetByPage<receipt_loc_appointment>(parameters).ToList();
        }

        public List<ReceiptLocAppointmentQueryDTO> CalcLocsByPutawayRule(string putawayRuleId, string calcMode, string appointmentMode)
        {
            var details = repo.GetByQuery<putaway_rule_detail>(x => x.PUTAWAY_RULE_ID == putawayRuleId);
            // Every detail must be an empty-location detail; a null flag also fails this test,
            // while a rule with no details passes.
            if (details.Any(x => x.IS_EMPTY_LOC != "Y"))
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check1"));
            }

            // calcMode picks the strategy from the factory. Only codes that appear in the
            // empty-location view come back, so any other returned codes are dropped here.
            var locs = unity.Resolve<CalcModeProcessFactory>().Create(calcMode).GetLocs(details);
            var locations = repo.GetByIDs<v_empty_location>(x => x.LOC, locs);

            return GenerateLocAppointments(locations, appointmentMode, LocAppointmentType.PutawayRuleLocAppoinment.Code(), putawayRuleId);
        }

        public List<ReceiptLocAppointmentQueryDTO> CalcLocsByZone(List<string> zoneIds, int emptyLocQty, string appointmentMode)
        {
            // Sorted by zone before Take: with zones A and B holding 3 and 5 empty locations and
            // emptyLocQty 4, the result is all 3 from A plus 1 from B.
            var locations = repo.GetQueryableByQuery<v_empty_location>(x => zoneIds.Contains(x.ZONE_ID) && x.STATUS == LocationStatus.Empty.Code()).OrderBy(x => x.ZONE_ID).Take(emptyLocQty).ToList();
            // A shortfall throws instead of returning a partial set.
            if (locations.Count < emptyLocQty)
            {
                throw new BusinessException(string.Format(C.R("ReceiptLocAppointmentService_Check2"), emptyLocQty));
            }

            return GenerateLocAppointments(locations, appointmentMode, LocAppointmentType.ZoneLocAppoinment.Code());
        }

        private List<ReceiptLocAppointmentQueryDTO> GenerateLocAppointments(List<v_empty_location> locations, string appointmentMode, string type, string putawayRuleId = null)
        {
            // Location mode gives one DTO per location with quantity 1. Zone mode groups by zone
            // with no LOC, so the 3+1 example above becomes two rows with quantities 3 and 1.
            if (appointmentMode == LocAppointmentMode.Location.Code())
            {
                return locations.Select(x => new ReceiptLocAppointmentQueryDTO
                {
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = this.receiptId,
                    APPOINTMENT_TYPE = type,
                    APPOINTMENT_MODE = appointmentMode,
                    APPOINTMENT_QTY = decimal.One,
                    LOC = x.LOC,
                    ZONE_ID = x.ZONE_ID,
                    PUTAWAY_RULE_ID = putawayRuleId
                }).ToList();
            }
            else if (appointmentMode == LocAppointmentMode.Zone.Code())
            {
                return locations.GroupBy(x => x.ZONE_ID).Select(x => new ReceiptLocAppointmentQueryDTO
                {
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = this.receiptId,
                    APPOINTMENT_TYPE = type,
                    APPOINTMENT_MODE = appointmentMode,
                    APPOINTMENT_QTY = x.Count(),
                    ZONE_ID = x.Key,
                    PUTAWAY_RULE_ID = putawayRuleId
                }).ToList();
            }

            // Any other mode string yields null rather than an empty list.
            return null;
        }

        public void Appointment(List<ReceiptLocAppointmentQueryDTO> editDtos)
        {
            // Both checks read Receipt, so the existence check must come first.
            CheckReceiptExist();
            CheckReceiptIsOpen();

            // Create replaces the DTO GUIDs with new ones, so ids shown to the caller are not the
            // stored ones.
            Create(editDtos);

            Receipt.LOC_APPOINMENT_STATUS_SC = LocAppoinmentStatus.NewAppointment.Ordinal();

            // The mode of the first DTO decides for the whole list; only location mode reserves
            // individual locations.
            if (editDtos.First().APPOINTMENT_MODE == LocAppointmentMode.Location.Code())
            {
                unity.Resolve<ILocationService>().AppointmentLoc(editDtos.Select(x => x.LOC).ToList());
            }

            unitOfWork.Commit();
        }

        public void Cancel()
        {
            CheckReceiptExist();
            CheckReceiptIsOpen();
            CheckReceiptIsAppointmented();

            // Must run before the delete, since ReleaseLoc reads the very rows removed on the next
            // line.
            ReleaseLoc();

            repo.BatchDelete<receipt_loc_appointment>(x => x.RECEIPT_ID == receiptId);
            // Resets the receipt so a new Appointment can follow.
            Receipt.LOC_APPOINMENT_STATUS_SC = LocAppoinmentStatus.None.Ordinal();

            unitOfWork.Commit();
        }

        /// <summary>
        /// Unlike Cancel, this does not require the receipt to be open, and it leaves the receipt's
        /// appointment status unchanged while keeping the rows.
        /// </summary>
        public void Close()
        {
            CheckReceiptExist();
            CheckReceiptIsAppointmented();
            CheckAppointmentIsClosed();

            ReleaseLoc();

            var queryCondition = new QueryModel();
            // The only condition is the receipt id, so every appointment row of this receipt is
            // set to Cancel.
            queryCondition.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Value = receiptId });
            var status = LocAppointmentDetailStatus.Cancel.Ordinal();
            unitOfWork.BatchUpdate<receipt_loc_appointment>(queryCondition, x => new receipt_loc_appointment() { STATUS = status });

            unitOfWork.Commit();
        }

        private void ReleaseLoc()
        {
            // Zone-mode rows carry no LOC, so only location-mode rows have anything to release.
            var locs = repo.GetQueryableByQuery<receipt_loc_appointment>(x => x.RECEIPT_ID == receiptId && x.APPOINTMENT_MODE == LocAppointmentMode.Location.Code()).Select(x => x.LOC).ToList();
            if (locs.Any())
            {
                unity.Resolve<ILocationService>().ReleaseLoc(locs);
            }
        }

        private void Create(List<ReceiptLocAppointmentQueryDTO> editDtos)
        {
            var appointments = WmsAutoMapper.Mapper.Map<List<receipt_loc_appointment>>(editDtos);
            foreach (var appointment in appointments)
            {
                appointment.GUID = CommonMethod.GenerateGUID();
                // New rows start as New; CheckLocIsAppointmented only matches rows in this status.
                appointment.STATUS = LocAppointmentDetailStatus.New.Ordinal();

                // Fills the remaining model fields through BaseService before the batch insert.
                this.baseService.AutoFillModelData(appointment);
            }

            repo.BatchInsert(appointments.ToArray());
        }

        /// <summary>
        /// Returns normally only when FilterLocs keeps the location; otherwise it always throws,
        /// naming the receipt that holds the location.
        /// </summary>
        public void CheckLocIsAppointmented(string loc)
        {
            var locs = unity.Resolve<LocAppointmentProcess>().FilterLocs(new List<string>() { loc });
            if (locs.Any())
            {
                return;
            }

            // First looks for an active appointment on this exact location.
            var otherReceiptId = repo.GetQueryableByQuery<receipt_loc_appointment>(x => x.STATUS == LocAppointmentDetailStatus.New.Ordinal())
                .Where(x => x.LOC == loc)?.FirstOrDefault()?.RECEIPT_ID;
            if (string.IsNullOrEmpty(otherReceiptId))
            {
                // Falls back to an active zone-mode appointment on the location's zone; if neither
                // is found, the message is built with a null receipt id.
                var zoneId = repo.Get<location>(x => x.LOC == loc)?.ZONE_ID;
                if (!string.IsNullOrEmpty(zoneId))
                {
                    otherReceiptId = repo.GetQueryableByQuery<receipt_loc_appointment>(x => x.STATUS == LocAppointmentDetailStatus.New.Ordinal())
                        .Where(x => x.ZONE_ID == zoneId)?.FirstOrDefault()?.RECEIPT_ID;
                }
            }

            throw new BusinessException(string.Format(C.R("ReceiptLocAppointmentService_Check3"), loc, otherReceiptId));
        }

        private void CheckReceiptExist()
        {
            if (Receipt == null)
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check4"));
            }
        }

        private void CheckReceiptIsOpen()
        {
            // Appointments can only be made or cancelled while the receipt is still New.
            if (Receipt.RECEIPT_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check5"));
            }
        }

        private void CheckReceiptIsAppointmented()
        {
            // Cancel and Close both require an active appointment on the receipt.
            if (Receipt.LOC_APPOINMENT_STATUS_SC != LocAppoinmentStatus.NewAppointment.Ordinal())
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check6"));
            }
        }

        private void CheckAppointmentIsClosed()
        {
            // Any cancelled row for this receipt means it was already closed, so Close cannot run
            // twice.
            if (repo.GetQueryableByQuery<receipt_loc_appointment>(x => x.RECEIPT_ID == receiptId && x.STATUS == LocAppointmentDetailStatus.Cancel.Ordinal()).Any())
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check7"));
            }
        }
    }
}
