/*
 * Picks the supplied shipping order lines and attaches the resulting pick details to one shipping
 * container, doing all of it under a pick lock and one database transaction. Callers set the
 * container, the per-order pick-detail quantities and two flags through the setters before calling
 * Exceute. The pick processor and the container service both have auto-commit turned off, so their
 * staged changes are written together by Commit. Wave status is refreshed only after the lock is
 * released, on a separate scoped task.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.TBrarito
{
    public class PickAndAttachContainerService
    {
        private IWmsWorkContext _unity;

        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork;

        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWorkWrap;

        private ShippingContainerEditDTO _shippingContainer;

        /// <summary>
        /// Keyed by order id, and each inner dictionary maps a pick detail to its quantity. It
        /// drives the lock scope, the per-order pick runs, the container attachment and the wave
        /// updates, so it must be set before Exceute.
        /// </summary>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> _pickDetailQtyDic;

        private bool _isCreateContainerType = false;

        private bool _isUpdateContainerStatus = false;

        public PickAndAttachContainerService(IWmsWorkContext unity,
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            _unity = unity;
            _unitOfWork = unitOfWork;
            _unitOfWorkWrap = unitOfWorkWrap;
        }

        public void SetShippingContainer(ShippingContainerEditDTO shippingContainer)
        {
            _shippingContainer = shippingContainer;
        }

        public void SetPickDetailQtyDic(Dictionary<string, Dictionary<shipping_pick_detail, decimal>> pickDetailQtyDic)
        {
            _pickDetailQtyDic = pickDetailQtyDic;
        }

        public void SetIsCreateContainerType(bool isCreateContainerType)
        {
            _isCreateContainerType = isCreateContainerType;
        }

        public void SetIsUpdateContainerStatus(bool isUpdateContainerStatus)
        {
            _isUpdateContainerStatus = isUpdateContainerStatus;
        }

        public void Exceute()
        {
            // Only the container is validated here, so a missing pick-detail dictionary fails
            // later when the lock list is built.
            Check();

            // Builds one lock entry per order listing its line ids; ORDER_LINE_ID.Value throws if
            // a detail has no order line id.
            List<SCM.WMS7.DTO.Other.OrderDetailAction> orderDetailActionList = _pickDetailQtyDic.Select(x =>
            {
                return new SCM.WMS7.DTO.Other.OrderDetailAction()
                {
                    OrderId = x.Key,
                    LineIds = x.Value.Select(k =>
                    {
                        return k.Key.ORDER_LINE_ID.Value;
                    }).ToList()
                };
            }).ToList();
            // The lock is released when this block ends, so it covers picking, attaching and
            // committing but not the wave update.
            using (FunctionStatusProxyService.QuantumLockManagerProxy isolationLockProcess = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderDetailActionList))
            {
                isolationLockProcess.SetWhId(CommonMethod.GetWhGid(_unity));
                isolationLockProcess.Lock();

                PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
                ShippingContainerService shippingContainerService = _unity.Resolve<ShippingContainerService>();
                pickProcessor.SetOptions(new Common.Processor.ShippingOrderOptions()
                {
                    IsNotReloadDetail = true
                });
                pickProcessor.IsUsedNewUpdateOrder = true;
                // With auto-commit disabled, both services only stage changes, which keeps saved
                // picks from existing without their container attachment if a later step throws.
                pickProcessor.DisabledAutoCommit();
                shippingContainerService.DisabledAutoCommit();

                var pickDetailQtyArr = _pickDetailQtyDic.SelectMany(x => x.Value).ToArray();
                // Flattens all orders into one map by PICK_ID, for example order A {p1:2, p2:3}
                // and order B {p3:1} give {p1:2, p2:3, p3:1}. A PICK_ID repeated across orders
                // makes ToDictionary throw.
                Dictionary<string, decimal> pickDetailQtyDic = pickDetailQtyArr.ToDictionary(n => n.Key.PICK_ID, m => m.Value);
                foreach (var item in _pickDetailQtyDic)
                {
                    // The same processor is reused for every order, so its data is reset before
                    // each run.
                    pickProcessor.SetProcessData(item.Value);
                    pickProcessor.Exceute(item.Key);
                }
                shippingContainerService.SetExtendInfo(_shippingContainer);
                shippingContainerService.SetPickDetails(pickDetailQtyDic);
                shippingContainerService.Attached(pickDetailQtyArr.Select(n => n.Key).ToList(), true);
                // A blank container type skips the refresh silently, even when the flag is set.
                if (_isCreateContainerType && !string.IsNullOrWhiteSpace(_shippingContainer.SHIPPING_CONTAINER_TYPE))
                {
                    shippingContainerService.RefreshContainerType(GetContainerTypeData(), false);
                }
                if (_isUpdateContainerStatus)
                {
                    shippingContainerService.Picked();
                }
                // Commit runs before the lock is disposed, so the lines stay locked until their
                // changes are written.
                Commit();
            }

            UpdateWaveStatus();
        }

        private void Check()
        {
            if (_shippingContainer == null)
            {
                throw new BusinessException("容器明細不能為空 ");
            }
        }

        private List<SkuLpnSettingUsedInfoDTO> GetContainerTypeData()
        {
            Dictionary<string, string> contextDic = CommonMethod.GetSysCodeDictonary("ContainersType", _unity, null);
            return new List<SkuLpnSettingUsedInfoDTO>
            {
                new SkuLpnSettingUsedInfoDTO()
                {
                    LPN_CODE = _shippingContainer.SHIPPING_CONTAINER_TYPE,
                    LPN_NAME = contextDic.ContainsKey(_shippingContainer.SHIPPING_CONTAINER_TYPE)?contextDic[_shippingContainer.SHIPPING_CONTAINER_TYPE]:string.Empty,
                    IS_CONTAINER_TYPE_LPN = true,
                    LPN_QTY = 1
                }
            };
        }

        private void UpdateWaveStatus()
        {
            OutboundCommonMethod function = _unity.Resolve<OutboundCommonMethod>();
            // The task context is captured on the calling thread and applied inside the task by
            // SetTaskContext.
            var task = new TaskContext();
            WHConfigQueryDTO wh = _unity.Resolve<WHConfigQueryDTO>();
            var scopedTask = new ScopedTask(() =>
            {
                task.SetTaskContext();
                // The child container gives the background work its own work context instead of
                // sharing _unity across threads.
                using (var childScopeContext = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var newUnity = childScopeContext.WorkContext as Quantum.Framework.IWmsWorkContext;
                    foreach (var item in _pickDetailQtyDic.Keys)
                    {
                        function.UpdateWaveStatus(item, null, null, newUnity, true);
                    };
                };
            });
            // Start is not awaited, so Exceute can return before the wave statuses are updated.
            scopedTask.Start();
        }

        private void Commit()
        {
            // Staged wrapper changes are pushed into the unit of work first, then the unit of work
            // saves, then the ReadCommitted transaction commits.
            using (IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit(true);

                    transaction.Commit();
                }
                catch (Exception)
                {
                    // A failed rollback is only logged, so the original exception is the one
                    // rethrown by the bare throw, keeping its stack trace.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollBackExcetpion)
                    {
                        LogEx.LogDebug(rollBackExcetpion.Message);
                    }

                    throw;
                }
            }
        }
    }
}
