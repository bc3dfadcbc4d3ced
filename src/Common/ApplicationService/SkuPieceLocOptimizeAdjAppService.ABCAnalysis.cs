/*
 * Application service for SKU piece-location optimize adjustment orders. Create saves an order
 * under a global lock and passes a callback to Commit that asks a web API client to run ABC
 * analysis for the new id. SkuPieceLocABCAnalysisAsync marks analysis as started, commits that,
 * then runs ABCAnalysis on a new task inside its own work-context scope. ABCAnalysis resolves
 * every collaborator from the given context, builds analysis data from the registered order, runs
 * the analysis, marks it complete and commits. SkuABCChange, DeleteAsPossible and ClosedPossible
 * wrap their work in ProhibitCommit and a later Commit; the two batch methods commit each id
 * separately and return one result per id.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Inv.ABCAnalysisProvide;
using static SCM.WMS7.Service.Inv.ABCAnalysisService;
using Autofac.Core;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Applications.Log;
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ValidationEx;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Context;
using Quantum.Framework.WorkContexts;
using SCM.RoleManage.DTO;
using SCM.Setting.Common;
using SCM.Setting.ContractFactory.WebApi;
using SCM.TMS7.DTO.Report;
using SCM.WMS.Service.Services.Analysis.CostAnalysis;
using SCM.WMS.Service.Services.AnalysisOptimize.SkuPieceLocConsumption;
using SCM.WMS.Service.Services.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS.Service.Services.Inv.ABCAnalysisProvide;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.IService;
using SCM.WMS7.ServiceCommon.Extensions;
using SCM.WMS7.ServiceCommon.Implement;
using SCM.WMS7.ServiceCommon.Interface;
using SCM.WMS7.ServiceCommon.StockView;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 紧凑性 分析 应用服务
    /// </summary>
    public class SkuPieceLocOptimizeAdjAppService:AppServiceBase
    {
        /// <summary>
        /// 分析考处理器
        /// </summary>
        private SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjProcessor processor;

        /// <summary>
        /// 服务
        /// </summary>
        private SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess;

        /// <summary>
        /// 流程处理器
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public SkuPieceLocOptimizeAdjAppService(IWmsWorkContext unity,  UnitOfWork<scmwmsContext> unitOfWork,  UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
             SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess,
             SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory,
             SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj.ISkuPieceLocOptimizeAdjProcessor processor) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The constructor only stores its collaborators: the processor drives analysis state,
            // adjustment and slotting flow, the service does order and detail persistence, and the
            // factory supplies the close flow.
            this.processor = processor;

            this.adjFlowProcessorFactory=adjFlowProcessorFactory;

            this.skuPieceLocOptimizeProcess = skuPieceLocOptimizeProcess;
        }

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string Create(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            // The lock key is fixed, so every Create competes for it; it is tied to the current
            // warehouse id before Lock is called.
            QuantumLockManagerProxy sqm = QuantumLockManagerProxy.GetQuantumLockManager("CreateSkuPieceLocOptimizeAdj", null, null, QuantumLockManagerProxy.LockCondition.Global);

            // The finally block disposes the lock whether Create returns or throws.
            try
            {
                sqm.SetWhId(CommonMethod.GetWhGid(Unity));

                sqm.Lock();

                // Commit is prohibited before the service call, so the order is saved only by the
                // Commit below.
                this.UnitOfWorkWrap.ProhibitCommit();

                var id = this.skuPieceLocOptimizeProcess.Create(entity);

                // The analysis request is passed to Commit as a callback rather than run inline;
                // ScopedTask.Run hands the new id to it as obj.
                this.Commit(()=> {

                    // The client is built from the caller's Ssid and warehouse id, and
                    // SkuPieceLocABCAnalysis is called through it instead of calling ABCAnalysis
                    // directly.
                    ScopedTask.Run<string>((context,obj)=> {

                        //一个新的链接
                        var proxy = new WMSApisServiceClient(context.Identity.Ssid, CommonMethod.GetWhGid(Unity));

                        //切到新的线程

                        proxy.SkuPieceLocABCAnalysis(obj);

                    },id);

                });

                // The id comes from the service's Create; the lock is released in finally after
                // this return.
                return id;

            }
            finally
            {
                if (sqm != null)
                {
                    sqm.Dispose();
                }
            }
        }

        /// <summary>
        /// 异步分析
        /// </summary>
        /// <param name="id"></param>
        public void SkuPieceLocABCAnalysisAsync(string id)
        {
            // Prohibiting commit first means the status change made by StartAnalysis is saved only
            // by the explicit Commit that follows.
            this.Unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().ProhibitCommit();
            // The started status is committed before the background task is queued, so it is
            // stored even if the analysis later fails.
            this.processor.StartAnalysis(id);
            //提交状态变更
            this.Commit();
            // The background work gets a fresh work context from
            // CreateScopeWithWorkContextForNewTask, and the scope is disposed when ABCAnalysis
            // returns.
            ScopedTask
                .RunNew<string>((context, module) =>
                {
                    using (IWorkContextScope scope = context.CreateScopeWithWorkContextForNewTask())
                    {
                        // The id used is the method's captured parameter; the module argument of
                        // the lambda is not read.
                        this.ABCAnalysis(id, scope.WorkContext);
                    }
                },id);
            }

        /// <summary>
        /// 针对单个sku 的分析实现
        /// </summary>
        /// <param name="id"></param>
        /// <param name="workContext"></param>
        public void ABCAnalysis(string id, IWorkContext workContext = null)
        {
            // Without a context, the method runs against the request's own Unity context, so it
            // can also be called synchronously.
            if (workContext == null)
            {
                workContext = Unity;
            }

            // The lock key combines the ABC-analysis key with the order id.
            QuantumLockManagerProxy sqm = QuantumLockManagerProxy.GetQuantumLockManager<ABCAnalysisOperationDesc>(LockKeyDesc.ABCAnalysisCreate, id);//ABC分析

            try
            {
                //设置逻辑仓库编码
                sqm.SetWhId(CommonMethod.GetWhGid(workContext.Resolve<WHConfigQueryDTO>()));

                // Everything below is resolved from workContext rather than taken from fields, so
                // a background call uses the scoped instances of its own context.
                sqm.Lock();

                //ABC分析设置
                var service = workContext.Resolve<IABCAnalysisService>();
                //优化分析调整服务
                var processor = workContext.Resolve<ISkuPieceLocOptimizeAdjProcessor>();
                //事件处理器
                var UnitOfWorkWrap = workContext.Resolve<UnitOfWorkWrap<scmwmsContext>>();

                //相关数据
                var related = workContext.Resolve<CacheSkuPieceLocOptimizeAdjRelatedData>();

                //本次调整数据
                var abcProvideData = workContext.Resolve<SkuPieceLocOptimizeAdjABCAnalysisProcessor>();
                
                //流程
                var flowFactory = workContext.Resolve<ISkuPieceLocOptimizeAdjFlowProcessorFactory>();

                // Commit is prohibited on the context's unit of work; the only save is the
                // explicit Commit at the end.
                UnitOfWorkWrap.ProhibitCommit();
                
                //注册
                related.Register(id);

                //启动本次调整服务
                abcProvideData.Init(related.GetOrder());

                //获取分析查询
                var skuQuery = abcProvideData.GenerateAnalysisSearch();

                // Only the analysis calls are inside this try, so an error while registering or
                // building the query is never caught here.
                try
                {
                    // IsNotCreateOrder is set before data and request are supplied, ahead of
                    // Create and Analysis.
                    service.SetOptions(new ABCExecuteAnalysisOptions() { IsNotCreateOrder = true });

                    service.SetProcessData(abcProvideData.GenerateData());

                    // Create receives the request built from the order together with the SKU query
                    // generated above.
                    service.Create(abcProvideData.BuildRequest(), skuQuery);

                    service.Analysis();

                }
                catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException ex)
                {

                    // Only this message code is absorbed: the service is marked complete and
                    // execution continues to AnalysisComplate.
                    if (ex.MesssageCode == "AAD000001")
                    {
                        //没有找到指定 
                        service.IsComplate=true;
                    }
                    else
                    {
                        // Any other business exception propagates, skipping AnalysisComplate and
                        // the commit; the lock is still released in finally.
                        throw;
                    }
                }

                //设置分析完成状态
                processor.AnalysisComplate(id);

                //重置 commit
                UnitOfWorkWrap.ResetCommit();

                // ResetCommit is called before Commit, the same order DeleteAsPossible uses.
                UnitOfWorkWrap.Commit();
            }
            finally
            {
                if (sqm != null)
                {
                    sqm.Dispose();
                }
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="entity"></param>
        public void Edit(SkuPieceLocOptimizeAdjEntityDTO entity)
        {
            // Edit takes no lock; the service edit is saved by the single Commit after it.
            this.UnitOfWorkWrap.ProhibitCommit();
            this.skuPieceLocOptimizeProcess.Edit(entity);
            this.Commit();
        }

        /// <summary>
        /// SkuABCChange 改变
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entitys"></param>
        public void SkuABCChange(string id,List<SkuPieceLocOptimizeAdjDetEditDTO> entitys)
        {
            // The lock key combines the detail-creation key with the order id.
            QuantumLockManagerProxy sqm = QuantumLockManagerProxy.GetQuantumLockManager(LockKeyDesc.CreateSkuPieceLocOptimizeAdjDetail,id);

            try
            {
                sqm.SetWhId(CommonMethod.GetWhGid(Unity));

                sqm.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();
                
                //相关的数据，主要是发货相关的订单 发货明细，包装，库存
                var related = Unity.Resolve<CacheSkuPieceLocOptimizeAdjRelatedData>();
                
                //优化调整
                var svr= Unity.Resolve<ExecuteUpdateABCService>();

                // Related data is handed to the processor once before the details are created.
                this.processor.SetRelatedData(related);

                //将变动合并进来
                foreach (var entity in entitys)
                {
                    // Each incoming detail is bound to this order id, overwriting whatever id it
                    // carried.
                    entity.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID = id;

                    skuPieceLocOptimizeProcess.CreateDetail(entity);
                }

                //重置状态
                related.Refresh(id);
                
                // After Refresh the related data is set again, so Adj works on state that includes
                // the details just created.
                this.processor.SetRelatedData(related);

                //优化操作
                this.processor.Adj (id);

                //执行ABC变更
                svr.Execute(entitys);

                // The slotting flow is removed unless the processor reports it should be kept for
                // this id.
                if (!this.processor.IsKeepSlottingFlow(id))
                {
                    this.processor.RemoveSlottingFlow(id);
                }

                // One Commit saves the details, the adjustment, the ABC change and any flow
                // removal together.
                this.Commit();
            }
            finally
            {
                if (sqm != null)
                {
                    sqm.Dispose();
                }
            }
        }


        /// <summary>
        /// 删除尽可能多的
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            // The related-data object is resolved once and re-registered for each id in the loop.
            var related = Unity.Resolve<ISkuPieceLocOptimizeAdjRelatedData>();

            var service = Unity.Resolve<ISkuPieceLocOptimizeAdjService>();

            IABCAnalysisService ABCAnalysisService = Unity.Resolve<IABCAnalysisService>();

            List<SyncResult> results = new List<SyncResult>();

            foreach (var item in ids)
            {
                try
                {
                    // Each id gets its own ProhibitCommit and Commit, so a failure only loses that
                    // id's work.
                    UnitOfWorkWrap.ProhibitCommit();
                    
                    related.Register(item);
                    
                    //先删除详情
                    var dets = related.GetDetails();

                    // The details come from related data registered to this id and are deleted
                    // before the header below.
                    foreach (var det in dets)
                    {
                        service.DeleteDetail(item, det.GUID);
                    }
                    
                    service.Delete(item);

                    //删除ABC数据
                    ABCAnalysisService.DeleteDetails(item);

                    // ResetCommit is called before this id's Commit.
                    UnitOfWorkWrap.ResetCommit();

                    this.Commit();

                    results.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        ERROR_MSG = null
                    });
                }
                catch (Exception ex)
                {
                    // The unit of work is reset before the next id, and the failure is recorded
                    // instead of rethrown.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });

                    // The full exception is serialized to JSON and logged at info level; the
                    // result carries only its message.
                    LogEx.LogInfo("SkuPieceLocOptimizeAdjAppService.DeleteAsPossible:" + JsonEx.JsonConvert.JsonSerializer(ex, false));
                }

            }

            // Results match ids one to one and in order; an empty id list yields an empty list.
            return results;
        }

        /// <summary>
        /// 关闭 尽可能多的
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> ClosedPossible(List<string> ids)
        {
            var related = Unity.Resolve<ISkuPieceLocOptimizeAdjRelatedData>();

            var service = Unity.Resolve<ISkuPieceLocOptimizeAdjService>();

            List<SyncResult> results = new List<SyncResult>();

            foreach (var item in ids)
            {
                try
                {
                    // Commit is prohibited per id, as in DeleteAsPossible.
                    UnitOfWorkWrap.ProhibitCommit();

                    //批量执行
                    this.adjFlowProcessorFactory
                        .CreateProcess(SkuPieceLocOptimizeAdjStatus.Closed).Exceute(item);

                    // Each closed id is committed on its own before the next one is processed.
                    this.Commit();

                    results.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        ERROR_MSG = null
                    });
                }
                catch (Exception ex)
                {
                    // A failed close resets the unit of work and is recorded as IS_OK "N" with the
                    // exception message.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });

                    LogEx.LogInfo("SkuPieceLocOptimizeAdjAppService.ClosePossible:" + JsonEx.JsonConvert.JsonSerializer(ex, false));
                }

            }

            // One result per id, in the order of ids.
            return results;
        }
    }
}
