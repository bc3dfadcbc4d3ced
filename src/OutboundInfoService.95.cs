/*
 * Handles part of the wave work for outbound orders. It writes sync error messages into each
 * order's shipping_udf row and runs a customised auto-execute flow over the orders in a set of
 * waves. It also answers wave, wave-detail and pick-list queries and imports waves row by row.
 * Most methods resolve their repositories from the Unity container (UnityTool or the Unity
 * property). Callers of the auto-execute path pass wave ids, which are turned into order ids
 * before one processor is created for the batch.
 */
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseModel;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Parse.Queryables;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Printing;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ABNR;
using SCM.WMS7.DTO.ASNR;
using SCM.WMS7.DTO.CBM;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.AGVTask;
using SCM.WMS7.DTO.Edit.Stock;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ISCP;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PMP;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.ISCP;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Constants;
using SCM.WMS7.Service.Common.Processor.CustomizedProcessor;
using SCM.WMS7.Service.Common.Status;
using SCM.WMS7.Service.Common.Status.Machine;
using SCM.WMS7.Service.ISCP;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.PMP;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Transactions;
using System.Xml.Serialization;
using static SCM.WMS7.Service.OutboundOperateService;
using static SCM.WMS7.Service.ReportDataReceiveService;
using File = System.IO.File;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 创建波次

        /// <summary>
        /// 更新波次、波次订单升级、同步处理结果
        /// </summary>
        /// <param name="failInfos"> 所有波次同步作业结果(成功失败都有)</param>
        public void UpdateWaveTemplateExeOrderErrorMsg(List<SyncResult> failInfos)
        {
            // The container and unit of work are resolved here and handed to the private overload,
            // which commits through this same unit of work.
            var unity = UnityTool.GetUnityContainer();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            //所有订单处理失败
            if (StringHelper.IsEmpty(failInfos))
            {
                throw new BusinessException(C.R("参数不能为空"));
            }
            // Only a non-empty result list reaches this point; an empty one is rejected with a
            // BusinessException before anything is read or written.
            UpdateWaveTemplateExeOrderErrorMsg(failInfos, unity, _unitofWork);

        }
        private void UpdateWaveTemplateExeOrderErrorMsg(List<SyncResult> failInfos, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // When _IsSaveErrorMsg is off, nothing is loaded or committed.
            if (_IsSaveErrorMsg)
            {
                var repository = unity.Resolve<CrudRepositoryBase>();
                var ids = failInfos.Select(n => n.DATA_ID).ToList();
                // Only orders that already have a shipping_udf row are updated; a DATA_ID with no
                // matching row is silently skipped.
                var udfs = repository.GetByQuery<shipping_udf>(n => ids.Contains(n.SHIPPING_ORDER_ID), true);
                udfs.ForEach(n =>
                {
                    // First takes the earliest result for the order, so with duplicate DATA_IDs
                    // such as [A:"x", A:"y"], SO_UDF26 becomes "x". Successful results are written
                    // too, with whatever ERROR_MSG they carry.
                    n.SO_UDF26 = failInfos.First(f => f.DATA_ID == n.SHIPPING_ORDER_ID).ERROR_MSG;
                });

                // All udf changes are saved together in one commit.
                _unitofWork.Commit(true);
            }

        }

        /// <summary>
        /// 订单自动执行
        /// </summary>
        /// <param name="unity">Iocontainer</param>
        /// <param name="waveIds">波次ids</param>
        private void DoUdfNextFlow(IWmsWorkContext unity, List<string> waveIds)
        {
            if (waveIds.Count == 0)
            {
                return;
            }
            var repository = unity.Resolve<CrudRepositoryBase>();
            // Orders are gathered from every wave in the list, but only the first wave id is kept
            // and passed on.
            var waveId = waveIds.First();
            //  只处理波次单下面的波次明细订单
            var orderids = repository.GetQueryableByQuery<wave_detail>(
                qry => waveIds.Contains(qry.WAVE_ID), false
            ).AsNoTracking().Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (orderids.Count == 0)
            {
                return;
            }

            // The single condition IS_AUTO_EXECUTE = "Y" is handed to the processor factory to
            // pick the outbound flow.
            var queryModel = new QueryModel()
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                    {
                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                        {
                            Field="IS_AUTO_EXECUTE",
                            Value="Y"
                        }
                    }
            };
            DoUdfNextFlow(unity, waveId, orderids, queryModel);
        }

        /// <summary>
        /// 波次订单,自动执行
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="waveId"></param>
        /// <param name="orderIds"></param>
        /// <param name="queryModel"></param>
        public void DoUdfNextFlow(IWmsWorkContext unity, string waveId, List<string> orderIds, QueryModel queryModel)
        {
            // An empty order list returns before the factory is resolved.
            if (orderIds.Count == 0)
            {
                return;
            }
            var firstOrderId = orderIds.First();
            //获取自定义处理器
            var factory = unity.Resolve<ICustomizedProcessorFactory>();
            if (factory == null)
            {
                return;
            }
            // The flow is chosen from the first order id and the query model only, and that one
            // worker then runs every order in the list. A missing factory or worker ends the
            // method quietly.
            var worker = factory.CreateOutboundFlow(firstOrderId, queryModel);
            if (worker == null)
            {
                return;
            }

            //缓存服务
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var relatedData = unity.Resolve<ShippingOrderRelatedData>();
            List<shipping_order> shippingOrders = new List<shipping_order>();
            List<shipping_process> processes = new List<shipping_process>();

            List<shipping_process_list> process_lists = new List<shipping_process_list>();
            List<shipping_order_detail> details = new List<shipping_order_detail>();
            // The four lists start empty and are read after this call, so Fill must populate them
            // for all orderIds.
            relatedData.Fill(orderIds, shippingOrders, processes, process_lists, details);

            worker.SetRelatedData(relatedData);
            worker.SetOwnerData(cacheOwnerInfo);

            // SKUs are preloaded into the owner cache once per owner, with duplicates removed. For
            // example, details for owner O1 with SKUs S1, S1 and S2 give AddSkus(O1, [S1, S2]) and
            // the matching rule load.
            var ownerSkus = details.GroupBy(n => n.OWNER_ID);
            foreach (var owner in ownerSkus)
            {
                var skuIds = owner.Select(n => n.SKU_ID).Distinct().ToArray();
                cacheOwnerInfo.AddSkus(owner.Key, skuIds);
                cacheOwnerInfo.AddSkuRules(owner.Key, skuIds);
            }

            foreach (var orderId in orderIds)
            {
                //配置时，执行策略模式中所需的变量
                var workdetails = details.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                // Each order is registered, then given its own header, process, process lists and
                // details before execution. The remaining ten related-data slots are left null.
                relatedData.Register(orderId);
                relatedData.SetData(shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                    processes.FirstOrDefault(n => n.ORDER_ID == orderId),
                    process_lists.Where(n => n.ORDER_ID == orderId).ToList(),
                    workdetails, null, null, null, null, null, null, null, null, null, null);
                // A failing order is logged with its serialized exception and the loop moves on,
                // so later orders still run and the caller sees no error.
                try
                {
                    worker.Exceute(orderId);

                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(orderId + ",DoUdfNextFlow处理失败:" + ex.JsonSerializer(false));
                }
            }
        }

        /// <summary>
        /// 创建并配置了策略，且启用，且创建时分配启用
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <returns></returns>
        private bool NeedAssignLocConvergeAtCreateWave(wave_template waveTemplate)
        {
            // Both the convergence flag and the mode must match. The mode is compared as the
            // string form of AssignAtwaveAdd's ordinal. A null flag yields false because the
            // comparison is made on the literal.
            if ("Y".Equals(waveTemplate.IS_ASSIGN_LOC_CONVERGE))
            {
                return waveTemplate.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode.AssignAtwaveAdd.Ordinal().ToString();
            }
            return false;
        }

        private bool IsAutoGenerateWavePickTask(wave_template waveTemplate)
        {
            // Only the exact value "Y" counts; null or any other value means no automatic wave
            // pick task.
            return "Y".Equals(waveTemplate.IS_AUTO_GENERATE_WAVE_TASK);
        }
        #endregion


        /// <summary>
        /// 已分配订单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="waveid"></param>
        /// <returns></returns>

        #region 波次查询

        public List<ShippingOrderQueryDTO> GetWaveShippingOrder(SearchParameters seachParameters, string waveid)
        {
            var unity = UnityTool.GetUnityContainer();
            var repository = unity.Resolve<CrudRepository<wave>>();
            var repository2 = unity.Resolve<CrudRepository<wave_detail>>();
            var repository3 = unity.Resolve<CrudRepository<v_shipping_list>>();

            // The order ids are read from wave_detail even when the wave itself is missing.
            var entity = repository.GetByID(waveid);
            var orderids = repository2.GetByQuery(q => q.WAVE_ID == waveid).Select(s => s.SHIPPING_ORDER_ID).ToArray();
            if (entity != null)
            {
                // These conditions are appended to the caller's QueryModel, so the caller's search
                // parameters are changed. They limit results to the wave's owner and its detail
                // orders, exclude New, Allocated and PartAllocated statuses, and require IS_WAVE
                // to be null.
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = entity.OWNER_ID });
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = orderids });
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "ORDER_STATUS_SC", Method = QueryMethod.NotIn, Value = new[] { OrderStatus.New.ToString(), OrderStatus.Allocated.ToString(), OrderStatus.PartAllocated.ToString() } });
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_WAVE", Method = QueryMethod.IsNull, Value = "Y" });
                // The two items sharing OrGroup "WAVE" are combined so that either IS_ORDER_WAVE
                // or IS_ORDER_WAVE_AFTER_ALLOCATE equal to "Y" qualifies.
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ORDER_WAVE", Method = QueryMethod.Equal, OrGroup = "WAVE", Value = "Y" });
                seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ORDER_WAVE_AFTER_ALLOCATE", Method = QueryMethod.Equal, OrGroup = "WAVE", Value = "Y" });
                var service = unity.Resolve<ShippingOrderService>();
                // The shipping order service adjusts the same query model before the paged read
                // runs.
                service.IsCanCelCondition(seachParameters.QueryModel, "N");
                // The paged query runs against the v_shipping_list view and its rows are mapped to
                // ShippingOrderQueryDTO.
                var result = repository3.GetByPage(seachParameters);
                return WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(result.ToList());
            }
            else
            {
                // An unknown wave id returns an empty list rather than throwing.
                return new List<ShippingOrderQueryDTO>();
            }
        }

        #endregion


        #region 查询


        /// <summary>
        /// 根据条件查询波次
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<WaveQueryDTO> GetWaveList(QueryModel query)
        {
            var unity = UnityTool.GetUnityContainer();
            var repository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The QueryModel is applied as a dynamic filter with no tracking and no paging, so
            // every matching wave is returned.
            var list = repository.DataContext.wave.AsNoTracking().Where(query).ToList();
            return WmsAutoMapper.Mapper.Map<List<wave>, List<WaveQueryDTO>>(list);
        }

        /// <summary>
        /// 波次明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetWaveDetailList(QueryModel query)
        {
            var unity = UnityTool.GetUnityContainer();
            var repository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Same pattern as the wave query: every wave_detail row matching the dynamic filter is
            // returned untracked.
            var list = repository.DataContext.wave_detail.AsNoTracking().Where(query).ToList();
            return WmsAutoMapper.Mapper.Map<List<wave_detail>, List<WaveDetailQueryDTO>>(list);
        }

        /// <summary>
        /// 查询波次拣货任务
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetWavePickList(QueryModel query, string orderby = null)
        {
            IWmsWorkContext unity = Unity;
            var repository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // A caller-supplied sort wins. Otherwise it is "LOC,SKU_ID", replaced by setting
            // SYS-10051 when that setting has a non-empty value. The string goes to Dynamic LINQ
            // OrderBy, so it must name fields of v_shipping_pick_list.
            if (string.IsNullOrEmpty(orderby))
            {
                orderby = "LOC,SKU_ID";
                var WorkSetting = CacheMethod.GetSetting("SYS-10051", null, unity);
                if (WorkSetting != null && !string.IsNullOrEmpty(WorkSetting.VALUE))
                {
                    orderby = WorkSetting.VALUE;
                }
            }
            var list = repository.DataContext.v_shipping_pick_list.AsNoTracking().Where(query).OrderBy(orderby).ToList();
            return WmsAutoMapper.Mapper.Map<List<v_shipping_pick_list>, List<ShippingPickDetailQueryDTO>>(list);
        }
        /// <summary>
        /// Same filter and sort rules as GetWavePickList, but it returns the view rows without
        /// mapping them to DTOs.
        /// </summary>
        public List<v_shipping_pick_list> GetWavePickListByWaveId(QueryModel query, string orderby = null)
        {
            IWmsWorkContext unity = Unity;
            var repository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (string.IsNullOrEmpty(orderby))
            {
                orderby = "LOC,SKU_ID";
                var WorkSetting = CacheMethod.GetSetting("SYS-10051", null, unity);
                if (WorkSetting != null && !string.IsNullOrEmpty(WorkSetting.VALUE))
                {
                    orderby = WorkSetting.VALUE;
                }
            }
            return repository.DataContext.v_shipping_pick_list.AsNoTracking().Where(query).OrderBy(orderby).ToList();
        }


        #endregion


        /// <summary>
        /// 波次导入
        /// </summary>
        /// <param name="waveList"></param>
        /// <returns></returns>
        #region 导入 

        public List<object> ImportSaveWave(List<object> waveList)
        {
            var user = UserContext.GetLoginUser();
            var memcache = CacheManager.GetCache();
            // With no warehouse in the session, SaveWave receives an empty string as the warehouse
            // id.
            var warehouseId = CommonHelper.GetWarehouseFromSession();
            //返回导入报错的数据
            var error = new List<object>();
            foreach (var obj in waveList)
            {
                // Each row is converted to a WaveEditDTO; a row that converts to null is skipped
                // without being reported.
                var wave = (obj as WaveEditDTO).ToConvertValue<WaveEditDTO>(false, 5);
                if (wave != null)
                {
                    var syncResults = SaveWave(wave, warehouseId != null ? warehouseId.WH_GID : string.Empty);
                    // Only the first failed result of a row is reported, even when SaveWave
                    // returns several failures.
                    if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        // Each error entry is a two-item list: the original imported object and
                        // its error message.
                        error.Add(new List<object>() { obj, syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG });
                    }
                }
            }
            // The list is empty when every row saved without a failed result.
            return error;
        }

        #endregion
    }
}
