using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.EnterpriseLib.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DataBase_Extend;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 周转箱
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region 周转箱按订单备货
#if CANNOT_COMPILE // nothing calls it; it calls StockupExecGrpSku and BuildContainer, written nowhere
        private List<SyncResult> ContainerListStockupExec(List<shipping_container> containerList)
        {
            #region 数据校验 
            // An empty container list returns a single failure result and nothing is queried.
            if (!containerList.Any())
                return new List<SyncResult> { new SyncResult { IS_OK = "N", ERROR_MSG = C.R("Outbound_000366") } };
            var customers = containerList.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            var containerids = containerList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            //取得需要备货的订单

            var orderidlist = _repo.SqlQuery<ContainerStockupExecQuery>(string.Format(BraritoSql.CONTAINER_STOCKUP_EXEC_REN_ORDER_ID,
                string.Join("','", customers.Select(s => s?.Replace("\\", "\\\\").Replace("'", "''"))),
                string.Join("','", containerids.Select(s => s?.Replace("\\", "\\\\").Replace("'", "''")))));
            // No order to stock up for these containers, or no stock-up line that matches both an
            // order and a container, gives a failure result.
            if (!orderidlist.Any())
                return new List<SyncResult> { new SyncResult { IS_OK = "N", ERROR_MSG = C.R("Outbound_000364") } };
            var orderids = orderidlist.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && containerids.Contains(q.TO_LPN_ID));
            if (stockups.Count == 0)
                return new List<SyncResult> { new SyncResult { IS_OK = "N", ERROR_MSG = C.R("Outbound_000364") } };
            var result = new List<SyncResult>();
            // When a line has no SKU owner, the line's owner is used to look up the SKU master.
            var owneridList = stockups.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
            var skuidList = stockups.Select(s => s.SKU_ID).Distinct();
            var skulist = _repo.GetByQuery<sku>(q => owneridList.Contains(q.OWNER_ID) && skuidList.Contains(q.SKU_ID));
            var packids = skulist.Select(s => s.PACK_ID).Distinct().ToList();
            var packList = _repo.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID) && q.PACK_LEVEL == "3");
            var skuService = _unity.Resolve<ISkuService>();
            // Keyed by OWNER_ID concatenated with SKU_ID with no separator, so two different pairs
            // that join to the same text would collide and Add would throw.
            Dictionary<string, string> dicskuPickType = new Dictionary<string, string>();
            //批量处理分拣
            foreach (var item in stockups.GroupBy(p => new { p.OWNER_ID, p.SKU_ID }).Select(g =>
                   new
                   {
                       OWNER_ID = g.Key.OWNER_ID,
                       SKU_ID = g.Key.SKU_ID,
                       PICKED_QTY = g.Sum(a => a.PICKED_QTY)
                   }))
            {

                var pk = skuService.GetValidRule(item.OWNER_ID, item.SKU_ID);
                // A SKU is labelled pallet picking only when its total picked quantity across all
                // stock-up lines equals the rule's pallet quantity exactly; a missing rule or any
                // other quantity falls back to case picking.
                if (pk != null && pk.PALLET_QTY == item.PICKED_QTY)
                    dicskuPickType.Add(item.OWNER_ID + item.SKU_ID, C.R("Outbound_000368"));
                else
                    dicskuPickType.Add(item.OWNER_ID + item.SKU_ID, C.R("Outbound_000369"));
            }
            #endregion
            var loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            #region 多线程处理
            List<ShippingPickDetailQueryDTO> execpickList = new List<ShippingPickDetailQueryDTO>();

            List<object> skuids = new List<object>();
            var skuidlist = stockups.Select(s => s.SKU_ID).Distinct().ToList();
            foreach (var item in skuidlist)
            {
                skuids.Add(item);
            }
            // SKU ids are split into batches of at most 10 ids; each batch is picked on its own
            // task, and a SKU's lines all go to the same batch.
            var listPickdetailLimit = CommonMethod.ThreadExecLimit<string>(skuids, false, 10).Select(s => s as List<string>).ToList();
            // The session token is set again on this thread before the parallel tasks start, with
            // the session id captured earlier.
            UserContext.SetToken(userssid);
            UserContext.GetToken();
            execpickList = MultiTaskFactory.GetResult<List<string>, ShippingPickDetailQueryDTO>(listPickdetailLimit, (item, index) =>
                 StockupExecGrpSku(stockups.Where(w => item.Contains(w.SKU_ID)).ToList(), loginUser, userssid, whModel)
            );

            List<object> taskParams = new List<object>();
            List<StockupExecByOrderDelegate> methodlist = new List<StockupExecByOrderDelegate>();
            var asyncResultList = new List<IAsyncResult>();
            foreach (var item in orderids)
            {
                StockupExecByOrderDelegate methods = new StockupExecByOrderDelegate(StockupExecByOrder);
                taskParams.Add(item);
                methodlist.Add(methods);
            }
            // Orders are batched the same way; each batch only receives the pick details whose
            // order id belongs to it, so an order is handled by exactly one task.
            var list = CommonMethod.ThreadExecLimit<string>(taskParams, false, 10).Select(s => s as List<string>).ToList();
            result = MultiTaskFactory.GetResult<List<string>, SyncResult>(list, (item, index) => StockupExecByOrder(execpickList.Where(w => item.Contains(w.SHIPPING_ORDER_ID)).ToList(), dicskuPickType, loginUser, userssid, whModel));
            #endregion

            // Containers are built only if at least one order stocked up successfully; otherwise
            // the per-order results are returned as they are.
            if (result.Any(a => a.IS_OK =="Y"))
            {
                #region 多线程处理打包
                var updateOrderIds = new List<string>();
                var containerPickDetails = new List<shipping_pick_detail>();
                foreach (var item in result.Where(w => w.IS_OK == "Y"))
                {
                    // DATA of a successful per-order result is expected to be a
                    // List<shipping_pick_detail>; a different type would make the cast return null
                    // and AddRange throw.
                    containerPickDetails.AddRange(item.DATA as List<shipping_pick_detail>);
                    updateOrderIds.Add(item.DATA_ID);
                }
                List<BuildContainerDelegate> BuildContainerlist = new List<BuildContainerDelegate>();
                List<object> ids = new List<object>();
                var partidlist = new List<IAsyncResult>();
                foreach (var item in containerids)
                {
                    var bc = new BuildContainerDelegate(BuildContainer);
                    ids.Add(item);
                    BuildContainerlist.Add(bc);
                }
                // Containers are batched by id, and each batch gets only the pick details and
                // stock-up lines whose target LPN is in it.
                var list2 = CommonMethod.ThreadExecLimit<string>(ids, false, 10).Select(s => s as List<string>).ToList();
                UserContext.SetToken(userssid);
                UserContext.GetToken();
                // The result list is replaced here: the returned results are the per-container
                // build results, not the per-order picking results.
                result = MultiTaskFactory.GetResult<List<string>, SyncResult>(list2, (item, index) => BuildContainer(item, containerPickDetails.Where(w => item.Contains(w.TO_LPN_ID)).ToList(), stockups.Where(w => item.Contains(w.TO_LPN_ID)).ToList(), loginUser, userssid, whModel));
                #endregion
                var wh = _unity.Resolve<WHConfigQueryDTO>();
                // Wave status and replenishment run in the background after the results are
                // returned, so failures there do not change the returned results.
                ScopedTask.Run((taskUnity) =>
                {
                    // The background thread has no request context, so the login user and session
                    // captured earlier are set on it, and a child container is created for its own
                    // scope.
                    CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                    using (var resolveScope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var childUnity = resolveScope.WorkContext as IWmsWorkContext;
                        var outboundCommon = childUnity.Resolve<OutboundCommonMethod>();
                        var waveDetailrepo = childUnity.Resolve<CrudRepository<wave_detail>>();
                        var waveDetailList = waveDetailrepo.GetByQuery(q => updateOrderIds.Contains(q.SHIPPING_ORDER_ID));
                        var gdataList = waveDetailList.GroupBy(n => n.WAVE_ID);
                        Dictionary<string, List<shipping_stockup_detail>> waveStockups = new Dictionary<string, List<shipping_stockup_detail>>();
                        foreach (var item in gdataList)
                        {
                            outboundCommon.UpdateWaveStatus(string.Empty, item.Key, null, childUnity, true);
                            var temporderids = waveDetailList.Where(w => w.WAVE_ID == item.Key).Select(s => s.SHIPPING_ORDER_ID).ToList();
                            // Each wave is handled once, because the grouping yields unique wave
                            // ids and Add would throw on a duplicate.
                            waveStockups.Add(item.Key, stockups.Where(w => temporderids.Contains(w.SHIPPING_ORDER_ID)).ToList());
                        }
                        foreach (var item in waveStockups)
                        {
                            foreach (var skuitem in item.Value.GroupBy(g => g.SKU_ID))
                            {
                                #region 拣货单生成库存指令 FIFO移库
                                // Replenishment is requested per wave and SKU, for the distinct
                                // locations its stock-up lines were taken from.
                                ExcReplenishment(childUnity, item.Key, skuitem.Key, skuitem.Select(s => s.LOC).Distinct().ToList());
                                #endregion
                            }
                        }


                    }
                });
            }
            return result;
        }
#endif
        #endregion


    }
}
