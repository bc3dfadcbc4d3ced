/*
 * Estimates, per customer of a wave, how many pallets its outbound goods will fill and their total
 * weight and volume, then stores one estimation row per customer. GeneratePalletEstimation
 * validates the wave and picks one of two sources: stock-up details when the wave has any,
 * otherwise order details. Either path builds source lines grouped by customer and location group,
 * and CalculatePalletEstimation packs each group onto pallets whose limits come from GetNewPallet,
 * with SplitSkuToPallet filling a pallet when a line does not fit whole. SummaryCalculateResult
 * then merges the groups per customer before the rows are inserted and committed together.
 * CancelPalletEstimation removes rows not yet marked as synced.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class WavePalletEstimationService : BaseService, IWavePalletEstimationService
    {
        /// <summary>
        /// Work context passed to the constructor; services, settings and the repository are all
        /// resolved from it.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Set in InitUnity; GeneratePalletEstimation and CancelPalletEstimation both need it to be
        /// set.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        /// <summary>
        /// Inserts made through _repo are committed through this once per generation run, after all
        /// customers of the wave are processed.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// 获取动态列表数据: the pallet estimations matching the search.
        /// </summary>
        public List<WavePalletEstimationQueryDTO> GetPalletEstimationList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // Delegates to BaseDataServiceEx, which applies the dynamic search to
            // wave_pallet_estimation rows and maps them to the query DTO.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<wave_pallet_estimation, WavePalletEstimationQueryDTO>(searchParameters);
        }

        public WavePalletEstimationService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Must run here so that _repo and _unitofWork exist before any public method is
            // called.
            InitUnity();
        }

        public SimpleJsonData GeneratePalletEstimation(string waveId)
        {
            try
            {
                var waveModel = _repo.GetByID<SCM.WMS7.Model.Models.wave>(waveId);
                this.CheckWave(waveModel);

                // A wave with at least one stock-up detail is estimated from what was stocked up
                // per location; otherwise it is estimated from the ordered quantities.
                if (_repo.GetByQuery<SCM.WMS7.Model.Models.shipping_stockup_detail>(x => x.WAVE_ID == waveId).Any())
                {
                    this.GenerateStockupPalletEstimation(waveModel);
                }
                else
                {
                    this.GenerateOrderPalletEstimation(waveModel);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the BusinessException from the checks, becomes a
                // failed result carrying its message. Commit is the last step of both generators,
                // so an exception returns before it runs.
                return new SimpleJsonData() { Flag = false, Msg = ex.Message };
            }

            return new SimpleJsonData() { Flag = true, Msg = "托盘预估完成".R() };
        }

        private void CheckWave(Model.Models.wave waveModel)
        {
            if (waveModel == null)
            {
                throw new BusinessException("波次单不存在".R());
            }

            // Closed and cancelled waves are rejected; every other status may be estimated.
            if (waveModel.WAVE_STATUS_SC == CommonStatus.Closed.ToString() || waveModel.WAVE_STATUS_SC == CommonStatus.Cancelled.ToString())
            {
                throw new BusinessException("已关闭或已取消的波次单不能托盘预估".R());
            }
        }

        private void GenerateStockupPalletEstimation(Model.Models.wave waveModel)
        {
            var calculateResultList = new List<WavePalletEstimationCalculateResult>();
            // Customers that already have an estimation row for this wave are left out, so a
            // second run only adds customers that are still missing.
            var estimationedCustomerIds = _repo.GetByQuery<wave_pallet_estimation>(x => x.WAVE_ID == waveModel.WAVE_ID).Select(p => p.CUSTOMER_ID).ToList();
            var shippingOrderList = _repo.GetByQuery<v_shipping_list>(x => x.WAVE_ID == waveModel.WAVE_ID && !estimationedCustomerIds.Contains(x.CUSTOMER_ID));
            if (!shippingOrderList.Any())
            {
                // With nothing left to estimate, the method returns without a commit.
                return;
            }

            var shippingOrderIds = shippingOrderList.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var stockupDetailList = _repo.GetByQuery<shipping_stockup_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));
            var locationIds = stockupDetailList.Select(x => x.LOC).ToList();
            var locationList = _repo.GetByQuery<location>(x => locationIds.Contains(x.LOC));
            var packIds = stockupDetailList.Select(x => x.PACK_ID).ToList();
            var packList = _repo.GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID));

            // The LINQ joins are inner joins, so a stock-up line without a matching location, or
            // without a pack detail with the same PACK_ID and UOM_ID, is dropped from the
            // estimate. The rows are materialized before grouping by customer and location group.
            var shippingOrderLocationGroup = shippingOrderList.Join(stockupDetailList, shippingOrder => shippingOrder.SHIPPING_ORDER_ID, stockupDetail => stockupDetail.SHIPPING_ORDER_ID, (shippingOrder, stockupDetail) => new { shippingOrder, stockupDetail })
                .Join(locationList, a => a.stockupDetail.LOC, location => location.LOC, (a, location) => new { a.shippingOrder, a.stockupDetail, location })
                .Join(packList, a => new { PACK_ID = a.stockupDetail.PACK_ID, UOM_ID = a.stockupDetail.UOM_ID }, packDetail => new { PACK_ID = packDetail.PACK_ID, UOM_ID = packDetail.UOM_ID }, (a, packDetail) => new WavePalletEstimationSourceData()
                {
                    CUSTOMER_ID = a.shippingOrder.CUSTOMER_ID,
                    CUSTOMER_NAME = a.shippingOrder.CUSTOMER_NAME,
                    LOC_GROUP = a.location.LOC_GROUP,
                    PK_LOGICAL_LOC = a.location.PK_LOGICAL_LOC,
                    ORDER_QTY = a.stockupDetail.STOCKUP_QTY,
                    PACK_ID = a.stockupDetail.PACK_ID,
                    PACK_LEVEL = packDetail.PACK_LEVEL,
                    PACK_QTY = a.stockupDetail.PACK_QTY
                }).ToList().GroupBy(x => new { x.CUSTOMER_ID, x.LOC_GROUP });

            foreach (var group in shippingOrderLocationGroup)
            {
                // Sorting by PK_LOGICAL_LOC sets the order in which lines are placed on pallets,
                // and so which lines share a pallet.
                var sourceData = group.OrderBy(x => x.PK_LOGICAL_LOC).ToList();
                calculateResultList.Add(this.CalculatePalletEstimation(sourceData));
            }

            var entityList = this.SummaryCalculateResult(calculateResultList, waveModel);
            foreach (var model in entityList)
            {
                this.InsertPalletEstimation(model);
            }

            _unitofWork.Commit();
        }

        private void GenerateOrderPalletEstimation(Model.Models.wave waveModel)
        {
            var calculateResultList = new List<WavePalletEstimationCalculateResult>();
            var estimationedCustomerIds = _repo.GetByQuery<wave_pallet_estimation>(x => x.WAVE_ID == waveModel.WAVE_ID).Select(p => p.CUSTOMER_ID).ToList();
            var orderDetailList = _repo.GetByQuery<v_shipping_detail_list>(x => x.WAVE_ID == waveModel.WAVE_ID && !estimationedCustomerIds.Contains(x.CUSTOMER_ID));
            if (!orderDetailList.Any())
            {
                return;
            }

            var skuIds = orderDetailList.Select(x => x.SKU_ID).ToList();
            var skuList = _repo.GetByQuery<v_sku_list>(x => skuIds.Contains(x.SKU_ID));
            var packIds = orderDetailList.Select(x => x.PACK_ID).ToList();
            var packList = _repo.GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID));

            // Here the location group comes from the SKU and not from a stock location; lines
            // without a pack detail for their PACK_ID and UOM_ID, or without a SKU for their
            // SKU_ID and owner, are dropped.
            var orderGroupByLocGroup = orderDetailList.Join(packList, orderDetail => new { PACK_ID = orderDetail.PACK_ID, UOM_ID = orderDetail.UOM_ID }, packDetail => new { PACK_ID = packDetail.PACK_ID, UOM_ID = packDetail.UOM_ID }, (orderDetail, packDetail) => new { orderDetail, packDetail })
                .Join(skuList, a => new { SKU_ID = a.orderDetail.SKU_ID, OWNER_ID = a.orderDetail.SKU_OWNER_ID }, sku => new { SKU_ID = sku.SKU_ID, OWNER_ID = sku.OWNER_ID }, (a, sku) => new WavePalletEstimationSourceData()
                {
                    CUSTOMER_ID = a.orderDetail.CUSTOMER_ID,
                    CUSTOMER_NAME = a.orderDetail.CUSTOMER_NAME,
                    LOC_GROUP = sku.LOC_GROUP,
                    SKU_ID = sku.SKU_ID,
                    ORDER_QTY = a.orderDetail.ORDER_QTY,
                    PACK_ID = a.orderDetail.PACK_ID,
                    PACK_LEVEL = a.packDetail.PACK_LEVEL,
                    PACK_QTY = a.orderDetail.PACK_QTY
                }).ToList().GroupBy(x => new { x.CUSTOMER_ID, x.LOC_GROUP });

            foreach (var group in orderGroupByLocGroup)
            {
                var sourceData = group.OrderBy(x => x.SKU_ID).ToList();
                calculateResultList.Add(this.CalculatePalletEstimation(sourceData.ToList()));
            }

            var entityList = this.SummaryCalculateResult(calculateResultList, waveModel);
            // The total pallet count of each customer is multiplied by this system setting. When
            // the setting is missing, does not parse, or is zero or negative, the factor is 1 and
            // counts are unchanged.
            var skuDailyCapacity = new CacheSysSetting(_unity).GetSetting("SYS-Tbrarito-10001")?.VALUE;
            decimal.TryParse(skuDailyCapacity, out decimal temp);
            temp = temp > 0 ? temp : 1;
            foreach (var entity in entityList)
            {
                entity.ESTIMATION_PALLET_TOTAL_COUNT *= temp;
                this.InsertPalletEstimation(entity);
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// Builds one edit DTO per customer by summing that customer's group results, e.g. groups
        /// of 2 and 3 pallets give a total count of 5.
        /// </summary>
        private List<WavePalletEstimationEditDTO> SummaryCalculateResult(List<WavePalletEstimationCalculateResult> calculateResultList, Model.Models.wave waveModel)
        {
            var entityList = new List<WavePalletEstimationEditDTO>();
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var shippingOrderList = _repo.GetByQuery<SCM.WMS7.Model.Models.v_shipping_list>(x => x.WAVE_ID == waveModel.WAVE_ID);
            var calculateResultGroup = calculateResultList.GroupBy(x => x.CUSTOMER_ID);
            foreach (var item in calculateResultGroup)
            {
                var calculateResultGroupList = item.ToList();
                var customerShippingOrderList = shippingOrderList.Where(x => x.CUSTOMER_ID == item.Key).ToList();
                var entity = new WavePalletEstimationEditDTO();
                entity.WH_ID = waveModel.WH_ID;
                entity.WAVE_ID = waveModel.WAVE_ID;
                entity.CUSTOMER_ID = item.Key;
                entity.CUSTOMER_NAME = calculateResultGroupList.First().CUSTOMER_NAME;
                entity.ESTIMATION_PALLET_TOTAL_COUNT = calculateResultGroupList.Sum(x => x.PALLET_COUNT);
                entity.ESTIMATION_PALLET_TOTAL_WEIGHT = calculateResultGroupList.Sum(x => x.PALLET_WEIGHT);
                entity.ESTIMATION_PALLET_TOTAL_VOLUME = calculateResultGroupList.Sum(x => x.PALLET_VOLUME);
                entity.LOC_CONVERGE = this.GetLocConverge(item.Key, Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>(customerShippingOrderList, new List<ShippingOrderEditDTO>()));
                // New rows start as not synced, which is the only state CancelPalletEstimation
                // deletes.
                entity.IS_EDI_SYNC = "N";
                entity.CREATED_BY = entity.UPDATED_BY = loginUser.UserID;
                entity.CREATED_DATE = entity.UPDATED_DATE = DateTime.Now;
                entityList.Add(entity);
            }

            return entityList;
        }

        /// <summary>
        /// Expects a non-empty group with one customer and one location group; First() throws on an
        /// empty list. ORDER_QTY of the passed lines is reduced as they are split across pallets.
        /// </summary>
        private WavePalletEstimationCalculateResult CalculatePalletEstimation(List<WavePalletEstimationSourceData> sourceData)
        {
            var customerId = sourceData.First().CUSTOMER_ID;
            var locGroup = sourceData.First().LOC_GROUP;
            var customer = _repo.GetByID<SCM.WMS7.Model.Models.customer>(customerId);
            // The location group value is used as a pick-route id; when no route matches, the
            // model is null and GetNewPallet keeps the customer limits.
            var locationPickRouteModel = _repo.GetByQuery<location_pick_route>(x => x.PICK_ROUTE_ID == locGroup).FirstOrDefault();
            if (customer == null)
            {
                throw new BusinessException("门店数据不存在".R());
            }

            var estimationResult = new WavePalletEstimationCalculateResult()
            {
                CUSTOMER_ID = customer.CUSTOMER_ID,
                CUSTOMER_NAME = customer.CUSTOMER_NAME
            };
            var palletArrangeList = new List<WavePalletEstimationPalletArrange>();
            // The open pallet receives lines until one does not fit; it is then closed and a fresh
            // one opened.
            var palletArrange = this.GetNewPallet(customer, locationPickRouteModel);
            foreach (var item in sourceData)
            {
                // PACK_LEVEL is a string converted to a number; lines outside levels 1 to 4 are
                // not estimated, and a non-numeric value makes Convert.ToDecimal throw.
                if (Convert.ToDecimal(item.PACK_LEVEL) < 1 || Convert.ToDecimal(item.PACK_LEVEL) > 4)
                {
                    continue;
                }

                var packDetail = CacheMethod.GetPackDetail(item.PACK_ID, "3", _unity);
                // Repeats until the line's remaining ORDER_QTY is used up, opening a new pallet
                // each time the current one is filled.
                do
                {
                    // Weight and volume are recomputed from the remaining ORDER_QTY on every pass,
                    // so after a split only the leftover quantity is considered.
                    var quantity = item.ORDER_QTY / packDetail.PACK_QTY;
                    var weight = quantity * packDetail.TARE;
                    var volume = quantity * packDetail.VOLUME;
                    // Level 4 lines are counted as whole pallets of their own: ORDER_QTY /
                    // PACK_QTY is added as a possibly fractional count and rounded up once at the
                    // end, e.g. 1.5 and 0.7 add up to 2.2, counted as 3.
                    if (item.PACK_LEVEL == "4")
                    {
                        estimationResult.PALLET_COUNT += Convert.ToDecimal(item.ORDER_QTY / item.PACK_QTY);
                        estimationResult.PALLET_WEIGHT += Convert.ToDecimal(weight);
                        estimationResult.PALLET_VOLUME += Convert.ToDecimal(volume);
                        break;
                    }

                    // If the whole remaining quantity fits within both surpluses of the open
                    // pallet, it is added there and the line is done.
                    if (weight <= palletArrange.PALLET_SURPLUS_WEIGHT
                        && volume <= palletArrange.PALLET_SURPLUS_VOLUME)
                    {
                        palletArrange.PALLET_WEIGHT += Convert.ToDecimal(weight);
                        palletArrange.PALLET_VOLUME += Convert.ToDecimal(volume);
                        break;
                    }

                    // Weight and volume per ordered unit; for levels 2 and 3 these are scaled to
                    // one pack of PACK_QTY units, so that SplitSkuToPallet places whole packs.
                    var unitWeight = weight / item.ORDER_QTY;
                    var unitVolume = volume / item.ORDER_QTY;
                    if (item.PACK_LEVEL == "2" || item.PACK_LEVEL == "3")
                    {
                        unitWeight = item.PACK_QTY * unitWeight;
                        unitVolume = item.PACK_QTY * unitVolume;
                    }

                    SplitSkuToPallet(palletArrange, item, Convert.ToDecimal(unitWeight), Convert.ToDecimal(unitVolume));
                    // Nothing is on the pallet even after the split, which means not even one unit
                    // fits an empty pallet; without this check the loop would keep opening pallets
                    // without ever reducing ORDER_QTY.
                    if (palletArrange.PALLET_WEIGHT <= 0 && palletArrange.PALLET_VOLUME <= 0)
                    {
                        throw new BusinessException(("门店" + customer.CUSTOMER_ID + "设定的重量限制或者体积限制太小").R());
                    }

                    // The pallet is closed as full even if part of the line was placed on it; the
                    // rest goes to the next pallet.
                    palletArrangeList.Add(palletArrange);
                    palletArrange = this.GetNewPallet(customer, locationPickRouteModel);
                }
                while (item.ORDER_QTY > 0);
            }

            // The last open pallet is counted only if its weight is above zero.
            if (palletArrange.PALLET_WEIGHT > 0)
            {
                palletArrangeList.Add(palletArrange);
            }

            // Result count = rounded-up level-4 pallets plus the pallets that were filled, e.g.
            // 2.2 and 4 filled pallets give 3 + 4 = 7.
            estimationResult.PALLET_COUNT = Math.Ceiling(estimationResult.PALLET_COUNT) + palletArrangeList.Count();
            estimationResult.PALLET_WEIGHT += palletArrangeList.Sum(x => x.PALLET_WEIGHT);
            estimationResult.PALLET_VOLUME += palletArrangeList.Sum(x => x.PALLET_VOLUME);
            return estimationResult;
        }

        private void SplitSkuToPallet(WavePalletEstimationPalletArrange pallet, WavePalletEstimationSourceData sourceData, decimal unitWeight, decimal unitVolume)
        {
            // Number of whole units that fit by weight and by volume; a zero unit size gives
            // decimal.MaxValue so that dimension places no limit. E.g. surplus weight 100 with
            // unit weight 30 gives 3, surplus volume 2 with unit volume 0.5 gives 4.
            var unitWeightVol = unitWeight == 0 ? decimal.MaxValue : Math.Truncate(Convert.ToDecimal(pallet.PALLET_SURPLUS_WEIGHT / unitWeight));
            var unitVolumeVol = unitVolume == 0 ? decimal.MaxValue : Math.Truncate(Convert.ToDecimal(pallet.PALLET_SURPLUS_VOLUME / unitVolume));
            // The smaller count wins, 3 in the example above, adding 90 weight and 1.5 volume to
            // the pallet.
            var unit = unitWeightVol > unitVolumeVol ? unitVolumeVol : unitWeightVol;
            if (unit > 0)
            {
                decimal weightVol = unit * unitWeight;
                decimal volumeVol = unit * unitVolume;
                pallet.PALLET_WEIGHT += Convert.ToDecimal(weightVol);
                pallet.PALLET_VOLUME += Convert.ToDecimal(volumeVol);
                // Each placed unit removes PACK_QTY from the line's remaining quantity; when no
                // unit fits, nothing changes and the caller detects it through the pallet totals.
                sourceData.ORDER_QTY = sourceData.ORDER_QTY - (unit * sourceData.PACK_QTY);
            }
        }

        private WavePalletEstimationPalletArrange GetNewPallet(SCM.WMS7.Model.Models.customer customerModel, location_pick_route pickModel)
        {
            var result = new WavePalletEstimationPalletArrange()
            {
                PALLET_WEIGHT_LIMIT = Convert.ToDecimal(customerModel.PALLET_WEIGHT_LIMIT),
                PALLET_VOLUME_LIMIT = Convert.ToDecimal(customerModel.PALLET_VOLUME_LIMIT),
                PALLET_WEIGHT = 0,
                PALLET_VOLUME = 0
            };

            // UDF1 of the pick route, when it parses to a positive number, scales both limits,
            // e.g. a weight limit of 500 with UDF1 "1.5" becomes 750. A null route or an
            // unparseable value leaves the multiplier at 0, and the limits stay as set on the
            // customer.
            decimal.TryParse(pickModel?.UDF1, out decimal multiplier);
            if (multiplier > 0)
            {
                result.PALLET_WEIGHT_LIMIT *= multiplier;
                result.PALLET_VOLUME_LIMIT *= multiplier;
            }

            return result;
        }

        private void InsertPalletEstimation(WavePalletEstimationEditDTO editDTO)
        {
            // A null DTO is ignored; the insert is committed later by the calling generator.
            if (editDTO == null)
            {
                return;
            }

            var model = WmsAutoMapper.Mapper.Map<WavePalletEstimationEditDTO, wave_pallet_estimation>(editDTO);
            this.AutoFillModelData(model);
            _repo.Insert(model);
        }

        public SimpleJsonData CancelPalletEstimation(string waveId)
        {
            try
            {
                // Only rows with IS_EDI_SYNC "N" are deleted, so synced estimations of the wave
                // remain and those customers are skipped on the next generation.
                _repo.BatchDelete<wave_pallet_estimation>(x => x.WAVE_ID == waveId && x.IS_EDI_SYNC == "N");
                _unitofWork.Commit();
            }
            catch (Exception ex)
            {
                return new SimpleJsonData() { Flag = false, Msg = ex.Message };
            }

            return new SimpleJsonData() { Flag = true, Msg = "取消托盘预估成功".R() };
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
        }

        /// <summary>
        /// The convergence area of a customer's orders: the first free one whose order filters the orders meet, as
        /// ShippingWaveService.GetLocConverge picks it for a wave.
        /// </summary>
        private string GetLocConverge(string customerId, List<ShippingOrderEditDTO> orders)
        {
            // Called once per customer from SummaryCalculateResult, so the free convergence areas
            // are queried again for each customer.
            var freeLocConverges = _repo.GetByQuery<location_converge>(n => n.LOC_CONVERGE_STATUS == LocConvergeStatus.Free, true);
            return _unity.Resolve<ShippingWaveService>().GetLocConverge(freeLocConverges, orders);
        }
    }
}
