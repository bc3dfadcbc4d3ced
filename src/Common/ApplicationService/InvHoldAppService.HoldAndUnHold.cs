/*
 * Inventory hold operations at application level: placing holds on inventory selected by lot
 * attributes, and releasing holds by building shipping orders through ShippingAppService. Both
 * methods take a warehouse-scoped lock from the QuantumLockManager proxy and call ProhibitCommit
 * before resolving their services. AutoInvHoldByLot also stores a time-based identity in a field,
 * which callers can read through Identity after the call.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTVL;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Business;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.PreProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvHoldAppService : AppServiceBase
    {
        #region "Ctor"
        public InvHoldAppService(
             IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> unitOfWork
            , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
        #endregion

        /// <summary>
        /// Holds the identity of the latest AutoInvHoldByLot call on this instance and is null
        /// until that method runs.
        /// </summary>
        private string identity;

        public string Identity => identity;

        /// <summary>
        /// 按批次属性冻结
        /// </summary>
        /// <param name="holdReason"></param>
        /// <param name="lotFilter"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public void AutoInvHoldByLot(string holdReason, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotFilter, string ownerId, string skuId)
        {
            using (var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(InvHoldOperation.AutoInvHold)))
            {
                manager.SetWhId(CommonMethod.GetWhGid(this.Unity));

                manager.Lock();

                this.UnitOfWorkWrap.ProhibitCommit();

                var generator = this.Unity.Resolve<IInvHoldService>();

                // Current local time formatted to the second as fourteen digits, so two calls
                // within the same second get the same identity.
                identity = DateTime.Now.ToString("yyyyMMddHHmmss");
                generator.SetIdentity(identity);
                generator.SetOwnerSku(ownerId, skuId);

                // The generated hold records are passed straight to Hold and committed together
                // with it.
                var autoHolds = generator.GenerateProcessData(holdReason, lotFilter, true, false, null);

                generator.Hold(autoHolds);

                this.Commit();
            }
        }
        
        /// <summary>
        /// 自动解冻
        /// </summary>
        /// <param name="holdIds"></param>
        public void InvUnHoldUnionCreatOrderAndOneKeyProcess(List<string> holdIds)
        {
            using (var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(InvHoldOperation.UnInvHold)))
            {
                manager.SetWhId(CommonMethod.GetWhGid(this.Unity));

                // The lock is initialised and taken once per hold id before any processing, so
                // every requested hold is locked up front.
                foreach (var item in holdIds)
                {
                    manager.Init(item);
                    manager.Lock();
                }

                this.UnitOfWorkWrap.ProhibitCommit();

                var shippingAppService = this.Unity.Resolve<ShippingAppService>();
                var processor = this.Unity.Resolve<InvUnHoldPreProcess>();
                var processor2 = this.Unity.Resolve<InvUnHoldGenerateShippingOrderDetailProcess>();
                processor.SetInvHoldIds(holdIds);
                var invs = processor.Invs;
                // Invs is read after SetInvHoldIds. If it is empty, a BusinessException is thrown
                // before any order is created.
                if (StringHelper.IsEmpty(invs))
                {
                    throw new BusinessException(C.R("库存有误"));
                }
                processor2.SetVinventory(invs);

                //将库存冻结预处理器和创建批量出库单明细处理器添加到创建出库单服务的参数中
                shippingAppService.SetAdditionalProcess(processor);
                shippingAppService.SetGenerateProcess(processor2);
                // The pre-process and generate processors registered above run inside this batch
                // creation, which is passed OrderStatus.Closed.
                shippingAppService.BacthCreateOrderAndOneKeyProcess(OrderStatus.Closed);
            }
        }
    }
}
