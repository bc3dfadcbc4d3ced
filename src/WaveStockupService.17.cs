/*
 * Two operations on shipping stock-up data. SetContainerStatus builds a status timeline for a
 * shipping container: one row for each active configured container status except the three partial
 * ones, and only the New row is stamped as executed. MergerPallet moves stock-up detail lines,
 * passed in as JSON, onto a target LPN. It first requires that the target and incoming orders
 * share one customer, then totals box-based volume and weight into a StockupPalletArrange. It then
 * either splits each line or repoints it, and tags the wave's sampled LPN record with the
 * container type. Its outcome is reported as a list of SyncResult rows.
 */
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 备货id
    /// </summary>
    public partial class WaveStockupService: BaseService, IWaveStockupService
    {
        /// <summary>
        /// 初始化容器状态
        /// </summary>
        /// <param name="ShippingContainer"></param>
        /// <returns></returns>
        public void SetContainerStatus(shipping_container ShippingContainer)
        {
            // These three partial statuses get no timeline row.
            List<decimal> autoSetCal = new List<decimal>
                {(decimal) ShippingContainerStatus.PartPick, (decimal) ShippingContainerStatus.PartReview, (decimal) ShippingContainerStatus.PartLoad};
            SysCodeSetting shippingContainerSatus = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);
            // Ordering by SEQ_NO inserts rows in the configured sequence, and each row keeps that
            // SEQ_NO.
            foreach (var item in shippingContainerSatus.Details.OrderBy(n => n.SEQ_NO))
            {
                // The match is exact and case-sensitive, so only codes whose IS_ACTIVE is exactly
                // "Y" produce a row.
                if (("Y").Equals(item.IS_ACTIVE))
                {
                    // SYS_CODE must be numeric, or Convert.ToInt32 throws and aborts the loop.
                    var key = Convert.ToInt32(item.SYS_CODE);
                    if (!autoSetCal.Contains(key))
                    {
                        shipping_container_status status = new shipping_container_status
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = ShippingContainer.SHIPPING_CONTAINER_ID,
                            SEQ_NO = item.SEQ_NO,
                            STATUS = key,
                            STATUS_NAME = item.SYS_CODE_DESCR_CH
                        };
                        // Only the New status is marked as already executed, with begin and end
                        // both set to now and the current user as executor.
                        if (status.STATUS == ShippingContainerStatus.New)
                        {
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                            status.EXECUTE_BY = User.UserID;
                        }
                        AutoFillModelData<shipping_container_status>(status);
                        // No commit is issued here, so the inserted rows are saved by whatever
                        // commit follows.
                        _repo.Insert<shipping_container_status>(status);
                    }
                }
            }
        }

        /// <summary>
        /// 备货结果合板
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        public List<SyncResult> MergerPallet(SearchParameter searchParameter)
        {
            // The list stays empty when the JSON holds no rows, or when the target LPN has no
            // existing lines.
            List<SyncResult> result = new List<SyncResult>();

            DTO_LOGIN_USER_INFO UserInfo = UserContext.GetLoginUser();

            // objt carries the lines to move, Ids holds pallet ids used only in messages and
            // DATA_ID, and LineId is the target LPN.
            List<VStockupDetailMergeQueryDTO> mergeQueryDtos =
                JsonConvert.DeserializeObject<List<VStockupDetailMergeQueryDTO>>(searchParameter.objt);
            if (mergeQueryDtos == null || mergeQueryDtos.Count < 1)
            {
                return result;
            }
            var dataids = searchParameter.Ids;
            List<string> pallets = dataids;
            string tolpnid = searchParameter.LineId;
            List<string> orders = mergeQueryDtos.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            //处理箱数
            mergeQueryDtos.ForEach(p => { 
                const int ONE = 1;
                p.STOCKUP_QTY = p.STOCKUP_QTY * (p.PACK_QTY <= 0 ? ONE : p.PACK_QTY);
                p.TO_STOCKUP_QTY = p.TO_STOCKUP_QTY * (p.PACK_QTY <= 0 ? ONE : p.PACK_QTY);
            });
            try
            {
                List<shipping_stockup_detail> targets = _repo.GetByQuery<shipping_stockup_detail>(s => s.TO_LPN_ID == tolpnid, true);
                // Order ids from the target LPN and from the incoming lines are combined, so the
                // customer check covers both sides.
                var otids = targets.Select(s=>s.SHIPPING_ORDER_ID).Distinct().ToList();
                otids.AddRange(orders);
                List<shipping_trade_partner> tradePartners =  _repo.GetByQuery<shipping_trade_partner>(s => otids.Contains(s.SHIPPING_ORDER_ID), true);

                // The first line already on the target LPN is the reference for customer, location
                // and wave.
                var stockupDetail = _repo.GetByQuery<shipping_stockup_detail>(s => s.TO_LPN_ID == tolpnid, true)
                    .FirstOrDefault();

                ContainersTypeTotalCapacityGenerate containersTypeTotalCapacityGenerate =
                     _unity.Resolve<ContainersTypeTotalCapacityGenerate>();

                var loc = _repo.GetByQuery<location>(s => s.LOC == stockupDetail.LOC, true);
                string containerCode = "";
                var locationInfo = loc?.Where(a => a.LOC == stockupDetail?.LOC).FirstOrDefault();
                string key = $"{stockupDetail.CUSTOMER_ID}-{locationInfo?.LOC_GROUP}";
                // The container type comes from the customer and the location group. If no
                // capacity is found, containerCode stays empty and the merge is rejected just
                // below.
                var cap = containersTypeTotalCapacityGenerate.Generate(stockupDetail.CUSTOMER_ID,
                    locationInfo.LOC_GROUP);
                containerCode = cap?.CONTAINER_SYS_CODE;
                customer_container customerContainer = null;
                if (stockupDetail != null && !string.IsNullOrEmpty(containerCode))
                {
                    // The customer's container record supplies the weight and volume limits.
                    customerContainer = _repo.GetByQuery<customer_container>(s =>
                        s.CUSTOMER_ID == stockupDetail.CUSTOMER_ID && s.CONTAINER_SYS_CODE == containerCode, true).FirstOrDefault();
                }
                else
                {
                    throw new BusinessException(
                        WebUI.C.R(string.Format("{0} 找不到对应客户", string.Join(",", pallets))));
                }
                List<string> customers = tradePartners.Select(q => q.CUSTOMER_ID).Distinct().ToList();
                // More than one distinct customer across target and incoming orders rejects the
                // merge with the Outbound_000535 message.
                if (customers != null && customers.Count > 1)
                {
                    throw new BusinessException(
                        WebUI.C.R(string.Format(WebUI.C.R("Outbound_000535"), string.Join(",", pallets))));
                }
                // Lines are moved only when the target LPN already holds lines.
                if (!targets.IsEmpty())
                {
                    var custid = customers?[0];
                    customer customer = _repo.GetByQuery<customer>(s => s.CUSTOMER_ID == custid, true).FirstOrDefault();
                    StockupPalletArrange arrange = new StockupPalletArrange();
                    arrange.CUSTOMER_ID = customer.CUSTOMER_ID;
                    arrange.PALLET_WEIGHT_LIMIT = CommonMethod.GetDecValue(customerContainer.WEIGHT_LIMIT);
                    arrange.PALLET_VOLUME_LIMIT = CommonMethod.GetDecValue(customerContainer.VOLUME_LIMIT);
                    arrange.TO_LPN_ID = tolpnid;
                    arrange.LPN_VOLUME = 0.0M;
                    arrange.LPN_WEIGHT = 0.0M;
                    arrange.FULL = "N";

                    // This loop totals the volume and weight of the lines already on the target.
                    foreach (shipping_stockup_detail item in targets)
                    {
                        var skuInfo = CacheMethod.GetSku(item.SKU_OWNER_ID, item.SKU_ID, _unity);
                        var pack = CacheMethod.GetPackDetail(skuInfo.PACK_ID, "3", _unity);
                        // A missing level, or one that compares after "3", is forced to "3", the
                        // box level.
                        if (item.PACK_LEVEL == null || string.Compare(item.PACK_LEVEL, "3") == 1)
                        {
                            item.PACK_LEVEL = "3";//优化 如果是空 就 取箱单位.
                        }
                        var skuPackInfo = CacheMethod.GetPackDetail(skuInfo.PACK_ID, item.PACK_LEVEL, _unity);
                        // If the chosen level has no positive tare or volume, the box-level pack
                        // is used instead.
                        if (CommonMethod.GetDecValue(skuPackInfo.TARE) <= 0 || CommonMethod.GetDecValue(skuPackInfo.VOLUME) <= 0)
                        {
                            skuPackInfo = pack;
                        }
                        // For example, 48 units with PACK_QTY 12 gives 4 boxes, and a TARE of 2.5
                        // gives weight 10. Volume is rounded to 6 decimals before it is added.
                        var boxQty = item.STOCKUP_QTY / skuPackInfo.PACK_QTY;
                        var weight = boxQty * skuPackInfo.TARE;
                        var volume = boxQty * skuPackInfo.VOLUME;
                        volume = Math.Round(CommonMethod.GetDecValue(volume), 6);
                        arrange.LPN_VOLUME = CommonMethod.GetDecPlus(arrange.LPN_VOLUME, volume);
                        arrange.LPN_WEIGHT = CommonMethod.GetDecPlus(arrange.LPN_WEIGHT, weight);
                    }

                    // The same totals are added for the incoming lines, using the quantity being
                    // moved (TO_STOCKUP_QTY) rather than the line's full quantity.
                    foreach (VStockupDetailMergeQueryDTO item in mergeQueryDtos)
                    {
                        var dtl = _repo.GetByQuery<shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.LINE_ID == item.LINE_ID, true).FirstOrDefault();
                        var skuInfo = CacheMethod.GetSku(dtl.SKU_OWNER_ID, dtl.SKU_ID, _unity);
                        var pack = CacheMethod.GetPackDetail(skuInfo.PACK_ID, "3", _unity);
                        if (dtl.PACK_LEVEL == null || string.Compare(dtl.PACK_LEVEL, "3") == 1)
                        {
                            dtl.PACK_LEVEL = "3";//优化 如果是空 就 取箱单位.
                        }
                        var skuPackInfo = CacheMethod.GetPackDetail(skuInfo.PACK_ID, dtl.PACK_LEVEL, _unity);
                        if (CommonMethod.GetDecValue(skuPackInfo.TARE) <= 0 || CommonMethod.GetDecValue(skuPackInfo.VOLUME) <= 0)
                        {
                            skuPackInfo = pack;
                        }
                        var boxQty = item.TO_STOCKUP_QTY / skuPackInfo.PACK_QTY;
                        var weight = boxQty * skuPackInfo.TARE;
                        var volume = boxQty * skuPackInfo.VOLUME;
                        volume = Math.Round(CommonMethod.GetDecValue(volume), 6);
                        arrange.LPN_VOLUME = CommonMethod.GetDecPlus(arrange.LPN_VOLUME, volume);
                        arrange.LPN_WEIGHT = CommonMethod.GetDecPlus(arrange.LPN_WEIGHT, weight);
                    }

                    foreach (var item in mergeQueryDtos)
                    {
                        var dtl = _repo.GetByQuery<shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.LINE_ID == item.LINE_ID, true).FirstOrDefault();
                        // A partial move splits the line. For example, moving 12 of 48 units
                        // inserts a copy holding 12 on the target LPN and leaves 36 on the
                        // original.
                        if (item.TO_STOCKUP_QTY < item.STOCKUP_QTY)
                        {
                            // The JSON round-trip gives a separate entity that carries every
                            // serialized field of the original.
                            shipping_stockup_detail newstockup = JsonConvert.DeserializeObject<shipping_stockup_detail>(JsonConvert.JsonSerializer(dtl, false));
                            // The copy needs its own LINE_ID, which is derived from the order and
                            // the order line.
                            newstockup.LINE_ID = getstockupDetailLineid(dtl.SHIPPING_ORDER_ID, CommonMethod.GetDecValue(dtl.ORDER_LINE_ID));
                            newstockup.STOCKUP_QTY = item.TO_STOCKUP_QTY;
                            newstockup.TO_LPN_ID = tolpnid;
                            newstockup.CREATED_BY = UserInfo.UserID;
                            newstockup.UPDATED_BY = UserInfo.UserID;
                            newstockup.CREATED_DATE = DateTime.Now;
                            newstockup.UPDATED_DATE = DateTime.Now;
                            _repo.Insert(newstockup);
                            dtl.STOCKUP_QTY = dtl.STOCKUP_QTY - item.TO_STOCKUP_QTY;
                            _repo.Update(dtl);
                            // Each split is committed immediately, before the next line is
                            // processed, independent of the final commit.
                            _unitofWork.Commit(true);
                        }
                        else
                        {
                            // A full move only repoints the existing line to the target LPN.
                            dtl.TO_LPN_ID = tolpnid;
                            _repo.Update(dtl);
                        }
                    }

                    var sr = _repo.Get<wave_stockup_lpn_sampled_dtl>(x =>x.WAVE_ID == stockupDetail.WAVE_ID && x.LPN_ID == tolpnid, false);
                    // An existing container type on the sampled LPN record is kept, and only a
                    // blank one is filled in.
                    if (sr != null && string.IsNullOrWhiteSpace(sr.CONTAINER_TYPE))
                    {
                        sr.CONTAINER_TYPE = containerCode;
                        _repo.Update(sr);
                    }

                    // This commit saves the repointed lines and the sampled-record update, and the
                    // success row then reports Outbound_000521.
                    _unitofWork.Commit(true);
                    result.Add(new SyncResult
                    {
                        DATA_ID = string.Join(",", dataids),
                        IS_OK = "Y",
                        ERROR_MSG = WebUI.C.R("Outbound_000521")
                    });
                }
            }
            catch (Exception e)
            {
                // Any exception yields a single "N" row carrying the message. Splits already
                // committed inside the loop stay saved.
                result.Add(new SyncResult
                {
                    DATA_ID = string.Join(",", dataids),
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                });
            }
            return result;



        }

    }
}
