/*
 * Looks up a pallet's destination virtual location by following pallet, then pallet location, then
 * zone. Marks pick details whose allocated quantity equals the pallet's whole positive stock,
 * writing the flag into PICK_UDF2. Pushes waves to AMS as appointment orders. All methods read
 * through _repo. The write paths stage changes on loaded entities, then call
 * _unitOfWork.Commit(true). A failed lookup or push ends that call or that wave early, without a
 * commit for it.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataAccess.Context;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SYS_Models.Models;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.CMC;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.DTO.Shipping.ShippingPack;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ParamModel.Shipping;
using SCM.WMS7.ParamModel.Shipping.ShippingPack;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, SCM.WMS7.Service.IService.IMitanoService
    {
        /// <summary>
        ///  通过lpn获取目的地虚拟货位
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public string GetTargetLocation(string lpn)
        {
            try
            {
                // Each link of the chain is checked in turn, and a BusinessException names the
                // pallet and the link that failed. For example, pallet P1 at location L1, in zone
                // Z1 with VIRTUAL_LOC V1, returns V1.
                var model = _repo.GetByID<lpn>(lpn);
                if (model == null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "不存在");
                }

                if (string.IsNullOrEmpty(model.PALLET_POSITION))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "没有托盘货位，请前往维护");
                }

                // The location is fetched by the pallet's PALLET_POSITION, which the check above
                // guarantees is not empty.
                var palletModel = _repo.GetByID<location>(model.PALLET_POSITION);
                if (palletModel == null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "对应的托盘货位" + model.PALLET_POSITION + "不存在");
                }

                if (string.IsNullOrEmpty(palletModel.ZONE_ID))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "对应的托盘货位" + model.PALLET_POSITION + "中没有维护储区");
                }

                var zoneModel = _repo.GetByID<zone>(palletModel.ZONE_ID);

                if (zoneModel == null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "对应的托盘货位" + model.PALLET_POSITION + "维护的储区" + palletModel.ZONE_ID + "不存在");
                }

                // An empty VIRTUAL_LOC counts as missing, so the method returns only a non-empty
                // string or throws.
                if (string.IsNullOrEmpty(zoneModel.VIRTUAL_LOC))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("来源托盘" + lpn + "对应的托盘货位" + model.PALLET_POSITION + "维护的储区" + palletModel.ZONE_ID + "未维护虚拟货位");
                }
                return zoneModel.VIRTUAL_LOC;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 自动成整箱，已领用的整箱订单，回写整箱领用人
        /// </summary>
        /// <param name="shippingOrderId"></param>
        private void UpdateLpnWholeAllocatePickDetail(string shippingOrderId)
        {
            // An unknown order id is ignored silently, with no exception and no commit.
            var so = _repo.GetByID<shipping_order>(shippingOrderId);
            if (so == null)
            {
                return;
            }

            // Orders outside a wave compare their own pick details per LPN. Orders in a wave
            // compare the whole wave's pick list, grouped by customer and LPN.
            if (string.IsNullOrWhiteSpace(so.WAVE_ID))
            {
                var spds = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId, true, false);
                // Blank LPN ids are dropped and duplicates removed, because they only feed the
                // stock query below.
                var lpnIds = spds.Select(x => x.LPN_ID).Where(x => !string.IsNullOrWhiteSpace(x.GetRealString())).Distinct().ToList();
                if (!lpnIds.Any())
                {
                    return;
                }

                //找出托盘数
                var lpnInvQtys = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => lpnIds.Contains(x.LPN_ID) && x.INV_QTY > 0, false).Select(x => new
                {
                    x.LPN_ID,
                    x.INV_QTY
                }).ToList();
                // Only inventory rows with INV_QTY above zero are counted, so pallets with no
                // stock can never be flagged.
                if (!lpnInvQtys.Any())
                {
                    return;
                }

                //已分配整托的托盘数量对应的出库明细回写整托标识
                var lpnInvQtyDic = lpnInvQtys.GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, x => x.Sum(n => n.INV_QTY));
                // Allocations are summed per LPN only for rows whose LPN has stock and whose
                // ALLOCATED_QTY has a value. A null total falls back to 0.
                var lpnAllocedQtyDic = spds.Where(x => x.LPN_ID != null && lpnInvQtyDic.ContainsKey(x.LPN_ID) && x.ALLOCATED_QTY.HasValue)
                    .GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, x => x.Sum(m => m.ALLOCATED_QTY) ?? 0);
                if (!lpnAllocedQtyDic.Any())
                {
                    return;
                }

                // A pallet qualifies when its total allocation equals its total stock. For
                // example, stock rows of 30 and 20 give 50, and allocations of 40 and 10 give 50,
                // so the pallet is flagged. An allocation of 40 alone would not be.
                var okLpnIds = lpnInvQtyDic.Where(x => lpnAllocedQtyDic.ContainsKey(x.Key) && lpnAllocedQtyDic[x.Key] == x.Value).Select(x => x.Key).ToList();
                if (okLpnIds.Any())
                {
                    // Every pick detail of this order on a qualifying pallet is flagged. Rows that
                    // already carry the flag are skipped, so repeated calls issue no redundant
                    // updates.
                    spds.Where(x => okLpnIds.Contains(x.LPN_ID) && x.PICK_UDF2 != SCMConstants.YBigC)
                        .ToList().ForEach(x =>
                        {
                            x.PICK_UDF2 = SCMConstants.YBigC;
                            _repo.Update(x);
                        });
                }
            }
            else
            {
                // The view query excludes empty LPNs and the literal "N/A", so only real pallets
                // reach the stock lookup.
                var spls = _repo.GetQueryableByQuery<v_shipping_pick_list>(x => x.WAVE_ID == so.WAVE_ID && !string.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A"
                , false).Select(x => new
                {
                    x.CUSTOMER_ID,
                    x.LPN_ID,
                    x.ALLOCATED_QTY,
                    x.PICK_ID,
                    x.PICK_UDF2
                }).ToList();
                if (!spls.Any())
                {
                    return;
                }
                var lpnIds = spls.Select(x => x.LPN_ID).Distinct().ToList();

                //找出托盘数
                var lpnInvQtys = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => lpnIds.Contains(x.LPN_ID) && x.INV_QTY > 0, false).Select(x => new
                {
                    x.LPN_ID,
                    x.INV_QTY
                }).ToList();
                if (!lpnInvQtys.Any())
                {
                    return;
                }

                //已分配整托的托盘数量对应的出库明细回写整托标识
                var lpnInvQtyDic = lpnInvQtys.GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, x => x.Sum(n => n.INV_QTY));
                var pickListIds = new List<string>();
                // Grouping by customer means one customer's allocation must cover the full pallet.
                // For example, with stock of 50, customer C1 allocating 50 qualifies. If C1
                // allocates 30 and C2 allocates 20, neither group matches and nothing is flagged.
                foreach (var item in spls.Where(x => lpnInvQtyDic.ContainsKey(x.LPN_ID)).GroupBy(x => new { x.CUSTOMER_ID, x.LPN_ID }))
                {
                    if (item.Sum(x => x.ALLOCATED_QTY) == lpnInvQtyDic[item.Key.LPN_ID])
                    {
                        pickListIds.AddRange(item.Where(x => x.PICK_UDF2 != SCMConstants.YBigC).Select(x => x.PICK_ID));
                    }
                }

                if (pickListIds.Any())
                {
                    // The view rows are projections, so the real pick detail entities are loaded
                    // by PICK_ID before they are updated.
                    _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickListIds, false).ForEach(x =>
                    {
                        x.PICK_UDF2 = SCMConstants.YBigC;
                        _repo.Update(x);
                    });
                }
            }

            // Every early return above comes before any update, so reaching this point is the only
            // path that persists flags.
            _unitOfWork.Commit(true);
        }

        /// <summary>
        /// 推送波次给AMS
        /// </summary>
        public List<SyncResult> PushAppointmentToAMS(List<string> waveIds)
        {
            // Holds one entry per wave processed, or a single failure entry when none of the ids
            // match. Success entries carry no wave id, so callers can only match them to waves by
            // order.
            var result = new List<SyncResult>();
            //查询波次单
            var waveList = _repo.GetByQuery<wave>(c => waveIds.Contains(c.WAVE_ID), true, false);

            if (waveList.Count <= 0)
            {
                result.Add(new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = "未找到波次单信息"
                });
                return result;
            }

            //循环波次单表

            foreach (var wave in waveList)
            {
                // WAVE_UDF2 set to the Y flag marks a wave as already pushed. Such waves are
                // reported as duplicates and not sent again.
                if (wave.WAVE_UDF2 == SCMConstants.YBigC)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format("波次单{0}重复推送", wave.WAVE_ID)
                    });
                    continue;
                }

                //查询波次明细
                var waveItemList = _repo.GetByQuery<wave_detail>(c => c.WAVE_ID == wave.WAVE_ID, true, false);
                if (waveItemList.Count <= 0)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format("推送失败,波次单{0}没有波次明细", wave.WAVE_ID)
                    });
                    continue;
                }

                //出货单id列表
                var shippingOrderIds = waveItemList.Select(c => c.SHIPPING_ORDER_ID).ToList();

                //出货单列表
                var shippingOrderList = _repo.GetByQuery<shipping_order>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID), true, false);

                //出货单明细列表
                var shippingOrderItemList = _repo.GetByQuery<shipping_order_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID), true, false);

                //仓库信息
                var whInfo = CommonMethod.GetWhInfo(_unity);

                //组成预约单，明细信息

                var apiDataDTO = new AppointmetOrderWithDetailDto
                {
                    WhId = whInfo.WH_ID,
                    WhName = whInfo.WH_NAME,
                    ExtOrderId = wave.WAVE_ID,
                    OrderType = "CK",
                    AppointmentType = "20",
                    PackageCount = shippingOrderList.Sum(c => c.TOTAL_ORDER_QTY).Value,
                    GrossWeight = shippingOrderList.Sum(c => c.TOTAL_GROSS_WGT).Value,
                    GrossWeightUom = "1",
                    VolumeUom = "CBM",
                    Items = shippingOrderItemList.Select(item => new AppointmetOrderDetail
                    {
                        SkuId = item.SKU_ID,
                        SkuName = item.SKU_NAME,
                        OrderQty = item.ORDER_QTY.Value,
                        PackId = item.PACK_ID,
                        EaUomId = item.UOM_ID,
                        GrossWgt = item.GROSS_WGT.Value,
                        ASDUdf10 = item.SHIPPING_ORDER_ID
                    }).ToList()


                };

                //调用AMS接口推送预约单

                var returnAPDto = SCMAMSClinet.GetInstance().SaveAppointmentOrderWithDetail(apiDataDTO);

                // Only a response carrying a non-empty AppointmentOrderId counts as success.
                // Otherwise the wave stays unflagged, so a later call can retry it.
                if (returnAPDto == null || string.IsNullOrEmpty(returnAPDto.AppointmentOrderId))
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format("波次单{0}推送失败,WMS预约推送调用AMS接口，AMS返回对象为空", wave.WAVE_ID)
                    });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("WMS预约推送调用AMS接口，AMS返回对象为空");
                    continue;
                }

                // The pushed flag and the returned appointment id are stamped on the wave and on
                // every shipping order in it.
                wave.WAVE_UDF2 = SCMConstants.YBigC;
                foreach (var soItem in shippingOrderList)
                {
                    soItem.APPOINTMENT_ORDER_ID = returnAPDto.AppointmentOrderId;
                }
                // Changes are committed once per wave, so waves pushed earlier stay saved even if
                // a later wave fails.
                _unitOfWork.Commit(true);
                result.Add(new SyncResult
                {
                    IS_OK = "Y",
                    ERROR_MSG = string.Empty
                });
            }
            // The result list is never empty, because every path through the loop adds exactly one
            // entry per wave.
            return result;
        }
    }
}
