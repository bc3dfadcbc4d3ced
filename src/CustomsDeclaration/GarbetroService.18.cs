using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.CustomsModel;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Data.Internal;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 获取建议库位
        /// </summary>
        /// <param name="OWNER_ID"></param>
        /// <param name="SKU_ID"></param>
        /// <returns></returns>
        public List<SkuReplenishmentQueryDTO> GetSuggestedLocation(string OWNER_ID, string SKU_ID)
        {
            var locs = _repo.GetByQuery<sku_replenishment>(s => s.TO_LOC_USAGE == "PieceLoc"
                                                                && s.SKU_ID == SKU_ID
                                                                && OWNER_ID == s.OWNER_ID
                                                                && s.IS_ACTIVE == "Y");
            if (!locs.Any())
            {
                locs = _repo.GetByQuery<sku_replenishment>(s => s.TO_LOC_USAGE == "CasePieceLoc"
                                                                && s.SKU_ID == SKU_ID
                                                                && OWNER_ID == s.OWNER_ID
                                                                && s.IS_ACTIVE == "Y");
                if (!locs.Any())
                    locs = _repo.GetByQuery<sku_replenishment>(s => s.TO_LOC_USAGE == "CaseLoc"
                                                                    && s.SKU_ID == SKU_ID
                                                                    && OWNER_ID == s.OWNER_ID
                                                                    && s.IS_ACTIVE == "Y");
            }

            var modles = WmsAutoMapper.Mapper.Map<List<sku_replenishment>, List<SkuReplenishmentQueryDTO>>(locs);
            if (modles != null && modles.Any())
            {
                var locNames = locs.Select(l => l.LOC).ToList();
                var loc = _repo.GetByQuery<location>(l => locNames.Contains(l.LOC));
                var zoneIds = loc.Select(l => l.ZONE_ID).Distinct().ToList();
                var zone = _repo.GetByQuery<zone>(l => zoneIds.Contains(l.ZONE_ID));
                var area = _repo.GetByQuery<area_detail>(l => zoneIds.Contains(l.ZONE_ID));
                foreach (var item in modles)
                {
                    var location = loc.FirstOrDefault(l => l.LOC == item.LOC);
                    var dl = zone.FirstOrDefault(l => l.ZONE_ID == location?.ZONE_ID);
                    var m = area.FirstOrDefault(l => l.ZONE_ID == location?.ZONE_ID);
                    item.LOC = m?.AREA_ID + "-" + dl?.ZONE_ID + "-" + location?.LOC;
                }
            }

            return modles;
        }


        /// <summary>
        /// pda 查询分配数据 按拣货量查询
        /// </summary>
        /// <param name="lpnIds"></param>
        /// <returns></returns>
        public List<ShippingDistributeDTO> SearchShippingDistributeDatas(List<string> lpnIds)
        {
            return ShippingDistributeDatas(lpnIds, string.Empty);
        }

        private List<ShippingDistributeDTO> ShippingDistributeDatas(List<string> lpnIds, string sqlWhere)
        {
            if (lpnIds == null || !lpnIds.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000076"));
            }

            var safeIds = lpnIds.Select(id => id?.Replace("\\", "\\\\").Replace("'", "''")).ToArray();
            var sql = string.Format(GarbetroSql.shippingDistributeByLpn, string.Join("','", safeIds), sqlWhere);
            var datas = _repo.SqlQuery<ShippingDistributeDTO>(sql);
            decimal Idx = 1;
            datas.ForEach(f =>
            {
                f.SEQ_NO = Idx++;
            });

            return datas;
        }

#if CANNOT_COMPILE // never called; DistributeService.Init(List<receipt_detail_history>, bool, bool, skuId, lpnId) is written nowhere in the tree
        /// <summary>
        /// 按lpn分配
        /// </summary>
        /// <param name="lpnIds"></param>
        public void DistributeByLpn(List<string> lpnIds)
        {
            if (lpnIds == null || !lpnIds.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000076"));
            }

            //获取分配数据
            var datas = _repo.GetByQuery<receipt_detail_history>(q => lpnIds.Contains(q.LPN_ID));
            if (!datas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000078"));
            }

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //按入库单+行分配
                    _pickDetails = new List<shipping_pick_detail>();
                    var orderIds = new List<string>();
                    foreach (var l in datas.GroupBy(g => g.RECEIPT_ID))
                    {
                        foreach (var s in l.GroupBy(g => g.RECEIPT_LINE_ID))
                        {
                            _distributeService.Init(s.ToList(), false, false, s.First().SKU_ID, s.First().LPN_ID);
                            _distributeService.SetCacheData(_cacheOwnerInfo, null, null);
                            _distributeService.SetShippingStep(OrderStatus.Allocated);
                            try
                            {
                                _distributeService.ConfirmOnlyToFCL(null, null, null);
                            }
                            catch (BusinessException bus)
                            {
                                if (bus.MesssageCode == "NOT_DISTRIBUTE_QTY")
                                {
                                    var lpnid = s.First().LPN_ID;
                                    _pickDetails.AddRange(_repo.GetByQuery<shipping_pick_detail>(
                                        q => q.LPN_ID == lpnid && q.ALLOCATED_QTY > 0));
                                    continue;
                                }
                                else
                                {
                                    throw bus;
                                }
                            }
                           
                            //记录需要更新摄像头配置关系的订单id
                            _pickDetails.AddRange(_distributeService.PickDetails);
                            orderIds.AddRange(_distributeService.PickDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct()
                                .ToList());
                        }
                    }

                    if (orderIds.Any())
                    {
                        orderIds = orderIds.Distinct().ToList();
                        var customerIds = _repo.GetQueryableByQuery<shipping_trade_partner>(q =>
                            orderIds.Contains(q.SHIPPING_ORDER_ID)).Select(s => s.CUSTOMER_ID).Distinct().ToList();
                        var ports = _repo.GetQueryableByQuery<grid_port>(q => q.GRID_PORT_TYPE == "70")
                            .OrderBy(o => o.GRID_PORT_ID).ToList();
                        foreach (var customerId in customerIds)
                        {
                            var port = ports.FirstOrDefault(f => f.CUSTOMER_ID == customerId);
                            if (port == null) //如果不存在已分配未使用的摄像头则需要分配
                            {
                                port = ports.FirstOrDefault(f => f.STATUS == 10 && string.IsNullOrEmpty(f.CUSTOMER_ID));
                                if (port != null)
                                {
                                    port.CUSTOMER_ID = customerId;
                                    port.STATUS = 20;
                                    _repo.Update(port);
                                    _unitofWork.Commit();
                                }
                                else
                                {
                                    throw new BusinessException(C.R("CustomsDeclaration_000079"));
                                }
                            }
                            else
                            {
                                //更新被释放的
                                if (port.STATUS == 10)
                                {
                                    port.STATUS = 20;
                                    _repo.Update(port);
                                    _unitofWork.Commit();
                                }
                            }
                        }
                    }

                    tran.Commit();
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    throw e;
                }
            }
        }
#endif

        public List<shipping_pick_detail> GetPickDetails()
        {
            return _pickDetails;
        }


        public List<ShippingDistributeDTO> SearchFCLDistributeDatas(List<string> lpnIds)
        {
            var model = ShippingDistributeDatas(lpnIds, " AND SPD.ALLOCATED_QTY > 0 AND SPD.PACK_QTY > 1 ");
            var modles = model.GroupBy(a => new {a.OWNER_ID, a.LPN_ID, a.SKU_ID})
                .Select(g => new
                {
                    OWNER_ID = g.Key.OWNER_ID,
                    SKU_ID = g.Key.SKU_ID,
                    SKU_NAME = g.First().SKU_NAME,
                    PACK_ID = g.First().PACK_ID,
                    UOM_ID = g.First().UOM_ID,
                    PACK_QTY = g.First().PACK_QTY,
                    LPN_ID = g.First().LPN_ID,
                    SEQ_NO = g.First().SEQ_NO,
                    ORDER_QTY = g.Sum(s => s.ORDER_QTY),
                    CUSTOMER_COUNT = g.Select(s => s.CUSTOMER_ID).Distinct().Count(),
                    CASE_COUNT = g.Sum(s => Math.Floor((s.DISTRIBUTE_QTY + s.DISTRIBUTED_QTY) / s.PACK_QTY)),
                    DISTRIBUTE_QTY = g.Sum(s => s.DISTRIBUTE_QTY),
                    DISTRIBUTED_QTY = g.Sum(s => s.DISTRIBUTED_QTY)
                }).ToList().Select(s => new ShippingDistributeDTO
                {
                    OWNER_ID = s.OWNER_ID,
                    SKU_ID = s.SKU_ID,
                    SKU_NAME = s.SKU_NAME,
                    PACK_ID = s.PACK_ID,
                    UOM_ID = s.UOM_ID,
                    PACK_QTY = s.PACK_QTY,
                    LPN_ID = s.LPN_ID,
                    SEQ_NO = s.SEQ_NO,
                    ORDER_QTY = s.ORDER_QTY,
                    CUSTOMER_COUNT = s.CUSTOMER_COUNT,
                    CASE_COUNT = s.CASE_COUNT,
                    DISTRIBUTE_QTY = s.DISTRIBUTE_QTY,
                    DISTRIBUTED_QTY = s.DISTRIBUTED_QTY
                }).ToList().OrderBy(o => o.SEQ_NO).ToList();
            decimal Idx = 1;
            modles.ForEach(f =>
            {
                f.SEQ_NO = Idx++;
            });
            return modles;
        }
    }
}
