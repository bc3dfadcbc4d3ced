/*
 * Lists the usable locations in a zone with their free capacity, reserves a location for the
 * logged-in user, ships imported rows in bulk, and records or deletes pack barcodes. LockLoc
 * writes the user ID into LOCATION_UDF3, and SerachZoneLoc then shows only locations that are
 * unreserved or reserved by that same user. OneClickShipping first checks the rows, then groups
 * them by external order ID and matches each group to exactly one shipping order. It takes an LPN
 * ID from each barcode and fills every order's detail lines from one shared in-memory list of
 * inventory. It then passes the pick lines to the one-click shipping process and commits each
 * order on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Feedback;
using SCM.WMS7.DTO.Import.Dorletix;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.RuleEngine;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Customization.Dorletix;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IDorletixService, IAppService
    {
        /// <summary>
        /// 查询库区中的货位
        /// </summary>
        /// <returns></returns>
        public List<SuggestLocQueryDTO> SerachZoneLoc(string zoneId)
        {
            // The user ID limits the result to locations whose LOCATION_UDF3 is null or holds this
            // user, which is the value LockLoc writes.
            var userid=Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID; 
            var loc = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(x => x.IS_ACTIVE == "Y" && x.ZONE_ID == zoneId
                                                                                                 &&
                                                                                                 x.LOC_USAGE_SC !=
                                                                                                 "CollectLoc"
                                                                                                 && (x.LOCATION_UDF3== null
                                                                                                 ||x.LOCATION_UDF3==userid));
            var locationids = loc.Select(c => c.LOC).ToList();
            // Only rows held at the zone's locations are loaded. Below, each vinventory row at a
            // location counts as one unit against MAX_LPN_QTY.
            var inv = _repo.GetByQuery<SCM.WMS7.Model.Models.vinventory>(x => locationids.Contains(x.LOC));
            var list = new List<SuggestLocQueryDTO>();
            foreach (var item in loc)
            {
                var num = inv.Where(x => x.LOC == item.LOC).Count();
                // A MAX_LPN_QTY of 0 means no limit. Otherwise the location must not already be
                // over capacity. A null MAX_LPN_QTY is treated like 0.
                if ((item.MAX_LPN_QTY ?? 0) == 0 || item.MAX_LPN_QTY >= num)
                {
                    // MAXLPNQTY is the remaining capacity, floored at 0. With a maximum of 5 and 3
                    // rows it is 2. With a maximum of 0 (no limit) and 3 rows, -3 becomes 0. With
                    // a null maximum the subtraction gives null, and null is stored.
                    list.Add(new SuggestLocQueryDTO()
                    {
                        LOC = item.LOC,
                        STATUS = num == 0 ? "空" : "非空",
                        MAXLPNQTY = item.MAX_LPN_QTY - num < 0
                            ? 0
                            : item.MAX_LPN_QTY - num, CURRENTQTY = num
                    });
                }
            }

            // The result is sorted by location code, whatever order the query returned.
            return list.OrderBy(c => c.LOC).ToList();
        }

        public void LockLoc(string LOC)
        {
            var loc = _repo.GetByID<location>(LOC);
            if (loc == null)
            {
                throw new BusinessException("货位："+LOC+",在当前系统不存在");
            }

            if(loc.IS_ACTIVE!="Y")
            {
                throw new BusinessException("货位："+LOC+",已失效");
            }
            // Any earlier reservation is overwritten, including one made by another user.
            loc.LOCATION_UDF3 = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
            _unitofWork.Commit();
        }
        public List<SyncResult> OneClickShipping(List<OneClickShippingImportDTO> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Unlike the per-row checks below, a missing external order ID or pack barcode on any
            // row aborts the whole import before any result is built.
            CheckRequired(data);

            var res = new List<SyncResult>();

            UnitOfWorkWrap.UsingNewTracking();

            //所有需要用到的缓存
            var cacheOrder = _unity.Resolve<CacheShippingOrderRelatedData>();
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            var oneClickShippingProcess = _unity.Resolve<IOneClickShippingProcess>();

            // The process is set up once and reused for every order in the loop below.
            oneClickShippingProcess.Init();


            // Holds, per external order ID, the rows rejected so far. Later steps look up a row
            // here to skip it.
            var failedData = new Dictionary<string, HashSet<OneClickShippingImportDTO>>();

            // Rows that share an external order ID are handled together as one shipping order.
            var groupedDataByExternalOrderId = data.GroupBy(n => n.EXTERNAL_ORDER_ID).ToDictionary(n => n.Key, n => n.ToArray());
            var externalOrderIds = groupedDataByExternalOrderId.Keys.ToArray();

            //相当于所有参与的出库单
            //outboundOrders 理论上不会出现集合中有相同外部订单号的订单(出库时会校验并阻止这样的行为)
            var outboundOrders = _repo.GetByQuery<shipping_order>(n => externalOrderIds.Contains(n.EXTERNAL_ORDER_ID));

            #region 检查外部订单号对应的外部订单号是否存在 & 检查包条码长度是否满足>=10

            foreach (var pair in groupedDataByExternalOrderId)
            {
                var matchedOrders = outboundOrders.Where(n => n.EXTERNAL_ORDER_ID == pair.Key).ToArray();

                try
                {
                    // Unless exactly one order matches, the matched orders are dropped from
                    // processing and every row in the group fails with the same message.
                    CheckExternalOrderIdMatch(matchedOrders, pair.Key);
                }
                catch (BusinessException e)
                {
                    outboundOrders.RemoveAll(matchedOrders);
                    foreach (var d in pair.Value)
                    {
                        AddFailedImportData(res, failedData, d, e);
                    }

                    continue;
                }


                //检查包条码长度是否满足>=10
                foreach (var d in pair.Value)
                {
                    try
                    {
                        // A short barcode fails only its own row here. The loop below still skips
                        // the whole order.
                        CheckPackBarcodeLength(d);
                    }
                    catch (BusinessException e)
                    {
                        AddFailedImportData(res, failedData, d, e);
                    }
                }
            }

            #endregion

            // Failed rows are skipped because a barcode shorter than 10 characters would make
            // Substring throw.
            SetLpnId(data,failedData);

            var outboundOrderIds = outboundOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();
            // LPN IDs come from the rows that have not failed, across all orders. They form one
            // inventory pool for the whole import.
            var lpnIds = data.Where(n => !failedData.ContainsKey(n.EXTERNAL_ORDER_ID) || !failedData[n.EXTERNAL_ORDER_ID].Contains(n)).Select(n => n.LPN_ID).ToArray();

            cacheOrder.InitData(outboundOrders);

            // All remaining orders are loaded at once. Register then picks the one that GetDetails
            // and GetDetailSkuIds read.
            cacheOrder.Fill(outboundOrderIds);

            UnitOfWorkWrap.SetDetachedCommitted(outboundOrders.Count> 50);


            // A single untracked list shared by every order. Quantities allocated to one order
            // lower what later orders can use.
            var inventories = _unitofWork.DataContext.vinventory.AsNoTracking().Where(w => lpnIds.Contains(w.LPN_ID)).ToList();


            foreach (var order in outboundOrders)
            {
                var externalOrderId = order.EXTERNAL_ORDER_ID;
                // Indexing cannot miss, because each remaining order was matched to one of these
                // keys above.
                var dataRows = groupedDataByExternalOrderId[externalOrderId];

                #region 注册需要缓存的出货单

                cacheOrder.Register(order.SHIPPING_ORDER_ID);

                #endregion

                // A per-index copy of the available quantities before this order. The catch block
                // uses it to undo this order's allocations.
                var invQtySnapshot = inventories.Select(n => n.AVAILABLE_QTY).ToList();
                try
                {
                    // Despite its name, this becomes true if any row of the order failed. The
                    // order is then skipped, and its other rows are reported as failed with no
                    // message.
                    var allSkuFailed = false;
                    var succeedRows = new List<OneClickShippingImportDTO>(dataRows.Length);
                    foreach (var d in dataRows)
                    {
                        if (failedData.ContainsKey(d.EXTERNAL_ORDER_ID) && failedData[d.EXTERNAL_ORDER_ID].Contains(d))
                        {
                            allSkuFailed = true;
                        }
                        else
                        {
                            succeedRows.Add(d);
                        }
                    }
                    if (allSkuFailed)
                    {
                        res.AddRange(succeedRows.Select(n => new SyncResult() { IS_OK = Common.DTFlag.N.ToString(), DATA = n }));
                        continue;
                    }

                    // Reads the details of the order registered just above.
                    var details = cacheOrder.GetDetails();
                
                    if (!details.Any())
                        throw new BusinessException($"外部订单号{order.EXTERNAL_ORDER_ID}对应的出库单【{order.SHIPPING_ORDER_ID}】未找到对应的明细信息");

                    UnitOfWorkWrap.Trackings(details);
                    UnitOfWorkWrap.TrackingOrder(cacheOrder);

                    //提前缓存SKU需要的数据以供后续使用
                    var ownerId = order.SKU_OWNER_ID ?? order.OWNER_ID;
                    // Owner SKU data is cached for the process that runs later, using SKU_OWNER_ID
                    // when it is set.
                    var skuIds = cacheOrder.GetDetailSkuIds();

                    cacheOwner.CacheOutboundSkuInfos(ownerId, skuIds);

                    //构造拣货DTO
                    var pickDetailQueryDtos = new List<ShippingPickDetailQueryDTO>();
                    foreach (var detail in details)
                    {
                        if (detail.ORDER_QTY <= 0)
                            continue;

                        // Inventory is matched only by owner and SKU. A detail line may therefore
                        // draw from an LPN imported under a different row.
                        var matchedInventories = inventories.Where(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID).ToList();
                        if (!matchedInventories.Any())
                        {
                            throw new BusinessException($"根据当前行的包条码以及外部订单号对应的订单的货主[{detail.OWNER_ID}]-货品[{detail.SKU_ID}]未查到库存信息");
                        }


                        //过滤出根据外部订单号查询到的库存并调整分配库存数量
                        var remainingQty = detail.ORDER_QTY;
                        // Allocation is greedy, in list order. For example, ORDER_QTY 8 against
                        // LPNs with 5 and 6 available takes all 5 (3 still needed), then 3 of the
                        // 6 (3 left on that LPN), then stops. If the inventory runs out first, the
                        // line is simply short and no error is raised.
                        foreach (var inv in matchedInventories)
                        {
                            // Skips empty inventory, including inventory drained by earlier lines
                            // or orders, so no zero-quantity pick lines are built.
                            if (inv.AVAILABLE_QTY == 0) continue;

                            var pickDetailDto = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(detail);
                            pickDetailDto.Extend(inv);
                            pickDetailDto.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            pickDetailDto.ALLOCATED_QTY = 0;//分配为0
                            pickDetailDto.PICKED_QTY = 0;//拣货为0
                            pickDetailDto.SHIPPED_QTY = 0;//出库为0
                            pickDetailDto.REVIEWED_QTY = 0;//复检为0
                            pickDetailDto.STOCKUP_QTY = 0;//装车为0

                            //计算分配数量：
                            //如果订单数大于等于库存数, 则分配全部库存
                            //否则分配订单数并减少库存
                            if (remainingQty >= inv.AVAILABLE_QTY)
                            {
                                // The whole remaining quantity of this inventory row goes to the
                                // line, and the row is emptied for every later line and order.
                                pickDetailDto.ALLOCATED_QTY += (inv.AVAILABLE_QTY!.Value);
                                remainingQty -= inv.AVAILABLE_QTY;
                                inv.AVAILABLE_QTY = 0;
                            }
                            else
                            {
                                // The order line is fully satisfied here, and the rest stays
                                // available.
                                pickDetailDto.ALLOCATED_QTY += (remainingQty!.Value);
                                inv.AVAILABLE_QTY -= (remainingQty);
                                remainingQty = 0;
                            }

                            pickDetailDto.EDI_SYNC_FLG = Common.DTFlag.N.ToString();
                            pickDetailDto.ORDER_LINE_ID = detail.LINE_ID;

                            pickDetailQueryDtos.Add(pickDetailDto);

                            // The loop stops once the line's order quantity is fully allocated.
                            // ORDER_QTY itself is never reduced.
                            if (remainingQty == 0) break;
                        }
                    }

                    // This happens when every detail has zero quantity or every matching inventory
                    // row is already used up.
                    if (!pickDetailQueryDtos.Any())
                    {
                        throw new BusinessException($"订单：{order.SHIPPING_ORDER_ID},没有可拣货信息");
                    }

                    oneClickShippingProcess.SetProcessData(pickDetailQueryDtos);
                    // Runs the shipment for this order with the pick lines just set.
                    oneClickShippingProcess.Exceute(order.SHIPPING_ORDER_ID);


                    // Each order is committed on its own. A later failure does not undo orders
                    // already saved.
                    this.Commit();
                }
                catch (Exception ex)
                {
                    // Puts back the quantities this order took, so the next order sees the figures
                    // from before it.
                    for (var i = 0; i < inventories.Count; i++)
                    {
                        inventories[i].AVAILABLE_QTY = invQtySnapshot[i];
                    }
                    foreach (var ordLine in dataRows)
                    {
                        // Every row of the failed order is reported with the exception's message,
                        // including rows not already in the result.
                        res.Add(new SyncResult() { IS_OK = Common.DTFlag.N.ToString(), DATA = ordLine, ERROR_MSG = ex.Message });
                    }
                }
            }
            // Only failures are returned. An order that ships adds nothing, so an empty list means
            // every row went through.
            return res;
        }

        /// <summary>
        /// Records the row under its external order ID so later steps skip it, and adds a failure
        /// result with the exception's message.
        /// </summary>
        private void AddFailedImportData(List<SyncResult> res, Dictionary<string, HashSet<OneClickShippingImportDTO>> failedData, OneClickShippingImportDTO d, BusinessException ex)
        {
            if (!failedData.ContainsKey(d.EXTERNAL_ORDER_ID))
            {
                failedData.Add(d.EXTERNAL_ORDER_ID, new HashSet<OneClickShippingImportDTO>());
            }
            failedData[d.EXTERNAL_ORDER_ID].Add(d);
            res.Add(new SyncResult() { IS_OK = Common.DTFlag.N.ToString(), DATA = d, ERROR_MSG = ex.Message });
        }

        /// <summary>
        /// 前10位是箱码,所以直接截取出来
        /// </summary>
        /// <param name="data"></param>
        /// <param name="failedData"></param>
        private static void SetLpnId(List<OneClickShippingImportDTO> data, Dictionary<string, HashSet<OneClickShippingImportDTO>> failedData)
        {
            foreach (var d in data)
            {
                if (!failedData.ContainsKey(d.EXTERNAL_ORDER_ID) || !failedData[d.EXTERNAL_ORDER_ID].Contains(d))
                {
                    // Runs only on rows that passed the length check, so at least 10 characters
                    // are present.
                    d.LPN_ID = d.PACK_BARCODE.Substring(0, 10);
                }
            }
        }

        /// <summary>
        /// Throws on zero or several orders for one external order ID. Exactly one match passes.
        /// </summary>
        private void CheckExternalOrderIdMatch(shipping_order[] orders, string externalOrderId)
        {
            if (orders.Length == 0)
            {
                throw new BusinessException($"{"EXTERNAL_ORDER_ID".R()}[{externalOrderId}]不存在");
            }

            if (orders.Length > 1)
            {
                throw new BusinessException($"{"EXTERNAL_ORDER_ID".R()}[{externalOrderId}]匹配到多条单据");
            }
        }

        /// <summary>
        /// Passes only a count of exactly one. Zero and several get separate messages.
        /// </summary>
        private void CheckLpnIdMatch(int detailLpnCount, string packBarcode)
        {
            if (detailLpnCount == 0)
            {
                throw new BusinessException($"包条码[{packBarcode}]不存在");
            }

            if (detailLpnCount > 1)
            {
                throw new BusinessException($"包条码[{packBarcode}]匹配到多条订单明细");
            }
        }

        private void CheckRequired(List<OneClickShippingImportDTO> data)
        {
            foreach (var d in data)
            {
                if (string.IsNullOrEmpty(d.EXTERNAL_ORDER_ID))
                {
                    throw new BusinessException($"{"EXTERNAL_ORDER_ID".R()}不能为空");
                }

                if (string.IsNullOrEmpty(d.PACK_BARCODE))
                {
                    throw new BusinessException($"包条码不能为空");
                }
            }
        }

        /// <summary>
        /// Requires at least 10 characters, the length that SetLpnId cuts from the barcode.
        /// </summary>
        private void CheckPackBarcodeLength(OneClickShippingImportDTO d)
        {
            if (string.IsNullOrEmpty(d.PACK_BARCODE)||d.PACK_BARCODE.Length <10)
            {
                throw new BusinessException($"包条码长度必须大于等于10");
            }
        }

        public void SavePackBarcode(PackBarcodeEditDTO editDto)
        {
            // BARCODE_ID is the key. A barcode already stored is rejected, not updated.
            var entity = _repo.GetByID<tt_dorletix_pack_barcode>(editDto.BARCODE_ID);
            if (entity != null)
            {
                throw new BusinessException("此条码已经采集".R());
            }

            entity = AutoMapperTool.Map<PackBarcodeEditDTO, tt_dorletix_pack_barcode>(editDto);
            // The new barcode record is stored with the not-yet-synced flag.
            entity.EDI_SYNC_FLG = "N";
            entity.AutoFillModelData(_unity, true);

            _repo.Insert(entity);
            _unitofWork.Commit();
        }

        public void DeletePackBarcode(string barcode)
        {
            // Deletes by key and commits at once.
            _repo.Delete<tt_dorletix_pack_barcode>(barcode);
            _unitofWork.Commit();
        }
    }
}
