/*
 * Closes an inbound receipt once the pre-receipts linked to it have been updated, and looks up
 * warehouse configuration for shipping orders. ReceiptVerification locks on the receipt id and
 * loads the receipt, its custom fields and its lines through a ReceiptRelatedData. It finds
 * pre-receipts whose INBOUND_ID equals the receipt's R_UDF8 and copies declaration fields and line
 * ids onto those not yet completed. It then closes the receipt inside one database transaction, so
 * those edits are saved with the close. GetWarehouseByOrder turns distinct factory/warehouse pairs
 * from shipping orders into one search and fetches configuration for the resulting warehouse ids.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Infrastruct;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 入库核销
        /// </summary>
        /// <param name="receiptId"></param>
        public void ReceiptVerification(string receiptId)
        {
            var relatedData = this.unity.Resolve<ReceiptRelatedData>();
            var receiptService = this.unity.Resolve<IReceiptService>();
            // The lock key is the function name plus the receipt id, so two runs for the same
            // receipt cannot overlap; leaving the using block, even through an exception, disposes
            // the lock.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockBuilder()
                .WithFunction("UdfUpdate")
                .WithKeys(receiptId)
                .Build())
            {
                locker.SetWhId(CommonMethod.GetWhGid(this.unity));
                locker.Lock(); //该API要么锁处功能，要么抛异常
                // Register must run before GetOrder, GetUdf and GetDetails, which read data for
                // the registered id.
                relatedData.Register(receiptId);
                var receipt = relatedData.GetOrder();
                if (receipt == null)
                {
                    throw new BusinessException($"{"RECEIPT_ID".Resolve()}[{receiptId}]{"不存在或已删除".Resolve()}");
                }
                var receiptExtend = relatedData.GetUdf();
                if (receiptExtend == null)
                {
                    throw new BusinessException($"{"RECEIPT_ID".Resolve()}[{receiptId}]{"不存在或已删除".Resolve()}");
                }
                if (string.IsNullOrEmpty(receiptExtend.R_UDF8)) //R_UDF8:预入库单号
                {
                    // This return and the next two leave the receipt open and save nothing: no
                    // linked number, no matching pre-receipt, or every match already completed.
                    return;
                }
                var preReceiptId = receiptExtend.R_UDF8;
                var receipts = this.repo.GetByQuery<SCM.WMS7.Model.Models.receipt>(n => preReceiptId == n.INBOUND_ID);
                if (receipts.Count == 0)
                {
                    return;
                }
                var preReceiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();
                var complted = EnumerableExtensions.GetDescription(ReceiptVerificationStatus.Completed);
                // Rows with no status yet are kept by the explicit null test, so a pre-receipt
                // never verified still counts as pending.
                var preExtends = this.repo.GetByQuery<receipt_udf>(n => preReceiptIds.Contains(n.RECEIPT_ID) && (n.R_UDF15 == null || n.R_UDF15 != complted));
                if (preExtends.Count == 0)
                {
                    return;
                }
                //更新预入库入库汇总单
                var preDetails = this.repo.GetByQuery<receipt_detail>(n => preReceiptIds.Contains(n.RECEIPT_ID));
                // Duplicate SKUs keep only their first line: if SKU A has lines with external ids
                // 1 and 2, every pre-receipt line for A gets 1.
                var detailMap = relatedData.GetDetails().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.First());
                foreach (var repUdf in preExtends)
                {
                    // First cannot miss here, because preExtends was filtered to ids taken from
                    // receipts.
                    var repReceipt = receipts.First(n => n.RECEIPT_ID == repUdf.RECEIPT_ID);
                    if (repUdf == null)
                    {
                        throw new BusinessException($"{"RECEIPT_ID".Resolve()}[{repUdf.RECEIPT_ID}]{"自定义不存在或已删除".Resolve()}");
                    }
                    //关联的单据货主不一致，不处理
                    if (repReceipt.OWNER_ID != receipt.OWNER_ID)
                    {
                        // The throw ends the run before the transaction, so nothing changed in
                        // this loop is committed.
                        throw new BusinessException($"{"RECEIPT_ID".Resolve()}[{receipt.RECEIPT_ID},{repReceipt.RECEIPT_ID}]{"的".Resolve()}{"OWNER_ID".Resolve()}{"不一致".Resolve()}:{receipt.OWNER_ID},{repReceipt.OWNER_ID}");
                    }
                    repUdf.R_UDF18 = receipt.EXTERNAL_RECEIPT_ID;    //UDF18:报关单号
                    repUdf.R_UDF11 = receiptExtend.R_UDF11;     //UDF11：供应商代码
                    repUdf.R_UDF19 = receiptExtend.R_UDF19;     //UDF19：境外收发货人
                    repUdf.R_UDF20 = receiptExtend.R_UDF20;     //UDF20：提单号
                    repUdf.R_UDF16 = receipt.INBOUND_ID;    //UDF16：外部号对应入库单的入库指令号一致
                    repUdf.R_UDF17 = receipt.RECEIPT_TYPE_SC;    //UDF17：预入库单类型传对应真实入库单的类型
                    // The status is set to in-processing, not completed, so a later run still
                    // selects this pre-receipt.
                    repUdf.R_UDF15 = EnumerableExtensions.GetDescription(ReceiptVerificationStatus.Inprocessing);    //UDF15

                    var myDetails = preDetails.Where(n => n.RECEIPT_ID == repReceipt.RECEIPT_ID).ToList();
                    foreach (var myDetail in myDetails)
                    {
                        if (detailMap.ContainsKey(myDetail.SKU_ID))
                        {
                            // Pre-receipt lines whose SKU is absent from this receipt keep their
                            // current EXTERNAL_LINE_ID.
                            myDetail.EXTERNAL_LINE_ID = detailMap[myDetail.SKU_ID].EXTERNAL_LINE_ID;
                        }
                    }
                }
                //关闭该入库单
                if (!string.IsNullOrEmpty(receiptExtend.R_REMARK))
                {
                    // For a remark "abc" the result is "abc。" plus the close reason; null becomes
                    // an empty string first, so the remark becomes just the reason.
                    receiptExtend.R_REMARK += "。";
                }
                else if (receiptExtend.R_REMARK == null)
                {
                    receiptExtend.R_REMARK = string.Empty;
                }
                receiptExtend.R_REMARK += "关闭原因：预入库核销";
                // Close and the unit-of-work commit share this transaction, so the tracked changes
                // to pre-receipt fields, lines and the remark are saved together with the close.
                var tran = this.unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    receiptService.Close(receipt.RECEIPT_ID);
                    this.unitofWork.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception nex)
                    {
                        // A failed rollback is only logged, so the error from the close or commit
                        // is still the one that is thrown.
                        LogEx.LogDebug($"{nex.Message}");
                    }
                    throw ex;
                }
                finally
                {
                    if (tran != null)
                    {
                        tran.Dispose();
                    }
                }
            }
        }

        private void GetWarehouseByOrder(List<v_shipping_list> shippingOrders, out Dictionary<string, WareHouseQueryDTO> warehouseMap,
            out List<SCM.RoleManage.DTO.WHConfigQueryDTO> whs)
        {
            // Only orders with both SO_UDF6 and SO_UDF7 set count; the selector gives FACTORY_ID
            // the first value and WAREHOUSE_ID the second. A null result means no usable pair, and
            // the list stays empty.
            var searchParameter = CommonMethod.BuildKeyOrGroupSearchParameters(shippingOrders.Where(n => !string.IsNullOrEmpty(n.SO_UDF6) && !string.IsNullOrEmpty(n.SO_UDF7)).Select(n => new { n.SO_UDF6, n.SO_UDF7 }).Distinct()
                       .Select(n => new Tuple<string, string>(n.SO_UDF6, n.SO_UDF7)).ToList(), (field, d) => field == "FACTORY_ID" ? d.Item1 : (object)d.Item2, true, "FACTORY_ID", "WAREHOUSE_ID");
            List<WareHouseQueryDTO> warehouses = null;
            if (searchParameter != null)
            {
                warehouses = this.GetWarehouses(searchParameter);
            }
            else
            {
                warehouses = new List<WareHouseQueryDTO>();
            }
            var all_whs = warehouses.Where(n => !string.IsNullOrEmpty(n.WH_GID)).Select(n => n.WH_GID).Distinct().ToList();
            // ToDictionary throws if two returned warehouses produce the same factory/warehouse
            // key.
            warehouseMap = warehouses.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.FACTORY_ID, n.WAREHOUSE_ID), n => n);
            // whs stays null, not empty, when no warehouse carries a WH_GID.
            whs = null;
            if (all_whs.Count > 0)
            {
                whs = SCMRoleManageClinet.GetInstance().GetWHConfigsByWHGID(all_whs);
            }
        }
    }
}
