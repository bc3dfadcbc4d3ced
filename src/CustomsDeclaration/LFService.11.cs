using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Dapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.InventoryChanageService;
using SCM.WMS7.Service.Common.InventoryChangeService;
using SCM.WMS7.Service.Common.InventoryHoldingService;
using SCM.WMS7.Service.Common.InventorySearch;
using SCM.WMS7.Service.Common.Locking;
using SCM.WMS7.Service.Common.WeightCalculate.WeightCalculateService;
using FunctionStatusProxyService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        private decimal GetDetailOverQty()
        {
            // Total quantity across all staged-stock records, or null when there are none.
            decimal? stockupRecordSumQty = _stockupSumdata?.SelectMany(n => n.Value)?.Select(n => n.Value)?.Sum()!;
            // What each line still needs after allocation, picking and shipping, summed over the
            // lines.
            decimal? detailSumQty = _details.Sum(n => n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY);  // 创建出库单后订单的总量
            return CommonMethod.GetDecReduce(stockupRecordSumQty, detailSumQty);
        }

        /// <summary>
        /// 处理超发量，按顺序超发
        /// </summary>
        private void ProcessOverQty()
        {
            // Over-issue is spread only when it is enabled for this run.
            if (!_isOverQty) return;

            decimal overQty = GetOverQty();
            // Nothing to spread when the stock does not exceed the demand.
            if (overQty <= 0) return;

            GeneralOverQty(overQty);

            AppServiceCommon.Commit(this);
        }

        private void GeneralOverQty(decimal overQty)
        {
            shipping_order releaseOrder = _releaseData.GetOrder();
            decimal addQty = 0,addOrderQty = 0;

            foreach (shipping_stockup_detail stockup in _stockupDetails)
            {
                shipping_order_detail detail = _releaseData.GetDetail(stockup.ORDER_LINE_ID.GetValueOrDefault());
                string key = CommonMethod.GenerateUniqueKey(stockup, trackingFields);

                foreach (var stockupSum in _stockupSumdata!)
                {
                    // A line is matched to a staged-stock group by its tracking-field key being
                    // contained in the group key, so one line can draw from several groups.
                    if (stockupSum.Key.Contains(key))
                    {
                        //取最大超发量， min(超发量，备货记录库存量-(该明细行备货量-已拣货量))
                        addQty = Math.Min(CommonMethod.GetDecReduce(_stockupSumdata[stockupSum.Key].Sum(n => n.Value), CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY)), overQty);

                        if (addQty > 0)
                        {
                            // The old staged quantity must be saved before the increment below, or
                            // the original value is lost.
                            stockup.SSD_UDF1 = stockup.STOCKUP_QTY.ToString();  // 用来存储旧备货量
                            stockup.STOCKUP_QTY += addQty;
                            overQty -= addQty;
                            detail.STOCKUP_QTY += addQty;
                            releaseOrder.TOTAL_STOCKUP_QTY += addQty;
                        }
                    }
                    // Stop scanning groups once the over-issue is used up, so no zero-quantity
                    // updates follow.
                    if (overQty == 0) break;
                }

                //【 STOCKUP_QTY:14; ORDER_QTY:12 ==> STOCKUP_QTY:14; ORDER_QTY:14】备货数量大于订货数量，同明细释放时一致，将订货数量也修改为备货数量。
                if (detail.ORDER_QTY < detail.STOCKUP_QTY)
                {
                    // Order growth is gathered here and added to the order total once after the
                    // loop, since ORDER_QTY is overwritten on the next line.
                    addOrderQty += CommonMethod.GetDecReduce(detail.STOCKUP_QTY, detail.ORDER_QTY);
                    detail.ORDER_QTY = detail.STOCKUP_QTY;
                }

                // Once nothing is left to spread, later lines keep their staged and order
                // quantities unchanged.
                if (overQty == 0) break;
            }

            releaseOrder.TOTAL_ORDER_QTY += addOrderQty;
        }

        /// <summary>
        /// 处理超发的出库单明细信息
        /// </summary>
        private void OrderDetailProcessOverQty()
        {
            if (!_isOverQty) return;

            decimal overQty = GetDetailOverQty();
            // No surplus means the stock cannot cover tail-pallet shipping, so the operation is
            // rejected.
            if (overQty <= 0) throw new BusinessException("库存不满足尾盘发货");
            shipping_order releaseOrder = _releaseData.GetOrder();
            releaseOrder.TOTAL_ORDER_QTY += overQty;
            // 只处理第一个
            var detail = _details.First();
            detail.ORDER_QTY += overQty;
            shipping_order_detail orderDetail = _releaseData.GetDetail(detail.LINE_ID);
            // The order row in the release data is raised too, so it stays in step with the line
            // and with the order total.
            orderDetail.ORDER_QTY += overQty;

            AppServiceCommon.Commit(this);
        }

        #region 是否存在指定的sku
        /// <summary>
        /// 检验是否存在该sku 
        /// </summary>
        private void CheckInvSku()
        {
            IEnumerable<string?> detailSkuIds = _stockupDetails.Select(n => n.SKU_ID).Distinct();
            // SKUs held in the staged-stock records that no staged line carries are rejected
            // rather than picked silently.
            IEnumerable<string?> newSkuIds = _stockupSumdata!.SelectMany(n => n.Value).Select(n => n.Key.SKU_ID).Distinct().Where(n => !detailSkuIds.Contains(n));

            if (newSkuIds.Any())
                throw new BusinessException(C.R("SKU_ID") + "," + string.Join(",", newSkuIds) + "不在明细中");
        }
        #endregion

#if CANNOT_COMPILE // public, never called; SetStockupDetail/CheckStockupDetail/SetReleaseData/SetInventory/CheckDetailInv/FilterStockupDetail/Tracking/ProcessPickByLpn/UpdateOrderUdf are written nowhere in the tree
        public void PickByLpnFromStockup()
        {
            _orderId = _allocatedApiDto.SHIPPING_ORDER_ID;
            // Commits are blocked for the whole operation. Changes are saved only through the
            // Commit calls inside the locked section.
            UnitOfWorkWrap.ProhibitCommit();

            // The lock is per order, so two picks on the same order cannot run at once.
            QuantumLockManagerProxy currentLockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", _orderId);
            try
            {
                currentLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                currentLockManager.Lock();

                SetStockupDetail();
                CheckStockupDetail();
                // Line IDs come from the staged lines that passed the first check, and they are
                // read before the release data is loaded.
                _lineIds = _stockupDetails.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToList();
                SetReleaseData();
                SetInventory();
                CheckDetailInv();
                FilterStockupDetail();
                // Filtering can remove staged lines, so the check runs again on what is left.
                CheckStockupDetail();
                CheckInvSku();

                try
                {
                    Tracking();
                    // Order and staged lines are tracked before the over-issue step, so its
                    // changes to quantities and totals are saved with the picks.
                    UnitOfWorkWrap.Trackings(_releaseData.GetDetails());
                    UnitOfWorkWrap.Trackings(_releaseData.GetStockupDetails());
                    ProcessOverQty();
                    GeneratePickInfo();
                    ProcessPickByLpn();
                    UpdateOrderUdf();
                    AppServiceCommon.Commit(this);
                }
                catch (Exception)
                {
                    // Pending tracked changes are dropped before the error is rethrown, so a
                    // failed pick saves nothing.
                    UnitOfWorkWrap.Reset();
                    throw;
                }
            }
            finally
            {
                // Dispose releases the lock even when locking or any later step throws.
                currentLockManager?.Dispose();
            }
        }
#endif

        /// <summary>
        /// 统一处理查询参数
        /// </summary>
        private void ProcessSearch(SearchParameters search)
        {
            search ??= new SearchParameters();
        }

        public List<object> SearchShippingOrderDetail(SearchParameters search, List<string> groupFields)
        {
            ProcessSearch(search ??= new SearchParameters());
            List<ShippingOrderDetailQueryDTO> dataset = new List<ShippingOrderDetailQueryDTO>();
            List<v_shipping_detail_list> tmp = _repo.GetByPage<v_shipping_detail_list>(search).ToList();
            // An empty page returns early, so no vendor lookup runs with an empty ID list.
            if (!tmp.Any()) return new List<object>();
            List<string> vendorIds = tmp.Select(n => n.VENDOR_ID).Distinct().ToList();
            List<Model.Models.vendor> vendors = _repo.GetByIDs<Model.Models.vendor>(n => n.VENDOR_ID, vendorIds);
            // With group fields, rows are merged and the listed quantity columns are summed.
            // Without them, each row is copied one to one.
            if (groupFields != null && groupFields.Any())
            {
                // 下列字段中未参与分组的，给默认值
                var extFields = new List<string>() { "OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "UOM_NAME", "PACK_ID",
                    "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "VENDOR_ID", "VENDOR_NAME" }.Except(groupFields).ToList();
                // Only these quantity columns are added up across each group.
                DynamicMultiGroup<v_shipping_detail_list, ShippingOrderDetailQueryDTO> iObj = new(groupFields, extFields,
                    new List<string>() { "ORDER_QTY", "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY"
                     , "REVIEWED_QTY"});
                dataset = iObj.GroupTo(tmp);
            }
            else
            {
                ShippingOrderDetailQueryDTO model = null;
                foreach (v_shipping_detail_list item in tmp)
                {
                    model = new ShippingOrderDetailQueryDTO();
                    //Copy对象
                    model.Extend(item);
                    dataset.Add(model);
                }
            }
            //关联数据
            return dataset.Select(n => new
            {
                info = n,
                VENDOR_DESCRIPTION = vendors.FirstOrDefault(v => v.VENDOR_ID == n.VENDOR_ID)?.VENDOR_DESCRIPTION
            }).ToList<object>();

        }
        #region 现场备货

        public void SetIsCheckArea(bool isCheckArea) => _isCheckArea = isCheckArea;

        #endregion

        public List<object> SearchShippingStockupDetail(SearchParameters search, List<string> groupFields)
        {
            ProcessSearch(search ??= new SearchParameters());
            // Area and licence filters are added to the search only when area checking has been
            // turned on.
            if (_isCheckArea)
            {
                CommonMethod.SearchAddAuthAreaOrLoc<shipping_stockup_detail>(search, _wh);
                UserLisenceMethod.UserLisenceSearch<shipping_stockup_detail>("PK", search, _wh);
            }

            List<ShippingStockupDetailQueryDTO> dataset = new List<ShippingStockupDetailQueryDTO>();
            List<shipping_stockup_detail> tmp = _repo.GetByPage<shipping_stockup_detail>(search).ToList();
            if (!tmp.Any()) return new List<object>();
            List<string> vendorIds = tmp.Select(n => n.VENDOR_ID).Distinct().ToList();
            List<Model.Models.vendor> vendors = _repo.GetByIDs<Model.Models.vendor>(n => n.VENDOR_ID, vendorIds);
            if (groupFields != null && groupFields.Any())
            {
                // 下列字段中未参与分组的，给默认值
                var extFields = new List<string>() { "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "UOM_NAME", "PACK_ID"
                    , "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "VENDOR_ID", "SSD_UDF10", "VENDOR_NAME" }.Except(groupFields).ToList();
                // Staged and picked quantities are summed for each group.
                DynamicMultiGroup<shipping_stockup_detail, ShippingStockupDetailQueryDTO> iObj = new(groupFields, extFields,
                    new List<string>() { "STOCKUP_QTY", "PICKED_QTY" });
                dataset = iObj.GroupTo(tmp);
            }
            else
            {
                ShippingStockupDetailQueryDTO model = null;
                foreach (shipping_stockup_detail item in tmp)
                {
                    model = new ShippingStockupDetailQueryDTO();
                    //Copy对象
                    model.Extend(item);
                    dataset.Add(model);
                }
            }
            //关联数据
            return dataset.Select(n => new
            {
                info = n,
                VENDOR_DESCRIPTION = vendors.FirstOrDefault(v => v.VENDOR_ID == n.VENDOR_ID)?.VENDOR_DESCRIPTION
            }).ToList<object>();
        }

#if CANNOT_COMPILE // public, never called; SetStockupDetail/CheckStockupDetail/SetReleaseData/SetInventory/CheckInv/Tracking/ProcessPickByLpn/UpdateOrderUdf are written nowhere in the tree
        /// <summary>
        /// 拣货方式 ZoneLPN
        /// 按lpn上架，拣货阶段，拣lpn并组盘发货
        /// </summary>
        public void PickByZoneLpn()
        {
            _orderId = _allocatedApiDto.SHIPPING_ORDER_ID;
            UnitOfWorkWrap.ProhibitCommit();
            // The lock is keyed by order and SKU and does not wait. The using declaration holds it
            // until the method returns or throws.
            using var @lock = FunctionStatusProxyService.QuantumLockManagerProxy
                .GetQuantumLockManager("Pick", _orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, _allocatedApiDto.SKU_ID);
            @lock.SetWhId(_unity.GetWhGid());
            @lock.Lock();
            // Loading and checks run outside the try, so a failure here skips Reset.
            SetStockupDetail();
            CheckStockupDetail();
            _lineIds = _stockupDetails.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToList();
            SetReleaseData();
            SetInventory();
            CheckInv();
            try
            {
                //订单和详情乐观锁
                Tracking();
                UnitOfWorkWrap.Trackings(_releaseData.GetDetails());
                UnitOfWorkWrap.Trackings(_releaseData.GetStockupDetails());

                // This must run before GeneratePickInfo, which reads STOCKUP_QTY from the same
                // stockup details that ProcessOverQty raises. In the other order, the extra
                // quantity would never be allocated.
                ProcessOverQty();
                //生成拣货数据
                GeneratePickInfo();
                ProcessPickByLpn();
                //修改预配批次状态
                UpdateOrderUdf();
                this.Commit();
            }
            catch (System.Exception)
            {
                // Any failure after tracking starts discards tracked changes before rethrowing.
                UnitOfWorkWrap.Reset();
                throw;
            }
        }
#endif

        /// <summary>
        /// 根据出库单明细生成拣货数据
        /// </summary>
        private void GeneratePickInfoByDetail()
        {
            _processStockups = new List<ShippingWaveStockupDTO>();
            _processPicks = new List<ShippingPickDetailQueryDTO>();

            // Inner groups are flattened into one dictionary, so the same key in two groups makes
            // ToDictionary throw. The dictionary is shared by all details, so earlier lines take
            // stock first.
            var stockupSumdata = _stockupSumdata?.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value);
            _details.ForEach(d =>
            {
                var orderQty = CommonMethod.GetDecReduce(d.ORDER_QTY, d.ALLOCATED_QTY, d.SHIPPED_QTY, d.PICKED_QTY);

                // Keys are copied because the loop writes remaining quantities back into the
                // dictionary while walking it.
                foreach (var item in stockupSumdata.Keys.ToList())
                {
                    var qty = stockupSumdata[item];
                    if (qty == 0) continue;
                    if (orderQty <= 0)
                    {
                        break;
                    }

                    var pick = new ShippingPickDetailQueryDTO();
                    pick.Extend(d, null);
                    pick.Extend(item);
                    // Values copied from the detail are cleared, so the new pick starts as New
                    // with only ALLOCATED_QTY set.
                    pick.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New.ToString();
                    pick.ALLOCATED_QTY = 0;
                    pick.PICKED_QTY = 0;
                    pick.SHIPPED_QTY = 0;
                    pick.REVIEWED_QTY = 0;
                    pick.STOCKUP_QTY = 0;

                    // Either the whole stock entry is taken or just what the line still needs. For
                    // example, need 10 against entries of 4 and 8 gives picks of 4 and 6, leaving
                    // 2 on the second entry.
                    if (orderQty >= qty)
                    {
                        pick.ALLOCATED_QTY = qty;
                        orderQty = CommonMethod.GetDecReduce(orderQty, qty);
                        stockupSumdata[item] = 0;
                    }
                    else
                    {
                        pick.ALLOCATED_QTY = orderQty;
                        stockupSumdata[item] = CommonMethod.GetDecReduce(qty, pick.ALLOCATED_QTY);
                        orderQty = 0;
                    }

                    pick.EDI_SYNC_FLG = "N";
                    pick.ORDER_LINE_ID = d.LINE_ID;
                    pick.TO_CASE_ID = item.CASE_ID;
                    pick.TO_LPN_ID = item.LPN_ID;
                    pick.LOC = item.LOC;
                    _processPicks.Add(pick);
                }
            });
        }

        /// <summary>
        /// 根据出库单明细清单生成拣货数据
        /// </summary>
        private void GeneratePickInfo()
        {
            _processStockups = new List<ShippingWaveStockupDTO>();
            _processPicks = new List<ShippingPickDetailQueryDTO>();
            var details = _releaseData.GetDetails();

            var stockupSumdata = _stockupSumdata.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value);
            foreach (var stockup in _stockupDetails)
            {
                var releaseOrderDetail = details.FirstOrDefault(d => d.LINE_ID == stockup.ORDER_LINE_ID);
                var detailAllocatedQty = 0m;

                var stockupQty = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);
                foreach (var item in stockupSumdata.Keys.Where(n => n.SKU_ID == stockup.SKU_ID).ToList())
                {
                    var qty = stockupSumdata[item];
                    if (qty == 0) continue;
                    if (stockupQty <= 0)
                    {
                        break;
                    }

                    var pick = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(releaseOrderDetail);
                    pick.Extend(item);
                    pick.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New.ToString();
                    pick.ALLOCATED_QTY = 0;
                    pick.PICKED_QTY = 0;
                    pick.SHIPPED_QTY = 0;
                    pick.REVIEWED_QTY = 0;
                    pick.STOCKUP_QTY = 0;

                    if (stockupQty >= qty)
                    {
                        pick.ALLOCATED_QTY = qty;
                        stockupQty = CommonMethod.GetDecReduce(stockupQty, qty);
                        stockupSumdata[item] = 0;
                    }
                    else
                    {
                        pick.ALLOCATED_QTY = stockupQty;
                        stockupSumdata[item] = CommonMethod.GetDecReduce(qty, pick.ALLOCATED_QTY);
                        stockupQty = 0;
                    }
                    detailAllocatedQty += pick.ALLOCATED_QTY ?? 0;

                    pick.EDI_SYNC_FLG = "N";
                    pick.ORDER_LINE_ID = stockup.ORDER_LINE_ID.Value;
                    pick.TO_CASE_ID = item.CASE_ID;
                    pick.TO_LPN_ID = item.LPN_ID;
                    pick.LOC = item.LOC;
                    _processPicks.Add(pick);
                }

                var stockupModel = AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(stockup);
                // The mapped PICKED_QTY is replaced by what this pass allocated for the stockup,
                // not added to it.
                stockupModel.PICKED_QTY = detailAllocatedQty;
                _processStockups.Add(stockupModel);
            }

        }

        private decimal GetOverQty()
        {
            decimal?[] qtys = new decimal?[]
            {
                _stockupSumdata?.SelectMany(n => n.Value).Select(n => n.Value).Sum(),
                _stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)
            };
            return CommonMethod.GetDecReduce(qtys);
        }
    }
}
