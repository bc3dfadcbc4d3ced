/*
 * Updates stored shipping orders from incoming edit DTOs, creates missing pack, SKU and vendor
 * master rows, maps a receipt line's synced quantity to a status text, and posts new receipts.
 * BatchSaveOldShippingOrders loads every related row for the batch once, matches each stored order
 * to its DTO by external order id, updates open orders line by line, and recomputes SO_UDF3 as a
 * sum of SOD_UDF14. SaveSku must insert missing packs through SavePackList before SaveSkuList adds
 * SKUs, because each new SKU refers to a pack of its own id. BatchManualPosting posts each receipt
 * in its own transaction, collects errors and throws once at the end.
 */
using SCM.CommonLib.EFCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.CommonLib.DTO.Message;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebAPIInvoker;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using System.Data;
using Quantum.FrameWorkCore;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Contract.IService;
using Quantum.Framework;
using Quantum.Framework.DynamicMethodTool;
using FluentFTP;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Cloud;
using Newtonsoft.Json;
using CommonLib.Helper;
using Quantum.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Log;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        private void BatchSaveOldShippingOrders(List<shipping_order> sDatas, List<ShippingOrderEditDTO> datas)
        {
            // These ids scope the five queries below, which load every related row for the batch
            // at once. The loop then searches these in-memory lists instead of querying per order.
            List<string> shippingOrderIds = sDatas.Select(s => s.SHIPPING_ORDER_ID).ToList();
            List<shipping_udf> udfDatas = _repo.GetByQuery<shipping_udf>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID), true, false);
            List<v_shipping_detail_list> detailDatas = _repo.GetByQuery<v_shipping_detail_list>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID), true, false);
            List<shipping_order_detail> dbDetailDatas = _repo.GetByQuery<shipping_order_detail>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID), true, false);
            List<shipping_detail_lot> lotDatas = _repo.GetByQuery<shipping_detail_lot>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID), true, false);
            List<shipping_detail_udf> dbdetailUdfDatas = _repo.GetByQuery<shipping_detail_udf>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID), true, false);
            foreach (var item in sDatas)
            {
                // First throws if a stored order has no incoming DTO with the same
                // EXTERNAL_ORDER_ID; when several match, the first one is used.
                var eData = datas.First(f => f.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID);
                /*!没有确认的更新头信息*/
                if (item.ORDER_STATUS_SC != CommonStatus.Closed && item.ORDER_STATUS_SC != OrderStatus.Shipped)
                {
                    // Throws if this open order has no shipping_udf row.
                    shipping_udf udfData = udfDatas.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    #region 继续添加不存在影响SO_UDF3数量问题的行
                    List<ShippingOrderDetailEditDTO> limiDetailDatas = new List<ShippingOrderDetailEditDTO>();
                    foreach (var ditem in eData.ShippingOrderDetailList)
                    {
                        // An incoming line matches a stored one only when SOD_UDF5,
                        // EXTERNAL_LINE_ID and SKU_ID all agree within this order. The view row
                        // supplies the LINE_ID used to find the table rows, and unmatched lines
                        // are collected as new lines.
                        var vDetailData = detailDatas.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.SOD_UDF5 == ditem.SOD_UDF5 && f.EXTERNAL_LINE_ID == ditem.EXTERNAL_LINE_ID && f.SKU_ID == ditem.SKU_ID);
                        if (vDetailData != null)
                        {
                            // Both lookups throw if the detail or detail UDF row for that LINE_ID
                            // is missing.
                            var detailData = dbDetailDatas.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == vDetailData.LINE_ID);
                            var detailUdfData = dbdetailUdfDatas.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == vDetailData.LINE_ID);
                            // Manual orders and lines still in New status are overwritten from the
                            // incoming line; any other line may only have its SOD_UDF14 raised.
                            if (item.ORDER_FROM_SC == "FromManual" || detailData.ORDER_STATUS_SC == ReceiptStatus.New)
                            {
                                
                                // ExtendEX takes values from the incoming line according to the
                                // listed property names; the detail row, its UDF row and its lot
                                // row below each use their own list.
                                detailData.ExtendEX(ditem, new[] { "LOC", "ALLOCATE_LOCS", "LPN_ID", "CASE_ID", "SKU_PROPERTY", "RECEIPT_ID", "RECEIPT_LINE_ID", "RECEIPT_DATE", "VENDOR_ID", "VENDOR_NAME", "DAMAGE_REASON_SC", "LENGTH", "WIDTH", "HEIGHT", "VOLUME", "GROSS_WGT", "NET_WGT", "UNIT_PRICE", "TOTAL_VOLUME", "TOTAL_GROSS_WGT", "TOTAL_NET_WGT", "TOTAL_AMOUNT", "ROTATION_RULE_ID", "PREALLOCATE_RULE_ID", "ALLOCATE_RULE_ID", "BUYER_PO", "PALLET_NO", "ALLOCATE_CONTROL", "ZONE_ID", "ORDER_QTY"});
                                detailUdfData.ExtendEX(ditem, new[] { "SOD_UDF1", "SOD_UDF2", "SOD_UDF3", "SOD_UDF4", "SOD_UDF6", "SOD_UDF7","SOD_UDF8", "SOD_UDF9", "SOD_UDF10", "SOD_UDF10", "SOD_UDF11", "SOD_UDF12", "SOD_UDF13", "SOD_UDF14", "SOD_UDF15", "SOD_UDF16", "SOD_UDF17", "SOD_UDF18", "SOD_UDF19", "SOD_UDF20", "SOD_UDF21", "SOD_UDF22", "SOD_UDF23", "SOD_UDF24", "SOD_UDF25" });
                                _repo.Update(detailData);
                                _repo.Update(detailUdfData);

                                // Throws if the line has no lot row.
                                var lotData = lotDatas.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == vDetailData.LINE_ID);
                                lotData.ExtendEX(ditem, new[] { "LOT_ATTR01", "LOT_ATTR02", "LOT_ATTR03", "LOT_ATTR04", "LOT_ATTR05", "LOT_ATTR06", "LOT_ATTR07", "LOT_ATTR08", "LOT_ATTR09", "LOT_ATTR10", "LOT_ATTR11", "LOT_ATTR12", "LOT_ATTR13", "LOT_ATTR14", "LOT_ATTR15", "EXTERNAL_LOT", "PRODUCE_DATE", "EXPIRE_DATE", "SKU_PROPERTY", "VENDOR_ID" });
                                _repo.Update(lotData);
                            }
                            else
                            {
                                // TryParse sets ecount to 0 when parsing fails, so the -1 never
                                // survives. A blank or non-numeric SOD_UDF14 gives 0, which never
                                // exceeds a non-negative ORDER_QTY.
                                decimal ecount = -1;
                                decimal.TryParse(ditem.SOD_UDF14, out ecount);
                                /*! 防止更新数据导致数量减少，传入的数量大于数据库的的更新*/
                                if (ecount > detailData.ORDER_QTY)
                                {
                                    detailUdfData.SOD_UDF14 = ditem.SOD_UDF14;
                                    _repo.Update(detailUdfData);
                                }
                            }
                        }
                        else
                        {
                            /*!不存在的数据行*/
                            limiDetailDatas.Add(ditem);
                        }
                       
                    }
                    /*!没有新增行*/
                    if (!limiDetailDatas.Any())
                    {
                        // A null or blank SOD_UDF14 counts as 0; text that is not a number
                        // throws. The sum covers only this order's detail UDF rows.
                        udfData.SO_UDF3 = dbdetailUdfDatas.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.SOD_UDF14) ? "0" : s.SOD_UDF14)).ToString();
                    }
                    else
                    {
                        // New lines take this order's owner and SHIPPING_ORDER_ID. They keep their
                        // own external order id and get the order's only when theirs is blank.
                        limiDetailDatas.ForEach(f =>
                        {
                            if (string.IsNullOrEmpty(f.EXTERNAL_ORDER_ID))
                            {
                                f.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                            }
                            f.OWNER_ID = item.OWNER_ID;
                            f.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        });
                        // Saves the new lines through the outbound service with the shared unity
                        // and unit of work and no import setting.
                        _outboundInfoService.SaveShippingOrderDetail("", limiDetailDatas.ToList<object>(), item, _unity, _unitofWork, (import_setting)null);
                        // The same objects that were changed above are in dbdetailUdfDatas, so any
                        // SOD_UDF14 raised earlier is included. For example, stored "10" and ""
                        // plus a new line "5" give SO_UDF3 "15".
                        udfData.SO_UDF3 = (dbdetailUdfDatas.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.SOD_UDF14) ? "0" : s.SOD_UDF14)) + limiDetailDatas.Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.SOD_UDF14) ? "0" : s.SOD_UDF14))).ToString();
                    }
                    #endregion
                    // Orders that are Closed or Shipped skip all of the above and keep their
                    // header UDF unchanged.
                    _repo.Update(udfData);
                }
            }
        }
        /// <summary>
        /// 保存sku资料
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        private void SaveSku(string ownerId, List<string> skuIds)
        {
            //!先判断是否存在pack和sku数据
            // 判断哪些ID还未处理
            skuIds = skuIds.Distinct().ToList(); // once each: the orders (or receipts) of a batch may share a SKU
            // A pack is keyed by the SKU id itself, so the same id list serves both lookups.
            List<string> packIds = skuIds;
            List<pack> packs = _repo.GetByQuery<pack>(q => packIds.Contains(q.PACK_ID), true, false);
            List<string> nowPackIds = packs.Select(s => s.PACK_ID).ToList();
            List<string> nonePackIds = packIds.Where(w => !nowPackIds.Contains(w)).ToList();
            if (nonePackIds.Any())
            {
                //存储packages数据
                SavePackList(nonePackIds);
            }
            // The owner is read for its SERIAL_RULE_ID, which goes onto the SKU rules of newly
            // created SKUs.
            owner ownerData = _repo.Get<owner>(q => q.OWNER_ID == ownerId);
            // SKUs are looked up per owner, but packs are not, so a pack found for another owner's
            // SKU of the same id is reused.
            List<sku> sks = _repo.GetByQuery<sku>(q => q.OWNER_ID == ownerId && skuIds.Contains(q.SKU_ID), true, false);
            List<string> nowSkuIds = sks.Select(s => s.SKU_ID).ToList();
            List<string> noneSkuIds = skuIds.Where(w => !nowSkuIds.Contains(w)).ToList();
            if (noneSkuIds.Any())
            {
                SaveSkuList(ownerId, ownerData.SERIAL_RULE_ID, noneSkuIds);

            }

        }

        /// <summary>
        /// 保存package和packdetail
        /// </summary>
        /// <param name="packIds"></param>
        private void SavePackList(List<string> packIds)
        {
            // savePacks is a lazy query: the foreach and ToArray each build their own pack
            // objects, with equal values.
            IEnumerable<pack> savePacks = packIds.Select(s => new pack() { PACK_ID = s, PACK_NAME = s, IS_ACTIVE = "Y" });
            List<pack_detail> savePackDetails = new List<pack_detail>();
            foreach (pack p in savePacks)
            {
                // Each pack gets nine detail rows. Level 1 is EA with quantity 1, and levels 2 to
                // 9 carry only the pack id and level.
                savePackDetails.Add(new pack_detail() { PACK_ID = p.PACK_ID, PACK_LEVEL = "1", UOM_ID = "EA", PACK_QTY = 1 });
                for (int i = 2; i < 10; i++)
                {
                    savePackDetails.Add(new pack_detail() { PACK_ID = p.PACK_ID, PACK_LEVEL = i.ToString() });
                }
            }
            _repo.BatchInsert<pack>(savePacks.ToArray());
            _repo.BatchInsert<pack_detail>(savePackDetails.ToArray());
            // Committing here stores the packs before SaveSku goes on to insert SKUs that refer to
            // them.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存sku: each new SKU uses the pack of its own id (saved before by SavePackList) and gets a
        /// SKU rule with the owner's serial rule.
        /// </summary>
        private void SaveSkuList(string ownerId, string serialRuleId, List<string> skuIds)
        {
            // Each SKU is named after its id and points to the pack with the same id.
            List<sku> saveSkus = skuIds.Select(s => new sku() { OWNER_ID = ownerId, SKU_ID = s, SKU_NAME = s, PACK_ID = s, IS_ACTIVE = "Y" }).ToList();
            List<sku_rule> saveSkuRules = skuIds.Select(s => new sku_rule() { OWNER_ID = ownerId, SKU_ID = s, SKU_NAME = s, SERIAL_RULE_ID = serialRuleId }).ToList();
            _repo.BatchInsert<sku>(saveSkus.ToArray());
            _repo.BatchInsert<sku_rule>(saveSkuRules.ToArray());
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存供应商: only vendor ids not stored yet are inserted, named by their id.
        /// </summary>
        private void SaveVendor(List<string> vendorIds)
        {
            // Blank ids are dropped before the existence check.
            vendorIds = vendorIds.Where(w => !string.IsNullOrEmpty(w)).ToList();
            List<string> nowVendorIds = _repo.GetByQuery<vendor>(q => vendorIds.Contains(q.VENDOR_ID), true, false).Select(s => s.VENDOR_ID).ToList();
            // New vendors are named after their id and created active in the PUBLIC domain.
            List<vendor> saveVendors = vendorIds.Where(w => !nowVendorIds.Contains(w)).Select(s => new vendor() { VENDOR_ID = s, VENDOR_NAME = s, IS_ACTIVE = "Y", DOMAIN_NAME = "PUBLIC" }).ToList();
            if (saveVendors.Any())
            {
                _repo.BatchInsert<vendor>(saveVendors.ToArray());
                // Commits only when at least one vendor was added.
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 生成收货单状态描述
        /// </summary>
        /// <param name="codeDetails"></param>
        /// <param name="detail"></param>
        /// <param name="priority">1-差,2-无货,3-盘亏</param>
        private string BuildReceiptStatus(List<SCM.WMS7.Model.Models.sys_code_detail> codeDetails, SCM.WMS7.Model.Models.receipt_detail detail, out string priority)
        {
            string str = string.Empty;

            // The checks run in this order, so a zero synced quantity gives code 10 even when
            // EXPECTED_QTY is also 0. With an expected quantity of 10, a synced 12 gives code 40
            // (priority 3), and a synced 4 gives code 35 (priority 1).
            if (detail.ASYNC_QTY == 0)
            {
                // Each First throws if codeDetails lacks the needed code.
                str = codeDetails.First(n => n.SYS_CODE == "10").SYS_CODE_DESCR_CH;
                priority = "2";
            }
            else if (detail.ASYNC_QTY >= detail.EXPECTED_QTY)
            {
                str = codeDetails.First(n => n.SYS_CODE == "40").SYS_CODE_DESCR_CH;
                priority = "3";
            }
            else
            {
                str = codeDetails.First(n => n.SYS_CODE == "35").SYS_CODE_DESCR_CH;
                priority = "1";
            }

            return str;
        }

        /// <summary>
        /// ManualPosting
        /// </summary>
        /// <param name="receiptIds"></param>
        public void BatchManualPosting(List<string> receiptIds)
        {
            string errorMsg = string.Empty;
            // Receipts and their details are loaded once for all the ids.
            List<receipt> receipts = _repo.GetByIDs<receipt>(s => s.RECEIPT_ID, receiptIds).ToList();
            List<receipt_detail> details = _repo.GetByIDs<receipt_detail>(s => s.RECEIPT_ID, receiptIds);

            foreach (receipt data in receipts)
            {
                // Only receipts in status 10 are posted; all others are skipped without an error.
                if (data.RECEIPT_STATUS_SC == 10)
                {
                    // A separate transaction per receipt means a failure rolls back only that
                    // receipt, and the loop goes on with the next one.
                    using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // The header and each of its details move to status 170, and the
                            // header is flagged with IS_EDI_SYNC_T "T".
                            data.RECEIPT_STATUS_SC = 170;
                            data.IS_EDI_SYNC_T = "T";
                            AutoFillModelData(data);
                            if (details.Any(s => s.RECEIPT_ID == data.RECEIPT_ID))
                            {
                                details.Where(s => s.RECEIPT_ID == data.RECEIPT_ID).ToList().ForEach(detailData =>
                                {
                                    detailData.RECEIPT_STATUS_SC = 170;
                                    AutoFillModelData(detailData);
                                    _repo.Update<receipt_detail>(detailData);
                                });
                            }

                            _repo.Update<receipt>(data);
                            // Changes are first committed through the unit of work, then the
                            // surrounding database transaction is committed.
                            _unitofWork.Commit(true);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The full exception text is appended with no separator between
                            // receipts.
                            errorMsg += ex.ToString();
                            transaction.Rollback();
                        }
                    }
                }
            }

            // The error is thrown only after every receipt has been tried, so receipts posted
            // earlier stay committed.
            if (!string.IsNullOrEmpty(errorMsg))
                throw new BusinessException(errorMsg);
        }
    }

}
