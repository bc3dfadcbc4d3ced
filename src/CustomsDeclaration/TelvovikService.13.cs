/*
 * Adds four interface operations for outbound allocation and inbound or inventory updates, all
 * running through the shared repository and unit of work. SearchManualAllocateptt returns
 * allocatable inventory only for order lines whose SKU class is "聚葡萄糖", and it may search twice
 * with different lot filters. UpdateOrderDetailUdf sets a flag on the order's UDF rows.
 * ShippingOutPutQty replaces the appointment details of one matched receipt, and MesSaveReceipt
 * re-saves a receipt under a document lock and a database transaction. MesInvTransfer builds a
 * status-transfer order from HOLD inventory, runs it and then closes it.
 */
using SCM.WMS7.Service.CustomsDeclaration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Component;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        /// <summary>
        /// 检索可分配量
        /// </summary>

        public List<ShippPickManualQueryDTO> SearchManualAllocateptt(
string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO,
SearchParameters seachParameters, string PskuClassId, bool isAllinv)
        {
            // SearchPttWhere fills this through its ref parameter when non-allocated inventory is
            // requested; when isAllinv is true it stays empty.
            string PklotAttr8 = string.Empty;
            bool bol = false;
            IWmsWorkContext WorkContext = UnityTool.GetUnityContainer();
            var CommonService = WorkContext.Resolve<Outbound.OutboundCommonMethod>();

            var db = WorkContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            List<ShippPickManualQueryDTO> shippPicks = new List<ShippPickManualQueryDTO>();

            var eModel = _repo.GetByID<shipping_transport>(shippingorderid);
            // decimal.Parse throws on a non-numeric line id, before any data is read.
            decimal lineidDec = decimal.Parse(lined);
            var export = _repo.GetByID<shipping_detail_lot>(shippingorderid, lineidDec);
            var expo = _repo.GetByID<shipping_detail_udf>(shippingorderid, lineidDec);
            var detaillist = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid);
            var detail = detaillist.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            var ownerId = detail.OWNER_ID;
            var skuId = detail.SKU_ID;
            // SOD_UDF5 of the line's UDF row is passed on as the product code for building the
            // search condition.
            string pskuCode = expo.SOD_UDF5;
            var skuIds = detaillist.Select(s => s.SKU_ID).Distinct().ToList();
            // Loads the SKU master for every distinct SKU on the order under the line's owner, so
            // SearchPttWhere can also see the order's other SKUs.
            var skulist = _repo.GetByQuery<sku>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID));
            var SKUENTITY = skulist.Where(q => q.SKU_ID == skuId)?.FirstOrDefault();
            // A missing SKU or any other class gives an empty list, so no search is run.
            if (SKUENTITY?.SKU_CLASS_ID2 != "聚葡萄糖")
            {
                return shippPicks;
            }

            // The first search narrows lot attribute 8 and decides whether the caller's lot
            // filters can be dropped.
            if (!isAllinv)   // 弹框是检索非分配库存
            {
                SearchPttWhere(PskuClassId, ownerId, skuId, pskuCode, skulist, ref PklotAttr8);
                //只有聚原料使用lotattr8
                string lotAttr8 = string.Empty;
                // The lot attribute 8 value is applied to the first search only for this class;
                // other classes search without it.
                if (PskuClassId == "聚葡萄糖")
                {
                    lotAttr8 = PklotAttr8;
                }
                var dt = SearchInvData(ShippingPickDTO, detail, CommonService, ownerId, skuId, lotAttr8, WorkContext, db);
                shippPicks = CommonService.DataTableToList<ShippPickManualQueryDTO>(dt);

                if (!shippPicks.IsEmpty())
                {
                    // Compares total available quantity with the line's remaining demand worked
                    // out by GetDecReduce from the ordered, allocated, picked and shipped
                    // quantities.
                    decimal sumQty = shippPicks.Sum(s => s.AVAILABLE_QTY);
                    var detQty = CommonMethod.GetDecReduce(detail.ORDER_QTY,
                        detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                    //可检索量大于需求量
                    if (sumQty > detQty)
                    {
                        // Example: 120 available against 100 needed keeps the first result; 80
                        // against 100 leaves bol false and leads to the second search.
                        bol = true;
                        //如果可分配量大于需求量那么 PT分配量不限制批次属性
                        ShippingPickDTO.LOT_ATTR11 = "";
                        // These fields are cleared on the caller's DTO, so the change is visible
                        // to the caller after return.
                        ShippingPickDTO.LOT_ATTR12 = "";
                        ShippingPickDTO.VENDOR_ID = "";
                    }
                }
            }
            // Runs when the first search was skipped or found no more than demand. It replaces any
            // earlier result and always passes PklotAttr8, whatever the class.
            if (bol == false)
            {
                var dt = SearchInvData(ShippingPickDTO, detail, CommonService, ownerId, skuId, PklotAttr8, WorkContext, db);
                shippPicks = CommonService.DataTableToList<ShippPickManualQueryDTO>(dt);
            }
            // The final list is post-processed with the search parameters, the order header and
            // the line before it is returned.
            shippPicks = SetshippingWhDetails(seachParameters, eModel, detail, shippPicks);
            return shippPicks;
        }


        /// <summary>
        /// 更新 订单明细udf 取聚糖异常标识
        /// </summary>
        public void UpdateOrderDetailUdf(string shippingorderid, string lined, string pskuClassId)
        {
            // Loads all lines of the order and the SKU master under the chosen line's owner to
            // decide whether any line matches the requested class group.
            decimal lineidDec = decimal.Parse(lined);
            var detaillist = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid);
            var detail = detaillist.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            var ownerId = detail.OWNER_ID;
            var skuIds = detaillist.Select(s => s.SKU_ID).Distinct().ToList();
            var skulist = _repo.GetByQuery<sku>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID));
            List<shipping_order_detail> polylist = new List<shipping_order_detail>();
            // "聚葡萄糖" selects lines of that class; any other value selects lines whose class is
            // "瓶盖" or "瓶坯".
            if (pskuClassId == "聚葡萄糖")
            {
                var skuids = skulist.Where(q => q.SKU_CLASS_ID2 == "聚葡萄糖").Select(s => s.SKU_ID).Distinct().ToList();
                polylist = detaillist.Where(q => skuids.Contains(q.SKU_ID)).ToList();
            }
            else
            {
                var skuids = skulist.Where(q => (q.SKU_CLASS_ID2 == "瓶盖" || q.SKU_CLASS_ID2 == "瓶坯")).Select(s => s.SKU_ID).Distinct().ToList();
                polylist = detaillist.Where(q => skuids.Contains(q.SKU_ID)).ToList();
            }
            // The flag is written only when at least one line matches, but then every UDF row of
            // the order is set, not just those of matching lines.
            if (!polylist.IsEmpty())
            {
                List<shipping_udf> udflist = _repo.GetByQuery<shipping_udf>(s => s.SHIPPING_ORDER_ID == shippingorderid);
                //1.存在则更新
                if (!udflist.IsEmpty())
                {
                    udflist.ForEach(s =>
                    {
                        s.SO_UDF22 = "N";
                        _repo.Update(s);
                    });
                }
                // Commits even when no UDF rows existed, in which case nothing changed.
                _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().Commit(true);
            }
        }
        /// <summary>
        /// 出口量确认 
        /// </summary>
        /// <param name="OutPutQties">三方接口 出口确认</param>
        public void ShippingOutPutQty(string WOID, List<DTO.CustomsDeclaration.TELVOVIK.OutPutQty> OutPutQties)
        {
            // Cancelled receipts are excluded from matching, so a cancelled receipt with the same
            // external id is ignored.
            List<int> invalidStatus = new List<int>
                {
                    CommonStatus.Cancelled
                };
            //根据外部单号查询是否存在对应的入库单
            List<receipt> receipts = _repo.GetByQuery<receipt>(x => x.RECEIPT_TYPE_SC == "Z001" && x.EXTERNAL_RECEIPT_ID == WOID && !invalidStatus.Contains(x.RECEIPT_STATUS_SC), true, true);
            // Exactly one receipt of type "Z001" must match the external id; zero or several
            // matches stop the call before anything is written.
            if (receipts == null || !receipts.Any())
            {
                throw new BusinessException(C.R(WOID + "：该外部单号未匹配到入库订单"));
            }
            if (receipts.Count > 1)
            {
                throw new BusinessException("匹配到多条入库单 不能写入入库预约明细数据");
            }
            receipt _receipt = receipts.First();
            // Closed receipts and receipts in status 160 are rejected as well.
            if (new List<int> { ReceiptStatus.Closed, 160 }.Contains(_receipt.RECEIPT_STATUS_SC))
            {
                throw new BusinessException("取消或关闭状态入库单 不能写入入库预约明细数据");
            }

            //覆盖更新
            List<receipt_appointment_detail> details = _repo.GetByQuery<receipt_appointment_detail>(x => x.RECEIPT_ID == _receipt.RECEIPT_ID);
            // Existing appointment details are deleted and committed first, so the incoming list
            // fully replaces them.
            if (details.Count > 0)
            {
                foreach (var receiptAppointmentDetail in details)
                {
                    _repo.Delete(receiptAppointmentDetail);
                }
                _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().Commit(true);
            }

            // Each insert is committed separately, so rows inserted before a failure stay in place
            // even though the old rows are already gone.
            foreach (var outPutQty in OutPutQties)
            {
                var UserData = UserContext.GetLoginUser();
                var whId = CommonMethod.GetWhGid(_unity);
                decimal lineID = OutPutQties.IndexOf(outPutQty) + 1;
                receipt_appointment_detail _receipt_Appointment_Detail = new receipt_appointment_detail()
                {
                    WH_ID = whId,
                    RECEIPT_ID = _receipt.RECEIPT_ID,
                    LINE_ID = lineID,
                    APPOINTMENT_UDF1 = WOID,
                    APPOINTMENT_UDF2 = outPutQty.ITEMCODE,
                    APPOINTMENT_UDF3 = outPutQty.ITEMNAME,
                    APPOINTMENT_UDF4 = outPutQty.QTY?.ToString(),
                    APPOINTMENT_UDF5 = outPutQty.LINE,
                    APPOINTMENT_UDF6 = outPutQty.CREATEDATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                    APPOINTMENT_UDF7 = outPutQty.Finisher,
                    APPOINTMENT_UDF8 = outPutQty.Completion_Time,
                    CREATED_BY = UserData.UserID,
                    CREATED_DATE = DateTime.Now
                };
                _repo.Insert(_receipt_Appointment_Detail);
                _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().Commit(true);
            }
        }
        /// <summary>
        ///  收货接口 存储入口 
        /// </summary>
        /// <param name="receiptEditDTO">MES推送收货接口</param>
        public string MesSaveReceipt(ReceiptEditDTO receiptEditDTO)
        {
            List<object> list = new List<object>();
            string errorResult2 = string.Empty;
            // The lock is keyed by "SaveReceipt", the external receipt id and the receipt type.
            // With NoWait, a concurrent save of the same document does not queue behind this one.
            using (var lockerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                            "SaveReceipt", receiptEditDTO.EXTERNAL_RECEIPT_ID, null,
                            FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, receiptEditDTO.RECEIPT_TYPE_SC))
            {
                //单据锁过期时间(毫秒)
                lockerProxy.SetExpireTime(5 * 60 * 1000);
                // The lock expires after 5 × 60 × 1000 = 300000 ms and is scoped to the current
                // warehouse.
                lockerProxy.SetWhId(CommonMethod.GetWhGid(this._unity));
                lockerProxy.Lock();
                var srcorgentity = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                // Deleting the old receipt and saving the new one share this transaction, so a
                // failure in the save leaves the old receipt in place.
                using (var transaction = srcorgentity.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        List<int> invalidStatus = new List<int>
                        {
                            CommonStatus.Cancelled
                        };
                        // Only a receipt that is not cancelled counts, so a cancelled one is never
                        // overwritten.
                        receipt entity = _repo.GetByQuery<receipt>(x => x.EXTERNAL_RECEIPT_ID == receiptEditDTO.EXTERNAL_RECEIPT_ID && x.RECEIPT_TYPE_SC == receiptEditDTO.RECEIPT_TYPE_SC && !invalidStatus.Contains(x.RECEIPT_STATUS_SC)).FirstOrDefault();
                        //存储结果转集合供接口使用
                        list.Add(receiptEditDTO.ToConvertValue<ReceiptEditDTO>(false, 5));
                        if (entity != null)
                        {
                            //入库单状态大于新增
                            if (entity.RECEIPT_STATUS_SC > 10)
                            {
                                throw new BusinessException(C.R("已生成入库单 非开放状态不支持覆盖更新"));
                            }
                            else
                            {
                                // A receipt in status 10 or lower is removed first and then saved
                                // again from the incoming DTO; a higher status aborts the whole
                                // call.
                                var arrayIds = new List<object[]>() { new object[] { entity.RECEIPT_ID } };
                                _inboundInfoService.DeleteReceipt(arrayIds, _unity);
                            }
                        }

                        // SaveReceipt receives the converted DTO as a one-item list and returns
                        // its errors as a list of lists.
                        List<object> ErrorListobj = _inboundInfoService.SaveReceipt("", list, _unity);
                        if (ErrorListobj != null && ErrorListobj.Count > 0)
                        {
                            foreach (List<object> Error in ErrorListobj)
                            {
                                // Element 1 of each error entry is appended without a separator to
                                // form the returned message.
                                errorResult2 += Error[1]?.ToString();
                            }
                        }
                        else
                        {
                            // The unit of work and the transaction are committed only when there
                            // are no errors. Otherwise the transaction is disposed uncommitted,
                            // which rolls back the delete as well.
                            srcorgentity.Commit(true);
                            //信息插入结束，提交事务
                            transaction.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        //信息插入期间，发生异常回滚事务
                        transaction.Rollback();
                        // The exception is rethrown after rollback, so callers see the failure
                        // rather than an error string.
                        throw ex;
                    }
                }
            }
            // An empty string means the receipt was saved.
            return errorResult2;
        }
        /// <summary>
        ///  库存状态转移接口 存储入口 
        /// </summary>
        public string MesInvTransfer(string ITEMCODE, string SUPPLIER_ID, string LOT_PRODUCE, string LOT_ARRIVAL, string LOT_TANKER, string ASN_ID, string PO_NO,
             string Line_NO, DateTime? INSPECTION_DATE, string INSPECTIONRESULT, string TRANSFERTYPE)
        {
            var whInfo = _unity.Resolve<WHConfigQueryDTO>();
            IWmsWorkContext WorkContext = _unity;
            var invs = new List<vinventory>();
            //未传入批次属性02(Line_NO) 查找所有匹配的外部批号
            if (string.IsNullOrWhiteSpace(Line_NO))
            {
                // Without a line number, all HOLD inventory of the SKU under the arrival lot is
                // moved, across every LOT_ATTR02 value.
                invs = _repo.GetByQuery<vinventory>(x => x.EXTERNAL_LOT == LOT_ARRIVAL && x.SKU_ID == ITEMCODE && x.SKU_PROPERTY == "HOLD");
                LogEx.LogInfo(C.R("未传入批次属性02(Line_NO) 查找所有匹配的外部批号"));
            }
            else
            {
                // With a line number, the match is narrowed to inventory whose LOT_ATTR02 equals
                // it.
                invs = _repo.GetByQuery<vinventory>(x => x.EXTERNAL_LOT == LOT_ARRIVAL && x.SKU_ID == ITEMCODE && x.SKU_PROPERTY == "HOLD" && x.LOT_ATTR02 == Line_NO);
            }
            // Nothing is created when no HOLD inventory matches.
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R("根据外部单号、物料编码、批次属性02未查询到对应库存数据"));
            }
            //构建状态转移数据正文
            InvTransferEditDTO editDTO = new InvTransferEditDTO()
            {
                OWNER_ID = "Telvovik",
                TRANSFER_MODE_SC = "OrderTransfer",
                TRANSFER_TYPE_SC = TRANSFERTYPE,
                TRANSFER_REASON_SC = "放行-1",
                ORDER_FROM_SC = "FromManual",
                TRANSFER_STATUS_SC = "30",
                TRANSFER_CONFIRM_DATE = INSPECTION_DATE,
                TR_UDF1 = LOT_TANKER,
                TR_UDF2 = ASN_ID,
                TR_UDF3 = PO_NO,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };
            // One detail line is built for each inventory row. It is filled from the row with
            // Extend using no prefix and the FROM_ and TO_ prefixes, and the fields set after that
            // override what Extend filled.
            foreach (var item in invs)
            {
                InvTransferDetailEditDTO detailEditDTO = new InvTransferDetailEditDTO();
                detailEditDTO.Extend(item);
                detailEditDTO.Extend(item, "FROM_");
                detailEditDTO.Extend(item, "TO_");
                // The whole available quantity of each row is moved, and its target property
                // becomes the inspection result.
                detailEditDTO.TRANSFER_QTY = item.AVAILABLE_QTY;
                detailEditDTO.TO_SKU_PROPERTY = INSPECTIONRESULT;
                detailEditDTO.FROM_EXTERNAL_LOT = LOT_ARRIVAL;
                detailEditDTO.TO_EXTERNAL_LOT = LOT_ARRIVAL;
                // The production lot goes to lot attribute 15 on the target side, and the supplier
                // id goes to detail UDF1.
                detailEditDTO.TO_LOT_ATTR15 = LOT_PRODUCE;
                detailEditDTO.TRD_UDF1 = SUPPLIER_ID;
                editDTO.InvTransferDetails.Add(detailEditDTO);
            }
            // TRANSFER_ID is not set on editDTO here; it is read only after RFTransfer has run on
            // the same object, so the order of these two calls matters.
            WorkContext.Resolve<InvTransferService>().RFTransfer(editDTO, false, "Y", "N");
            // Returns the string produced by closing the transfer.
            return WorkContext.Resolve<InvInfoService>().TransferClosed(editDTO.TRANSFER_ID);
        }

    }
}
