using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System.Threading;
using Autofac.Features.AttributeFilters;
using Dapper;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nest;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extension;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Engine;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库.拣货服务 
    /// 原功能的Pick分支
    /// </summary>
    public partial class ShippingPickService : IShippingPickService, IHasRelatedData, SCM.WMS7.Service.Common.DataStroage.IHasOwnerData
    {
        /// <summary>
        /// 搜索包括40034、40035相关的拣货明德
        ///     //拣货结果数据
        ///     //默认已完成.已集货.已发货
        ///     40300: 出库管理-集货发货-包括40034(已完成、已集货后发货未发生发货),40035: 已发货，
        ///     40052_作业单履历：包括2个情况
        ///     40052_01：发货单列表的已完成，不等于发货单状态，理解为发货单状态是已发货，或者发货单里面的拣货数量=已完成数量
        ///     40052_02：已发货的，此处对于的状态线已发货-已发货与实务-已发货的拣货明细一致
        /// 这是原来的：OrderPickResult
        /// (此处原来是放到PDA_POCommon里面，但是根据拣货的功能分析，放到这个里面最合适)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingPickDetailWithLotQueryDTO> SearchPickDetailWithLotBasicQty(SearchParameters
            searchParameters)
        {
            #region 装入用户的组织条件

            // This appends the user's owner authority conditions to the caller's query model, so
            // only permitted owners are returned.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));

            #endregion


            var result = _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<v_shipping_pick_list_scd,
                ShippingPickDetailWithLotQueryDTO>(searchParameters, MercyType.ShippingPickDetail, null, "PC");

            // Only bound lines get container ids; the other lines are returned unchanged.
            var bindResult = (result.Where(n => ShippingContainerService.IsBind(n))).ToList();

            if (result.IsNotEmpty() && bindResult.IsNotEmpty())
            {
                // ToDictionary throws if two bound lines share a PICK_ID.
                var relatedPicks = bindResult.ToDictionary(t => t.PICK_ID, v => v);
                var pickIds = relatedPicks.Keys.ToList();
                // All container ids of a pick are joined with commas; a pick in containers C1 and
                // C2 gets "C1,C2".
                var containerDetails = _repo.GetQueryableByQuery<shipping_container_detail>(s => pickIds.Contains(s.PICK_ID), false)
                                    .Select(s => new {
                                        SHIPPING_CONTAINER_ID = s.SHIPPING_CONTAINER_ID,
                                        PICK_ID = s.PICK_ID
                                    }).ToList()
                                    .GroupBy(t => t.PICK_ID, v => v)
                                    .ToDictionary(t => t.Key, v => string.Join(",", v.Select(s=>s.SHIPPING_CONTAINER_ID).ToArray()));
                if (containerDetails.IsNotEmpty())
                {
                    foreach (var kvp in relatedPicks)
                    {
                        if (containerDetails.ContainsKey(kvp.Key))
                        {
                            // The dictionary holds the same objects as result, so this sets the
                            // field on the returned lines.
                            relatedPicks[kvp.Key].SHIPPING_CONTAINER_ID = containerDetails[kvp.Key];
                        }
                    }
                }
            }

            return result;
        }
        

        /// <summary>
        /// This returns the order's pick line chosen by the skip setting after sorting into
        /// location order. It returns null when no line passes the filter or the index falls
        /// outside the list.
        /// </summary>
        public ShippingPickDetailEditSkipDTO SearchOrderPickDetailByLoc(string shippingOrderId, QueryModel filter, GoSkipSetting skipSetting)
        {
            var result = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).Where(filter).ToList().Map<List<shipping_pick_detail>,List<ShippingPickDetailEditSkipDTO>>();
            if (result.IsEmpty())
            {
                return null;
            }
            result.FillCompletedItem((GoSkipSetting<string>)skipSetting, () => {
                // The fallback loads the line at the skip position, or gives null if there is
                // none.
                var firstResult = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).Where(((GoSkipSetting<string>)skipSetting).Position).FirstOrDefault();
                if (firstResult == null) return null;
                return firstResult.Map<shipping_pick_detail, ShippingPickDetailEditSkipDTO>();

            });
            var cacheLocationData = _unity.Resolve<CacheLocationData>();
            var locs = result.Select(x => x.LOC).Distinct().ToList();
            cacheLocationData.RegisterIds(locs);
            var locMaps = cacheLocationData.GetLocations(locs).ToDictionary(n => n.LOC, n => {
                int pk = 0;
                // A location without a numeric PK_LOGICAL_LOC ranks int.MaxValue and sorts after
                // numbered ones: "12" ranks 12, while an empty or non-numeric value ranks last.
                if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && int.TryParse(n.PK_LOGICAL_LOC, out pk))
                {
                    return pk;
                }
                else
                {
                    return int.MaxValue;
                }
            });
            

            // LOC and SKU_ID break ties so the order is the same on every call, which the skip
            // index depends on.
            result = result.Sort<ShippingPickDetailEditSkipDTO, string>("LOC", locMaps).ThenBy(n=>n.LOC).ThenBy(n=>n.SKU_ID).ToList();

            var ind = new GoSkipProcessor<ShippingPickDetailEditSkipDTO>().CalcSkipIndex(result, skipSetting);

            if (ind >= 0 && ind < result.Count)
            {
                return result[ind];
            }
            return null;
        }

#if CANNOT_COMPILE // nothing calls it (interface member wrapped too); it calls GetStockUpInfo(4 args), written nowhere
        /// <summary>
        /// 订单拣货完成.并占集货道区
        /// 拣货车维度的订单完成
        /// 
        /// </summary>
        public void OrderPickComplete(string waveId, string shipOrderId, InvMoveEditDTO invMove)
        {
            #region 选出需要拣货的订单
            Func<string> GetSqlPickOrder = () =>
            {
                var conn = _unity.Resolve<DbContext>().Database.GetDbConnection();
                {
                    // With neither wave nor order given, both filters would be off and every fully
                    // picked line would match, so the lookup returns null instead.
                    if (string.IsNullOrEmpty(waveId) && string.IsNullOrEmpty(shipOrderId))
                    {
                        return null;
                    }
                    var pameData = new
                    {
                        @SHIPPING_ORDER_ID = shipOrderId,
                        @WAVE_ID = waveId
                    };
                    // Returns one comma-joined string of order ids, newest edit first and then by
                    // id. There is one entry per matching pick line, so an order id can repeat.
                    // Only lines in status '30' that are fully picked (QTY = COMPLETED_QTY) count.
                    // A null parameter switches its filter off. Without an order id, only lines
                    // with ALLOCATED_QTY > 0 count.
                    var result = conn.QueryFirstOrDefault<string>("select group_concat(SHIPPING_ORDER_ID order by `EDIT_TIME` desc, `SHIPPING_ORDER_ID`) as `id`" +
                        " from shipping_pick_detail where (@SHIPPING_ORDER_ID is null or @SHIPPING_ORDER_ID = `SHIPPING_ORDER_ID` ) and (@WAVE_ID is null or @WAVE_ID = `WAVE_ID`)" +
                          " and `ORDER_STATUS_SC` = '30' and `QTY` = `COMPLETED_QTY` and (@SHIPPING_ORDER_ID is not null or `ALLOCATED_QTY` > 0)", pameData);
                    return result;

                }
            };
            #endregion

            #region 过滤需要拣货的订单
            Func<List<shipping_stockup_detail>> GetStockUpInfo = () =>
            {
                var conn = _unity.Resolve<DbContext>().Database.GetDbConnection();
                {
                    // Stockup rows are looked up only by wave; without a wave id the result is
                    // null.
                    if (string.IsNullOrEmpty(waveId))
                    {
                        return null;
                    }
                    var pameData = new
                    {
                        @SHIPPING_ORDER_ID = shipOrderId,
                        @WAVE_ID = waveId
                    };

                    // The inner query sums pick lines per wave and order. It then keeps only
                    // groups still short of picking (QTY != COMPLETED_QTY and ALLOCATED_QTY >
                    // COMPLETED_QTY) that have an open stockup row (status '00', type '11').
                    // LACK_QTY is allocated minus completed: for example, 10 allocated and 7
                    // completed gives 3.
                    var result = conn.Query("select `A`.`QTY` as`WAVE_QTY`, `A`.COMPLETED_QTY, `A`.ALLOCATED_QTY - `A`.COMPLETED_QTY as LACK_QTY, `C`.* from (select `WAVE_ID`, `SHIPPING_ORDER_ID`, group_concat(PICK_ID) `PICK_ID`, " +
                        " sum(QTY) `QTY`, sum(`COMPLETED_QTY`) `COMPLETED_QTY`, sum(`ALLOCATED_QTY`) as `ALLOCATED_QTY` from shipping_pick_detail where(@SHIPPING_ORDER_ID is null or @SHIPPING_ORDER_ID = `SHIPPING_ORDER_ID`) " +
                        " and(@WAVE_ID is null or @WAVE_ID = `WAVE_ID`) group by `WAVE_ID`, `SHIPPING_ORDER_ID`) `A` left join shipping_stockup_detail `C` on " +
                        " ((@SHIPPING_ORDER_ID is null or @SHIPPING_ORDER_ID = `C`.`SHIPPING_ORDER_ID`) and (@WAVE_ID is null or @WAVE_ID = `C`.`WAVE_ID`) and " +
                        " `C`.`STOCKUP_STOCK_STATUS` = '00' and `C`.STOCKUP_TYPE_SC = '11') where `C`.`id` is not null and `A`.`QTY` != `A`.`COMPLETED_QTY` and `A`.`ALLOCATED_QTY` > `A`.COMPLETED_QTY ", pameData);
                    return result.To<shipping_stockup_detail>();

                }
            };
            #endregion
            Func<shipping_stockup_detail, string, InvMoveDetailEditDTO> GenInvMoveDetail = (item, fromLoc) =>
            {
                var invMoveDetail = new InvMoveDetailEditDTO();
                invMoveDetail.INV_MOVE_DETAIL_ID = invMove.INV_MOVE_ID + "-" + 1;
                invMoveDetail.MOVE_TYPE = InvMoveMoveType.OutboundMove;
                invMoveDetail.SKU_ID = item.SKU_ID;
                invMoveDetail.FROM_LOC = fromLoc;
                invMoveDetail.TO_LOC = item.STOCKUP_LOC;
                invMoveDetail.TO_LPN = item.STOCKUP_LPN;
                invMoveDetail.REF_DETAIL_ID = item.SHIPPING_ORDER_ID;
                invMoveDetail.REF_ID = item.SHIPPING_ORDER_ID;
                invMoveDetail.QTY = item.STOCKUP_QTY;
                invMoveDetail.REASON_TYPE = "11";
                invMoveDetail.INV_PENDING = 0;
                invMoveDetail.DESCRIP = "Stockup Stock";
                invMoveDetail.PALLET_ID = invMove.PALLET_ID;
                return invMoveDetail;
            };
            Action<shipping_stockup_detail> CancelStock = (n) =>
            {
                // The status is set to '10' before the history copy is taken, so the copy carries
                // the cancelled status.
                n.STOCKUP_STOCK_STATUS = "10";
                _repo.SaveNew(n.Copy<shipping_stockup_detail, shipping_stockup_detail_his>());
            };
            var orders = this.GetStockUpInfo(GetSqlPickOrder(), GetStockUpInfo(), GenInvMoveDetail, CancelStock);

            if (orders.Any())
            {
                var outSer = _unity.Resolve<OutboundFunction>();
                foreach (var orderId in orders)
                {
                    // Each order returned is moved to the Stockup step with a successful sync
                    // result.
                    outSer.UpdateOrderStatus(orderId, OrderOptionStep.Stockup, true, new List<SyncResult>()
                        { new SyncResult(){DATA_ID = orderId,IS_OK="Y"}}, _unity.Resolve<WHConfigQueryDTO>());
                }
            }
        }
#endif


        public void BatchPickedPickIds(List<string> pickIds)
        {
            //检索所有的拣货明细.及订单
            var orderIds = _repo.GetQueryableByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.ALLOCATED_QTY > 0, false).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            //订单锁定
            var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick",null,null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                lockManager.SetWhId(_whModel.WH_GID);
                foreach (var orderId in orderIds)
                {
                    //this line can directly throw exception 
                    lockManager.Init(orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    lockManager.Lock();
                }

                //一次获取所有的主从表
                _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds, false);
                CacheShippingOrderRelatedData cache = _unity.Resolve<CacheShippingOrderRelatedData>();
                var orderDetails = new List<shipping_order_detail>();
                var transportData = new List<shipping_transport>();
                var partnerData = new List<shipping_trade_partner>();
                var udfData = new List<shipping_udf>();
                // Orders that are cancelled or closed, or rows with no allocation, are left out of
                // the preload.
                var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                //预先条件查询
                cache.IsNoTracking = false;
                cache.Fill(orderIds, new List<SCM.WMS7.Model.Models.shipping_order>(), 
                    new List<shipping_process>(), new List<shipping_process_list>(), 
                orderDetails, partnerData, transportData, udfData, 
                null, 
                null, null, null, n => n.ALLOCATED_QTY>0 && !invalidStatus.Contains(n.ORDER_STATUS_SC),
                null, null, null, null, null, null);

                _unity.Resolve<ShippingPickService>().SetRelatedData(cache);
                PickByPickIds(pickIds);

                //当作业状态完成后，订单的状态也会修改成完成

                string waveId = string.Empty;
                if (string.IsNullOrEmpty(waveId))
                {
                    // The wave is taken from the cached order.
                    waveId = cache.GetOrder().WAVE_ID;
                }
                if (!string.IsNullOrEmpty(waveId))
                {
                    // The wave status update runs under its own no-wait lock keyed by wave id,
                    // released when the block ends.
                    using (var waveLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WaveOperationDesc>("UpdateWave", waveId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        waveLock.SetWhId(_whModel.WH_GID);
                        waveLock.Lock();
                        _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, _whModel, _unity, true);
                    }
                }
            }
            finally
            {
                if (lockManager != null)
                {
                    lockManager.Dispose();
                }
            }
        }

        /// <summary>
        /// All orders are written in one commit. ProhibitCommit keeps the processor's own commits
        /// from writing, and ResetCommit followed by Commit writes everything at the end.
        /// </summary>
        private void PickByPickIds(List<string> pickIds)
        {
            var _details = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, false);
            var unitofWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            //事务处理
            unitofWork.ProhibitCommit();
            //按订单循环 
            //遍历完成拣货
            _processor.DisabledAutoCommit();
            // Lines are not reloaded and cancellation is not checked again; the processor works on
            // the lines passed in and on the related data loaded by the caller.
            _processor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsNotCheckOrderCancel = true });
            _processor.IsUsedNewUpdateOrder = true;
            foreach (var items in _details.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                // The order must be registered before the related data is handed to the processor
                // for that order.
                _relatedData.Register(items.Key);

                _processor.SetRelatedData(_relatedData);
                _processor.SetProcessData(items.ToList());

                _processor.Exceute(items.Key);
            }
            unitofWork.ResetCommit();
            unitofWork.Commit();
        }

    }
}
