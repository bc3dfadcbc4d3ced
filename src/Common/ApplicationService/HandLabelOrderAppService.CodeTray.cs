/*
 * Handles code-tray packing for hand-label orders: adding a package, deleting packed cartons,
 * completing the order, and recording weight and volume. Each method resolves the order service,
 * takes one or two locks scoped to the warehouse, calls ProhibitCommit, initialises the service
 * with the order ID, and issues one Commit at the end. CodeTrayPackage can create the order when
 * none is loaded and the request allows it. It returns the order ID with carton details read from
 * the service after both locks are released. WeighingVolume also pushes weights to each shipping
 * packing and runs the weight processor once per packing.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Quantum.FrameWorkCore.Log;
using wmsEnum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class HandLabelOrderAppService : AppServiceBase
    {
        public HandLabelOrderAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public object CodeTrayPackage(string handLabelOrderId, PackageCodeTrayRequest request, HandLabelOrderOptions options = null)
        {
            var handLabelOrderService = Unity.Resolve<IHandLabelOrderService>();

            // The order lock is taken only when an order ID is supplied. With an empty ID the
            // handle is still opened and disposed, but Lock is skipped.
            using(var lockHandle= GetQuantumLockManager<wmsEnum.HandLabelOrderOperationDesc>("HandLabelOrderCodeTrayPackage", handLabelOrderId, null))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                if(!string.IsNullOrEmpty(handLabelOrderId))
                {
                    lockHandle.Lock();
                }
                // The package number takes precedence over the waybill number: with PACKAGE_NO
                // empty and WAYBILL_NO "W1", the key is "W1". This inner lock is passed NoWait,
                // unlike the outer order lock.
                var lockCode = !string.IsNullOrEmpty(request.PACKAGE_NO) ? request.PACKAGE_NO : request.WAYBILL_NO; // 相同单号不能同时打包，别的单号可以
                using (var lockHandle2 = GetQuantumLockManager<wmsEnum.HandLabelOrderOperationDesc>("HandLabelOrderCodeTrayPackageNo", lockCode, null, LockCondition.NoWait))
                {
                    lockHandle2.SetWhId(CommonMethod.GetWhGid(Unity));
                    lockHandle2.Lock();
                    UnitOfWorkWrap.ProhibitCommit();

                    // SetOptions, Init and SetPackingRequest run in this order before Order is
                    // checked.
                    handLabelOrderService.SetOptions(options);
                    handLabelOrderService.Init(handLabelOrderId);
                    handLabelOrderService.SetPackingRequest(request);
                    // When no order is loaded and IS_AUTO_CREATE is set, Create returns the new
                    // ID. That ID replaces the local variable, so the returned Id is the created
                    // one, and it is copied into the request before PackageCodeTray runs.
                    if (handLabelOrderService.Order == null && request.IS_AUTO_CREATE)
                    {
                        handLabelOrderId = handLabelOrderService.Create(handLabelOrderId, request);
                        request.HANDLABEL_ID = handLabelOrderId; // 设置单号
                    }
                    handLabelOrderService.PackageCodeTray(request);
                    Commit();
                }
            }
            
            // The result is built after both locks are disposed. It reads IsCartonNo and
            // PackDetail from the state the service holds after PackageCodeTray.
            return new
            {
                Id = handLabelOrderId,
                IsCartonNo = handLabelOrderService.IsCartonNo,
                CartonNo = handLabelOrderService.PackDetail.CARTON_NO, // 打包的箱号（多次扫描箱号变化便于打印）
            };
        }

        /// <summary>
        /// Removes the given cartons under the same lock name and key that CodeTrayPackage uses for
        /// an order, then returns the order ID unchanged.
        /// </summary>
        public string DeleteCodeTrayPackage(string handLabelOrderId, List<string> cartonNos)
        {
            var handLabelOrderService = Unity.Resolve<IHandLabelOrderService>();

            using (var lockHandle = GetQuantumLockManager<wmsEnum.HandLabelOrderOperationDesc>("HandLabelOrderCodeTrayPackage", handLabelOrderId, null))
            {
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                handLabelOrderService.Init(handLabelOrderId);
                handLabelOrderService.DeleteCodeTrayPackages(cartonNos);
                Commit();
            }

            return handLabelOrderId;
        }

        public void CodeTrayComplete(string handLabelOrderId)
        {
            var handLabelOrderService = Unity.Resolve<IHandLabelOrderService>();

            // Completion first takes the packing lock key with NoWait and SetRelatedCondition. It
            // then takes a separate completion lock on the same ID, also NoWait, and both are
            // locked before ProhibitCommit.
            using (var lockHandle = GetQuantumLockManager<wmsEnum.HandLabelOrderOperationDesc>("HandLabelOrderCodeTrayPackage", handLabelOrderId, null,LockCondition.NoWait))
            {
                lockHandle.SetRelatedCondition();
                lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                lockHandle.Lock();

                using (var lockHandle2 = GetQuantumLockManager<wmsEnum.HandLabelOrderOperationDesc>("HandLabelOrderCodeTrayComplete", handLabelOrderId, null,LockCondition.NoWait))
                {
                    lockHandle2.SetWhId(CommonMethod.GetWhGid(Unity));
                    lockHandle2.Lock();
                    UnitOfWorkWrap.ProhibitCommit();
                    handLabelOrderService.Init(handLabelOrderId);
                    handLabelOrderService.CodeTrayComplete(handLabelOrderId);
                    Commit();
                }
            }
        }

        /// <summary>
        /// 拣货单称重量方
        /// </summary>
        /// <param name="handLabelId"></param>
        /// <param name="weighingVolumeDTO"></param> 
        public void WeighingVolume(string handLabelId, WeighingVolumeDTO weighingVolumeDTO)
        {
            try
            {
                using (var lockHandle = GetQuantumLockManager("HandLabelWeighingVolume", handLabelId))
                {
                    lockHandle.SetWhId(CommonMethod.GetWhGid(Unity));
                    lockHandle.Lock();
                    UnitOfWorkWrap.ProhibitCommit();
                    var shippingWeightService = Unity.Resolve<ShippingWeightService>();
                    var weightProcessor = Unity.Resolve<WeightProcessor>();
                    // Auto-commit is switched off on the weight processor so that its work is left
                    // to the single Commit at the end.
                    weightProcessor.SetIsAutoCommit(false);
                    weightProcessor.IsUsedNewUpdateOrder = true;
                    var handLabelService = Unity.Resolve<IHandLabelOrderService>();

                    handLabelService.Init(handLabelId);
                    // Weight and Volume update the hand-label order first. The packing details
                    // read afterwards are grouped by SHIPPING_PACKING_ID.
                    handLabelService.Weight(weighingVolumeDTO.WEIGHT);
                    handLabelService.Volume(weighingVolumeDTO);
                    // IsAllowWeightZero is set before any packing is weighed, so the option
                    // applies to every Weight call below.
                    shippingWeightService.SetOptions(new WeightOptions()
                    {
                        IsAllowWeightZero = true
                    });
                    var weights = handLabelService.GetShippingPackingDetails().GroupBy(x => x.SHIPPING_PACKING_ID);
                    // For each packing group, Init loads that packing, then each detail is set as
                    // Detail and weighed by carton number with IsAdjustWeight. The processor then
                    // runs once for that packing's shipping order. Example: packings P1 with 2
                    // cartons and P2 with 1 carton give three Weight calls and two Exceute calls.
                    foreach (var items in weights)
                    {
                        shippingWeightService.Init(items.Key);
                        foreach (var item in items)
                        {
                            shippingWeightService.Detail = item;
                            shippingWeightService.Weight(item.CARTON_NO, new DTO.Api.Request.OutReviewWeightInfoRequestDTO
                            {
                                IsAdjustWeight = true
                            });
                        }
                        weightProcessor.Exceute(shippingWeightService.Order.SHIPPING_ORDER_ID);
                    }
                    Commit();
                }
            }
            catch (Exception e)
            {
                e.LogFullException($"{handLabelId}称重量方失败:");
                throw;
            }
        }
    }
}
