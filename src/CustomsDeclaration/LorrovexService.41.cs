/*
 * Holds vendor checks, tally work order saving and no-LPN receiving checks for a warehouse
 * service. SaveTallyOrder sends a DTO to Create or Update, queues an operation record and commits
 * the shared unit of work; on failure it resets that unit of work and logs a failed operation.
 * ReceivingPreCheck narrows receipt detail rows by LPN and case and attaches vendor data.
 * ScanSerialNO loads equipment rows by serial number after rejecting duplicate input serials.
 * SetReceiptDetailHistoryVendorId turns a vendor description into a vendor ID on a history DTO.
 */
using Newtonsoft.Json;
using SCM.Cloud.Contract;
using SCM.Cloud.DTO.InterfaceCustom;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.WMSTMS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ErrLog;
using SCM.WMS7.Service.Common.StoredProcedure;
using SCM.WMS7.Service.Controllers;
using SCM.WMS7.Service.DataLog;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Deliver;
using SCM.WMS7.Service.IService.Inventory;
using SCM.WMS7.Service.RFIDService;
using SCM.WMS7.Service.SerialNOService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.Extensions;
using System.Collections.Concurrent;
using SCM.WMS7.Service.WDT;
using System.Net.Http;
using Quantum.FrameWorkCore.Dapper;
using System.ServiceModel;
using SCM.WebWork.ISevice;
using SCM.Contract.Configration;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.WorkOrder;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 供应商检查
        public void CheckVendor(string VendorCode)
        {
            // The given code is matched against VENDOR_DESCRIPTION, not VENDOR_ID, so callers pass
            // the vendor's external code here.
            if (_repo.GetByQuery<Model.Models.vendor>(x => x.VENDOR_DESCRIPTION == VendorCode, true, true).FirstOrDefault() == null)
            {
                throw new BusinessException(String.Format(C.R("CanNotFindBy"), VendorCode));
            }
        }
        #endregion

        #region 理货作业
        public SyncResult SaveTallyOrder(TallyWorkOrderEditDTO dto, bool IsOnlySaveUdf)
        {
            // The result starts as failed ("N") and only becomes "Y" once the commit has
            // succeeded.
            SyncResult result = new SyncResult() { IS_OK = "N" };
            try
            {
                // An empty WORK_ORDER_ID means a new order; the ID generated inside Create is the
                // one written to the operation log.
                if (string.IsNullOrEmpty(dto.WORK_ORDER_ID))
                {
                    var workOrderId = Create(dto);
                    AddTallyWorkOrderOperation(workOrderId, string.Empty, TallyWorkOrderOperation.Tally_Work_Create, "");
                }
                else
                {
                    Update(dto, IsOnlySaveUdf);
                    AddTallyWorkOrderOperation(dto.WORK_ORDER_ID, string.Empty, TallyWorkOrderOperation.Tally_Work_Update, "");
                }
                // The commit runs after both the insert or update and the operation record are
                // queued, so they are saved together or not at all.
                _unitofWork.Commit(true);
                result.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                // Reset drops the pending changes before the failure record is added, so nothing
                // half-saved from the attempt is written. For a failed create, dto.WORK_ORDER_ID
                // is still empty here, because Create never writes the new ID back to the DTO.
                _unitofWork.Reset();
                AddTallyWorkOrderOperation(dto.WORK_ORDER_ID, string.Empty, string.IsNullOrEmpty(dto.WORK_ORDER_ID) ? TallyWorkOrderOperation.Tally_Work_Create : TallyWorkOrderOperation.Tally_Work_Update, "", false, "", true);
                // The exception is not rethrown; callers learn of the failure only through IS_OK
                // and ERROR_MSG.
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }
        string Create(TallyWorkOrderEditDTO dto)
        {
            var model = new tally_work_order();
            WmsAutoMapper.Mapper.Map(dto, model);
            // The number generator, keyed by "WORK_ORDER_ID" and the current warehouse, replaces
            // any ID mapped from the DTO. The status is then forced to New.
            model.WORK_ORDER_ID = _nextNumberGenService.GenNextNumStr("WORK_ORDER_ID", _whModel);
            model.WORK_STATUS = CommonStatus.New;
            base.AutoFillModelData(model);
            _repo.Insert(model);
            return model.WORK_ORDER_ID;
        }

        void Update(TallyWorkOrderEditDTO dto, bool IsOnlySaveUdf = false)
        {
            var model = _repo.GetByID<tally_work_order>(dto.WORK_ORDER_ID);

            if (model == null)
            {
                throw new BusinessException(C.R("CorresponsePrefix") + dto.WORK_ORDER_ID + C.R("Suffix"));
            }

            // In UDF-only mode, only properties whose names contain WORK_ORDER_UDF are copied,
            // each to the same-named model property. All other stored fields keep their database
            // values.
            if (IsOnlySaveUdf)
            {
                //仅保存Udf值
                var propertys = ReflectionTool.GetPropertyInfosFromCache(typeof(TallyWorkOrderEditDTO)).ToArray();
                propertys = propertys.Where(x => x.Name.Contains("WORK_ORDER_UDF")).ToArray();


                Dictionary<string, string> Maps = new Dictionary<string, string>();

                foreach (PropertyInfo item in propertys)
                {
                    var selected = propertys.FirstOrDefault(c => c.Name == item.Name);
                    if (selected != null)
                    {
                        Maps.Add(item.Name, item.Name);
                    }

                }
                Common.CommonMethod.MapProperties<TallyWorkOrderEditDTO, tally_work_order>(dto, model, Maps, true);

            }
            else
            {
                //整个对象进行保存
                WmsAutoMapper.Mapper.Map(dto, model);
            }

            // Audit fields are filled on both paths before the update is queued. Nothing is
            // committed here; SaveTallyOrder commits.
            base.AutoFillModelData(model);
            _repo.Update(model);
        }
        #endregion

        #region 入库作业(无LPN收货)

        /// <summary>
        /// 预校验
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseId"></param>
        /// <param name="businessType"></param>
        /// <returns>收货明细行 + 供应商名称</returns>
        /// <exception cref="BusinessException"></exception>
        public List<ReceiptDetailEditDTO> ReceivingPreCheck(List<string> receiptIds, string lpnId, string caseId, string businessType)
        {
            if (receiptIds == null || !receiptIds.Any())
            {
                throw new BusinessException(C.R("InputCaseId"));
            }
            List<ReceiptDetailEditDTO> results = new List<ReceiptDetailEditDTO>();

            // A match for at least one of the listed receipts is enough to pass this check.
            var receipts = _repo.GetByQuery<receipt>(q => receiptIds.Contains(q.RECEIPT_ID), true);
            if (receipts == null || !receipts.Any())
            {
                throw new BusinessException(C.R("ReceiptNotExists"));
            }
            //获取收货单明细
            var receiptdetails = _repo.GetByQuery<v_receipt_detail_list>(q => receiptIds.Contains(q.RECEIPT_ID), true);

            // The checks run in a fixed order: LPN first, then case, then the pair. Each step
            // raises its own message.
            if (!receiptdetails.Any(c => c.LPN_ID == lpnId))
            {
                throw new BusinessException(string.Format(C.R("LPNNotFoundInReceipt"), lpnId, string.Join(",", receiptIds.ToArray())));
            }

            // For businessType "lpn", only the LPN check applies and an empty list is returned.
            if (businessType == "lpn")
            {
                return results;
            }

            if (!receiptdetails.Any(c => c.CASE_ID == caseId))
            {
                throw new BusinessException(string.Format(C.R("CaseNotFoundInReceipt"), caseId, string.Join(",", receiptIds.ToArray())));
            }

            // The LPN and the case can each exist but sit on different rows. This check requires
            // one detail row that carries both.
            if (!receiptdetails.Any(c => c.LPN_ID == lpnId && c.CASE_ID == caseId))
            {

                throw new BusinessException(C.R("LPNCaseNotInSameReceipt"));
            }

            var details = receiptdetails.Where(c => c.LPN_ID == lpnId && c.CASE_ID == caseId).ToList();

            var vendorIds = details.Select(s => s.VENDOR_ID).Distinct().ToList();
            // The async query is awaited synchronously through Result.
            var vendors = _repo.GetByQueryAsync<vendor>(q => vendorIds.Contains(q.VENDOR_ID), true, true).Result;

            foreach (var item in details)
            {
                ReceiptDetailEditDTO dto = new ReceiptDetailEditDTO();
                WmsAutoMapper.Mapper.Map(item, dto);
                dto.VENDOR_NAME = vendors.FirstOrDefault(f => f.VENDOR_ID == item.VENDOR_ID)?.VENDOR_NAME;
                // The output VENDOR_ID holds the vendor's description, the same field CheckVendor
                // and SetReceiptDetailHistoryVendorId search by. Both vendor fields are null when
                // no vendor row matches.
                dto.VENDOR_ID = vendors.FirstOrDefault(f => f.VENDOR_ID == item.VENDOR_ID)?.VENDOR_DESCRIPTION;
                results.Add(dto);
            }

            return results;
        }



        /// <summary>
        /// 扫码
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="SerialNos"></param>
        /// <exception cref="BusinessException"></exception>
        public List<object> ScanSerialNO(List<string> receiptIds, List<string> SerialNos)
        {
            // Serial numbers are stored in EQUIPMENT_UDF8. Serials that are not found on the given
            // receipts are simply missing from the result, and no error is raised for them.
            var details = _repo.GetByQuery<receipt_equipment_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && SerialNos.Contains(x.EQUIPMENT_UDF8), true, true);
            CheckEquipmentSerial(details, SerialNos);

            // Each match is returned as an anonymous object with RECEIPTID and SERIALNO.
            return details.Select(x => (object)new { RECEIPTID = x.RECEIPT_ID, SERIALNO = x.EQUIPMENT_UDF8 }).ToList();
        }
        /// <summary>
        /// 校验SN
        /// </summary>
        /// <param name="EquipmentDetails"></param>
        /// <param name="SerialNos"></param>
        /// <exception cref="BusinessException"></exception>
        void CheckEquipmentSerial(List<receipt_equipment_detail> EquipmentDetails, List<string> SerialNos)
        {
            // Any repeated serial in the input fails the check. For example, ["A","B","A"] gives a
            // Count of 3 and a Distinct count of 2, so it throws.
            if (SerialNos.Count != SerialNos.Distinct().Count())
            {
                throw new BusinessException(C.R("InputUnitRepeatedSN"));
            }
        }


        /// <summary>
        /// 设置明细历史表供应商代码
        /// </summary>
        /// <param name="vendorId"></param>
        /// <param name="history"></param>
        /// <exception cref="BusinessException"></exception>
        void SetReceiptDetailHistoryVendorId(string vendorId, ReceiptDetailHistoryEditDTO history)
        {
            // A blank vendor code leaves history.VENDOR_ID as it was and raises no error.
            if (string.IsNullOrWhiteSpace(vendorId))
            {
                return;
            }
            // The lookup is the reverse of the mapping in ReceivingPreCheck: the description the
            // client holds is resolved back to the internal VENDOR_ID.
            var myvendor = _repo.GetByQuery<vendor>(x => x.VENDOR_DESCRIPTION == vendorId, true, true).FirstOrDefault();
            if (myvendor == null)
            {
                throw new BusinessException(string.Format(C.R("CanNotFindBy_供应商代码"), vendorId));
            }

            history.VENDOR_ID = myvendor.VENDOR_ID;
        }
        #endregion
    }
}
