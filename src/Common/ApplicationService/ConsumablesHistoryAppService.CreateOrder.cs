/*
 * Application service for consumables history records. It covers three flows: generating shipping
 * orders from a query and pushing them straight to Shipped, creating history rows from a
 * generation request, and flagging an order's consumables-shipping histories as reverse-marked.
 * The two write methods follow the same order of steps: take a NoWait lock, set the warehouse id,
 * call ProhibitCommit, make the changes, then commit through AppServiceCommon.Commit.
 */
using Autofac;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Consumables;
using SCM.WMS7.Service.IService;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ConsumablesHistoryAppService:AppServiceBase
    {
        /// <summary>
        /// Resolved from the work context in the constructor and used to query histories.
        /// </summary>
        IConsumablesHistoryService service;
        CrudRepositoryBase repo;
        /// <summary>
        /// Kept alongside the base Unity; the write methods use it to resolve the warehouse config
        /// for their locks.
        /// </summary>
        IWmsWorkContext unity;

        public ConsumablesHistoryAppService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            service = unity.Resolve<IConsumablesHistoryService>();
        }

        /// <summary>
        /// 产生出库单并执行一键出库
        /// </summary>
        /// <param name="search"></param>
        public void CreatOrderAndOneKeyProcess(QueryModel search)
        {
            var appservice = Unity.Resolve<ShippingAppService>();
            var generateProcess = Unity.Resolve<ConsumablesGenerateShippingOrderDetailProcess>();
            // Init must run first, because the same configured instance is handed to the shipping
            // service as both the additional process and the generate process.
            generateProcess.Init(search);
            appservice.SetAdditionalProcess(generateProcess);
            appservice.SetGenerateProcess(generateProcess);
            // The orders generated are driven through one-key processing to the Shipped status.
            appservice.BacthCreateOrderAndOneKeyProcess(OrderStatus.Shipped);
        }

        public void Create(ConsumablesHistoryGenrateData request)
        {
            // The lock key is a freshly generated GUID, so no two calls ever share a key.
            using var sender = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ConsumablesHistoryDesc>(
            "CreateConsumablesHistory", CommonMethod.GenerateGUID(), null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            sender.SetWhId(CommonMethod.GetWhGid(unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>()));

            sender.Lock();

            UnitOfWorkWrap.ProhibitCommit();

            List<consumables_history> datas = Unity.Resolve<IGenerateConsumablesHistoryProcessor>().Generate(request);

            // Nothing is inserted when the processor returns null or an empty list, but the commit
            // still runs.
            if (datas != null && datas.Any())
            {
                repo.BatchInsert(datas.ToArray());
            }

            // SendEventMessage is passed to the commit as a callback.
            AppServiceCommon.Commit(this, SendEventMessage);
        }

        public void ConsumablesShippingReverseMarking(string orderId)
        {
            // The lock is keyed by order id, so concurrent reverse markings of the same order are
            // refused rather than queued.
            using var sender = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ConsumablesHistoryDesc>(
            "ReverseMarking", orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            sender.SetWhId(CommonMethod.GetWhGid(unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>()));

            sender.Lock();

            UnitOfWorkWrap.ProhibitCommit();

            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "BUSINESS_TYPE",
                Method = QueryMethod.Equal,
                Value = ConsumableModule.Consumable_Shipping.OrdinalCode()
            });

            // An exact match, so only consumables-shipping histories whose ORDER_ID equals the
            // given id are marked.
            queryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_ID",
                Method = QueryMethod.Equal,
                Value = orderId
            });

            // Each matching history has its REVERSE_MARKING set to "Y" before the commit. No error
            // is raised when none match.
            service.QuerySearch(queryModel).ForEach(a => a.REVERSE_MARKING = "Y");

            AppServiceCommon.Commit(this);
        }
    }
}
