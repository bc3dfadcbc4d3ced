/*
 * Applies an external system's edits to an existing inbound receipt, found by its external receipt
 * id. The result is a string: empty on success, otherwise an error message. Each incoming detail
 * line is matched to a stored line by EXTERNAL_LINE_ID, then replaced, deleted or given a new
 * expected quantity. Replacement lines look up SKU and pack data through caches that last for one
 * call, and each writes a detail row plus its lot and udf rows. Header totals are adjusted through
 * UpdateReceiptTotalQTY at every insert, delete and update. Header udf, arrival, date and vendor
 * fields are copied last, the unit of work is committed, and only then are the SKU count and
 * receipt progress recalculated.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Validation.BusinessRule;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Net;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Admin;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Business.Rules;
using SCM.WMS7.Service.Inventory.Business.Rules;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Errors never propagate to the caller. Validation failures return a message directly, and
        /// any exception, including the BusinessException thrown for a bad SKU or pack, is caught
        /// and its message returned.
        /// </summary>
        public string SonyUpdateReceipt(ReceiptEditDTO receipt, IWmsWorkContext unity)
        {
            #region 初始化
            // Edits made through the repository below are persisted by the Commit call on this
            // unit of work near the end, so an early return skips that commit.
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var sr = unity.Resolve<CrudRepositoryBase>();
            var basedata = unity.Resolve<BaseDataServiceEx>();
            var comMethodIn = unity.Resolve<InboundCommonMethod>();
            // Cache keyed by SKU owner id followed by SKU id, so lines that repeat a SKU hit the
            // database only once per call.
            Dictionary<string, sku> dicsku = new Dictionary<string, sku>();
            CrudRepository<sku> skuService = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_rule> skurulesercie = unity.Resolve<CrudRepository<sku_rule>>();
            // Cache keyed by PACK_ID, holding the pack together with its pack_detail rows.
            Dictionary<string, pack> dicpack = new Dictionary<string, pack>();
            var commeth = new CommonMethod();
            string err = string.Empty;
            #endregion
            try
            {
                // Only the first receipt with this external id is used; any later matches are
                // ignored.
                var targetreceipt = sr.GetByQuery<receipt>(s => s.EXTERNAL_RECEIPT_ID == receipt.EXTERNAL_RECEIPT_ID).FirstOrDefault();
                if (targetreceipt == null)
                {
                    return string.Format("{0}{1}{2}", C.R("InboundInfoService_000325"), receipt.EXTERNAL_RECEIPT_ID, C.R("BillingService_000015"));
                }
                List<ReceiptDetailEditDTO> receiptdetail = receipt.ReceiptDetailList;
                // A null or empty detail list skips all line handling, but the header fields below
                // are still updated.
                if (receiptdetail != null && receiptdetail.Count > 0)
                {
                    var tempreceiptdetail = sr.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == targetreceipt.RECEIPT_ID);
                    decimal tempmaxline = 0;
                    tempmaxline = tempreceiptdetail == null || tempreceiptdetail.Count==0 ? 0 : tempreceiptdetail.FirstOrDefault(x => x.LINE_ID == tempreceiptdetail.Max(xx => xx.LINE_ID)).LINE_ID;
                    foreach (var item in receiptdetail)
                    {
                        // Every incoming line needs a positive external line id, because that id
                        // is the only key used to match stored lines.
                        if(item.EXTERNAL_LINE_ID <= 0)
                        {
                            return string.Format("{0}{1}{2}", C.R("InboundInfoService_000304"), targetreceipt.RECEIPT_ID, C.R("InboundInfoService_000326"));
                        }
                        var targetitem = tempreceiptdetail.FirstOrDefault(c => c.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);
                        receipt_detail oldreceiptdetail = new receipt_detail();
                        // Copy of the stored line taken before any change, handed to
                        // UpdateReceiptTotalQTY in the update branch as the previous state.
                        WmsAutoMapper.Mapper.Map(targetitem, oldreceiptdetail);
                        // Replace path: used when no stored line matches, or when the incoming SKU
                        // is non-empty and differs from the stored one. An empty incoming SKU_ID
                        // keeps the stored SKU and falls through to the update branches.
                        if (targetitem == null || (!System.String.IsNullOrEmpty(item.SKU_ID) && item.SKU_ID != targetitem.SKU_ID))
                        {
                            if (targetitem != null)
                            {
                                // A line whose SKU changes may be dropped only while it is still
                                // New; otherwise the whole call stops with a message.
                                if (targetitem.RECEIPT_STATUS_SC != ReceiptStatus.New)
                                {
                                    return C.R("InboundInfoService_000314");
                                }
                                //更新单头QTY
                                UpdateReceiptTotalQTY(targetreceipt, null, targetitem, "delete", null);
                                //移除旧明细包装数据lpn
                                sr.Delete<receipt_detail_lpn>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.RECEIPT_LINE_ID == targetitem.LINE_ID);
                                //移除旧明细包装数据udf
                                sr.Delete<receipt_detail_udf>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.LINE_ID == targetitem.LINE_ID);
                                //移除旧明细包装数据lot
                                sr.Delete<receipt_detail_lot>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.LINE_ID == targetitem.LINE_ID);
                                //移除旧明细
                                sr.Delete(targetitem);
                            }
                            // When RD_UDF10 converts to true, the matched line is only removed and
                            // nothing is inserted in its place.
                            if (!System.Convert.ToBoolean(item.RD_UDF10))
                            {
                                //插入新明细
                                tempmaxline = tempmaxline + 1;
                                item.LINE_ID = tempmaxline;
                                item.RECEIPT_ID = targetreceipt.RECEIPT_ID;
                                sku skumodel = null;
                                // Key formed by joining owner id and SKU id as strings, matching
                                // the key format of the SKU cache.
                                string tempskukey = targetreceipt.SKU_OWNER_ID + item.SKU_ID;
                                if (!dicsku.ContainsKey(tempskukey))
                                {
                                    skumodel = skuService.GetByID(targetreceipt.SKU_OWNER_ID, item.SKU_ID);
                                    if (skumodel != null)
                                    {
                                        // Inactive SKUs (IS_ACTIVE "N") and unknown SKUs both
                                        // throw. The catch turns the exception into the returned
                                        // message.
                                        if (skumodel.IS_ACTIVE == "N")
                                        {
                                            throw new BusinessException(skumodel.SKU_ID + C.R("VAS_000261"));
                                        }
                                        // The SKU rule is attached here because UNIT_PRICE below
                                        // falls back to its PO_PRICE.
                                        skumodel.sku_rule = skurulesercie.GetByID(targetreceipt.SKU_OWNER_ID, item.SKU_ID);
                                        dicsku.Add(tempskukey, skumodel);
                                    }
                                    else
                                    {
                                        throw new BusinessException(item.SKU_ID + "," + C.R("VAS_000260"));
                                    }
                                }
                                else
                                {
                                    skumodel = dicsku[tempskukey];
                                }
                                #region 自动填充sku相关字段
                                item.SKU_OWNER_ID = skumodel.OWNER_ID;
                                item.SKU_ID = skumodel.SKU_ID;
                                // Name and pack come from the SKU master only when the incoming
                                // value is empty; anything supplied is kept.
                                item.SKU_NAME = string.IsNullOrEmpty(item.SKU_NAME) ? skumodel.SKU_NAME : item.SKU_NAME;
                                item.PACK_ID = string.IsNullOrEmpty(item.PACK_ID) ? skumodel.PACK_ID : item.PACK_ID;
                                pack packmodel = null;
                                if (!dicpack.ContainsKey(item.PACK_ID))
                                {
                                    // A pack missing from CacheMethod throws. A found pack gets
                                    // its detail rows loaded once and cached with it.
                                    packmodel = CacheMethod.GetPack(item.PACK_ID, unity);
                                    if (packmodel == null)
                                    {
                                        throw new BusinessException(item.PACK_ID + "," + C.R("VAS_000253"));
                                    }
                                    packmodel.pack_detail = CacheMethod.GetPackDetailList(item.PACK_ID, unity).ToList();
                                    dicpack.Add(item.PACK_ID, packmodel);
                                }
                                else
                                {
                                    packmodel = dicpack[item.PACK_ID];
                                }
                                // Both unit fields default to the first pack detail's UOM when
                                // left empty.
                                item.EA_UOM_ID = string.IsNullOrEmpty(item.EA_UOM_ID) ? packmodel.pack_detail.FirstOrDefault().UOM_ID : item.EA_UOM_ID;
                                item.UOM_ID = string.IsNullOrEmpty(item.UOM_ID) ? packmodel.pack_detail.FirstOrDefault().UOM_ID : item.UOM_ID;
                                decimal packqty = commeth.GetPackQty(item.UOM_ID, packmodel.pack_detail.ToList());
                                item.PACK_QTY = packqty;
                                // Incoming EXPECTED_QTY is counted in the line's unit and is
                                // converted to base units here. For example, 3 in a unit whose
                                // pack quantity is 12 becomes 36, and ORIGINAL_QTY records the
                                // same 36.
                                item.EXPECTED_QTY = item.EXPECTED_QTY * packqty;
                                item.ORIGINAL_QTY = item.EXPECTED_QTY;
                                // For dimensions, weights and volume, both null and zero count as
                                // missing, and missing values are taken from the SKU master.
                                item.LENGTH = item.LENGTH == null || item.LENGTH == 0 ? skumodel.LENGTH : item.LENGTH;
                                item.WIDTH = item.WIDTH == null || item.WIDTH == 0 ? skumodel.WIDTH : item.WIDTH;
                                item.HEIGHT = item.HEIGHT == null || item.HEIGHT == 0 ? skumodel.HEIGHT : item.HEIGHT;
                                item.VOLUME = item.VOLUME == null || item.VOLUME == 0 ? skumodel.VOLUME : item.VOLUME;
                                item.GROSS_WGT = item.GROSS_WGT == null || item.GROSS_WGT == 0 ? skumodel.GROSS_WGT : item.GROSS_WGT;
                                item.NET_WGT = item.NET_WGT == null || item.NET_WGT == 0 ? skumodel.NET_WGT : item.NET_WGT;
                                item.UNIT_PRICE = item.UNIT_PRICE == null || item.UNIT_PRICE == 0 ? skumodel.sku_rule.PO_PRICE : item.UNIT_PRICE;
                                // Totals not supplied are derived from the converted quantity. A
                                // GROSS_WGT of 2 with 36 units gives a TOTAL_GROSS_WGT of 72.
                                item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == null || item.TOTAL_GROSS_WGT == 0 ? item.GROSS_WGT * item.EXPECTED_QTY : item.TOTAL_GROSS_WGT;
                                item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == null || item.TOTAL_NET_WGT == 0 ? item.NET_WGT * item.EXPECTED_QTY : item.TOTAL_NET_WGT;
                                item.TOTAL_VOLUME = item.TOTAL_VOLUME == null || item.TOTAL_VOLUME == 0 ? item.VOLUME * item.EXPECTED_QTY : item.TOTAL_VOLUME;
                                item.TOTAL_AMOUNT = item.TOTAL_AMOUNT == null || item.TOTAL_AMOUNT == 0 ? item.UNIT_PRICE * item.EXPECTED_QTY : item.TOTAL_AMOUNT;
                                #endregion
                                receipt_detail newreceiptdetail = new receipt_detail();
                                WmsAutoMapper.Mapper.Map(item, newreceiptdetail);
                                // Filled after mapping so these defaults apply to the entity that
                                // is actually inserted.
                                AutoFillModelData(newreceiptdetail);
                                CommonMethod.ConvertNULL(newreceiptdetail);
                                sr.Insert(newreceiptdetail);
                                // The header total is increased only after the new line is queued,
                                // mirroring the "delete" call made before the old line was
                                // removed.
                                UpdateReceiptTotalQTY(targetreceipt, null, newreceiptdetail, "insert", null);
                                receipt_detail_lot model = new receipt_detail_lot();
                                WmsAutoMapper.Mapper.Map(item, model);
                                // The lot row is mapped from the same incoming line and then given
                                // inbound lot attribute defaults for its owner and SKU.
                                CommonMethod.SetLotAttrDefault(unity, model, "IN", newreceiptdetail.SKU_OWNER_ID, newreceiptdetail.OWNER_ID, newreceiptdetail.SKU_ID);
                                AutoFillModelData(model);
                                model.IS_CHECK_MUSTLOT = "Y";
                                sr.Insert(model);
                                receipt_detail_udf modeludf = new receipt_detail_udf();
                                WmsAutoMapper.Mapper.Map(item, modeludf);
                                AutoFillModelData(modeludf);
                                sr.Insert(modeludf);
                            }
                        }
                        else if (System.Convert.ToBoolean(item.RD_UDF10) && targetitem.RECEIPT_STATUS_SC == ReceiptStatus.New)
                        {
                            // Order matters: the header total is reduced using the line's values
                            // before its lpn, udf and lot rows and the line itself are deleted.
                            UpdateReceiptTotalQTY(targetreceipt, null, targetitem, "delete", null);
                            //移除旧明细包装数据lpn
                            sr.Delete<receipt_detail_lpn>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.RECEIPT_LINE_ID == targetitem.LINE_ID);
                            //移除旧明细包装数据udf
                            sr.Delete<receipt_detail_udf>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.LINE_ID == targetitem.LINE_ID);
                            //移除旧明细包装数据lot
                            sr.Delete<receipt_detail_lot>(d => d.RECEIPT_ID == targetreceipt.RECEIPT_ID && d.LINE_ID == targetitem.LINE_ID);
                            //移除旧明细
                            sr.Delete(targetitem);
                        }
                        else
                        {
                            // Once receiving has started, expected quantity can only rise above
                            // what is already received. A value equal to RECEIVED_QTY closes the
                            // line as Received. A lower value leaves the quantity unchanged. Here
                            // EXPECTED_QTY is converted to base units with the line's unit.
                            item.EXPECTED_QTY = item.EXPECTED_QTY * commeth.GetPackQty(targetitem.UOM_ID, CacheMethod.GetPackDetailList(targetitem.PACK_ID, unity).ToList());
                            // Worked case: with RECEIVED_QTY 10, a new value of 12 is stored, 10
                            // marks the line Received, and 8 changes nothing.
                            if (targetitem.RECEIPT_STATUS_SC != ReceiptStatus.New)
                            {
                                if (item.EXPECTED_QTY > targetitem.RECEIVED_QTY)
                                {
                                    targetitem.EXPECTED_QTY = item.EXPECTED_QTY;
                                }
                                else if (item.EXPECTED_QTY == targetitem.RECEIVED_QTY)
                                {
                                    targetitem.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                                }
                            }
                            else
                            {
                                targetitem.EXPECTED_QTY = item.EXPECTED_QTY;
                            }
                            // Totals are recomputed from whatever EXPECTED_QTY the line ends up
                            // with, so they stay unchanged when a lower quantity was rejected.
                            targetitem.TOTAL_GROSS_WGT = targetitem.GROSS_WGT * targetitem.EXPECTED_QTY;
                            targetitem.TOTAL_NET_WGT = targetitem.NET_WGT * targetitem.EXPECTED_QTY;
                            targetitem.TOTAL_VOLUME = targetitem.VOLUME * targetitem.EXPECTED_QTY;

                            // Gets both the pre-change copy and the changed line, so the header
                            // can be adjusted between the two states.
                            UpdateReceiptTotalQTY(targetreceipt, oldreceiptdetail, targetitem, "update", null);

                            sr.Update(targetitem);
                            // The lot row shares the receipt id and line id; only SKU_PROPERTY is
                            // carried over from the incoming line.
                            var lotattmodel = sr.GetByID<receipt_detail_lot>(targetreceipt.RECEIPT_ID, targetitem.LINE_ID);
                            if (lotattmodel != null)
                            {
                                lotattmodel.SKU_PROPERTY = item.SKU_PROPERTY;
                                sr.Update(lotattmodel);
                            }
                        }
                    }
                }
                // When a receipt_udf row exists, all twenty header udf values are overwritten with
                // the incoming ones, empty ones included.
                var udf = sr.GetByID<receipt_udf>(targetreceipt.RECEIPT_ID);
                if (udf != null)
                {
                    udf.R_UDF1 = receipt.R_UDF1;
                    udf.R_UDF2 = receipt.R_UDF2;
                    udf.R_UDF3 = receipt.R_UDF3;
                    udf.R_UDF4 = receipt.R_UDF4;
                    udf.R_UDF5 = receipt.R_UDF5;
                    udf.R_UDF6 = receipt.R_UDF6;
                    udf.R_UDF7 = receipt.R_UDF7;
                    udf.R_UDF8 = receipt.R_UDF8;
                    udf.R_UDF9 = receipt.R_UDF9;
                    udf.R_UDF10 = receipt.R_UDF10;
                    udf.R_UDF11 = receipt.R_UDF11;
                    udf.R_UDF12 = receipt.R_UDF12;
                    udf.R_UDF13 = receipt.R_UDF13;
                    udf.R_UDF14 = receipt.R_UDF14;
                    udf.R_UDF15 = receipt.R_UDF15;
                    udf.R_UDF16 = receipt.R_UDF16;
                    udf.R_UDF17 = receipt.R_UDF17;
                    udf.R_UDF18 = receipt.R_UDF18;
                    udf.R_UDF19 = receipt.R_UDF19;
                    udf.R_UDF20 = receipt.R_UDF20;
                    sr.Update(udf);
                }
                var arrival = sr.GetByID<receipt_arrival>(targetreceipt.RECEIPT_ID);
                if (arrival != null)
                {
                    arrival.ARRIVAL_CONFIRM_BY = receipt.ARRIVAL_CONFIRM_BY;
                    sr.Update(arrival);
                }
                targetreceipt.EXPECTED_ARRIVAL_DATE = receipt.EXPECTED_ARRIVAL_DATE;
                // A null vendor id is stored as an empty string. The vendor name is refreshed only
                // for a non-empty id, and becomes empty when that vendor is not found.
                targetreceipt.VENDOR_ID = receipt.VENDOR_ID ?? "";
                if (!string.IsNullOrEmpty(receipt.VENDOR_ID))
                {
                    var vendor = sr.GetByID<vendor>(receipt.VENDOR_ID);
                    targetreceipt.VENDOR_NAME = vendor == null ? "" : vendor.VENDOR_NAME;
                }
                sr.Update(targetreceipt);
                // Everything queued above is committed together here.
                uow.Commit();
                // These recalculations run after the commit, so an exception here is still
                // returned as a message even though the receipt changes are already saved.
                UpdateReceiptSkuCount(targetreceipt.RECEIPT_ID, unity);
                comMethodIn.UpdateReceiptProcess(targetreceipt.RECEIPT_ID, unity);                
                return "";
            }
            catch (Exception pe)
            {
                // The caller tells success from failure only by whether the returned string is
                // empty.
                return pe.Message;
            }
        }
    }
}
