/*
 * Packs shipping-order pick details into LPN-labelled shipping containers, moves one SKU's
 * inventory to a target location through inventory-move orders, and creates a set of
 * equal-quantity containers for one SKU that are reviewed and added to a load order. Each method
 * resolves its services from unity inside the method. The order cache has to be registered with
 * the shipping order id before CheckOrderExist and GetOrder read from it. The shipping container
 * service holds a current container, which Init or CreateShippingContainer sets before Attached,
 * Pick or AllPcReview act on it. Inventory moves run while a LocStatusChange lock on the target
 * location is held.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Global;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.BaseData;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;
using SCM.WMS7.Service.Settlement;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AllService.Replenishment;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Function.PostMessageService;
using SCM.WMS7.Service.ResourceAccess;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.OutBound;
using Panda.DynamicWebApi.Attributes;
using Quantum.Infrastructure.Log;
using SCM.WMS7.Service.A1;
using System.Linq.Expressions;
using SCM.WMS7.Service.AsynOp;
using SCM.WMS7.Service.AsyncAction;
using SCM.WMS7.Service.MoveSKUService;
using SCM.WMS7.Service.InventoryChange;
using SCM.WMS7.Service.ExpressService.MasterWayBillRuleService;
using AutoMapper;
using SCM.WMS7.Service.ExpressService.BjDzd;
using System.Threading;
using SCM.WMS7.Service.ColiTagService;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Service.ExpressService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 检查目标货位是否为空
        /// </summary>
        /// <param name="toLoc"></param>
        void CheckToLocIsEmpty(string toLoc)
        {
            // The location counts as occupied if the inventory search returns any row for it,
            // whatever the quantities on that row.
            if (unity.Resolve<IInvService>().Search(CommonMethod.BuildSearchParameters(1, new ConditionItem
            {
                Field = "LOC",
                Value = toLoc,
            })).Count > 0)
            {
                throw new BusinessException(C.R($"{C.R("LOC")}[{toLoc}]不是空货位"));
            }
        }


        /// <summary>
        /// 将出货单的明细包装到指定的箱中,返回箱号
        /// </summary>
        string AttachedPacking(string customerId, string lpnNo, string shippingOrderId,
            List<SCM.WMS7.Model.Models.shipping_pick_detail> pickDetails)
        {
            var Service = unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerService>();
            var containerService = unity.Resolve<ContainerService>();
            var data = unity.Resolve<CacheShippingOrderRelatedData>();
            // The cache is registered with the order id and the LPN is loaded into
            // containerService before the order check, because CheckOrderExist and GetOrder read
            // the registered order.
            data.Register(shippingOrderId);
            containerService.Init(lpnNo);
            CheckOrderExist(data);
            var ExpOrder = data.GetOrder();
            ShippingContainerQueryDTO container = null;
            string resultShippingContainerId = null;

            // Only this customer's containers on this LPN are fetched, and only those in New,
            // Review, PartPick or Pick status.
            var entities = Service.Search(CommonMethod.BuildSearchParameters(1,
                new ConditionItem { Field = "CUSTOMER_ID", Value = customerId },
                new ConditionItem { Field = "STATUS", Method = QueryMethod.In, Value = new[] { ShippingContainerStatus.New, ShippingContainerStatus.Review, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick } },
                new ConditionItem { Field = "LPN_NO", Value = lpnNo }));

            // If the LPN has no open container, a new one is created. Its UDF1 holds the order's
            // external order id and it records the LPN, so the LPN is first checked through
            // CheckExist.
            if (!entities.Any() || entities.All(n => n.STATUS == ShippingContainerStatus.Shipped))
            {
                containerService.CheckExist();
                var createDto = new ShippingContainerEditDTO()
                {
                    SCONTAINER_UDF1 = ExpOrder.EXTERNAL_ORDER_ID,
                    LPN_NO = lpnNo
                };
                resultShippingContainerId = CreateShippingContainer(ShippingContainerPickMode.RFPick, data, Service, createDto);
                // The newly created container goes through PartPick before the pick details are
                // attached below.
                Service.PartPick();
            }
            else if (entities.Any(n => n.STATUS == ShippingContainerStatus.Review))
            {
                // A Review container on this LPN has been picked but not shipped. Its id is read
                // only so the exception can name it, so nothing is attached.
                resultShippingContainerId = entities.First(n => n.STATUS == ShippingContainerStatus.Review).SHIPPING_CONTAINER_ID;
                throw new BusinessException(string.Format(C.R("{0}[{1}]对应的{2}[{3}],已拣货未发货"),
                                   C.R("LPN_NO"), lpnNo, C.R("SHIPPING_CONTAINER_ID"), resultShippingContainerId));
            }
            else
            {
                // Otherwise the first open container in New, PartPick or Pick status is reused.
                // Init loads it with its own customer id, so the Attached call below acts on it.
                container = entities.First(n => n.STATUS == ShippingContainerStatus.PartPick || n.STATUS == ShippingContainerStatus.New || n.STATUS == ShippingContainerStatus.Pick);
                resultShippingContainerId = container.SHIPPING_CONTAINER_ID;
                Service.Init(resultShippingContainerId, container.CUSTOMER_ID);
            }

            // Whichever container was created or initialised above receives the pick details. The
            // second argument is passed as false.
            Service.Attached(pickDetails, false);

            return resultShippingContainerId;
        }

        /// <summary>
        /// 将出货单的明细包装到指定的箱中并自动复核
        /// </summary>
        void AttachedPackingAndAutoReviewed(string lpnNo, string shippingOrderId,
            List<SCM.WMS7.Model.Models.shipping_pick_detail> pickDetails, bool isPickedCompleted, string locConverge = null)
        {
            var shippingContainerService = unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerService>();
            var containerService = unity.Resolve<ContainerService>();
            var cacheShippingOrder = unity.Resolve<CacheShippingOrderRelatedData>();

            cacheShippingOrder.Register(shippingOrderId);
            containerService.Init(lpnNo);
            CheckOrderExist(cacheShippingOrder);
            var shippingOrder = cacheShippingOrder.GetOrder();

            // Unlike AttachedPacking, this search ignores the customer and also accepts PartReview
            // and Review containers. Only the first match is used.
            var firstContainer = shippingContainerService.Search(CommonMethod.BuildSearchParameters(1,
                new ConditionItem { Field = "STATUS", Method = QueryMethod.In, Value = new[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview, ShippingContainerStatus.Review } },
                new ConditionItem { Field = "LPN_NO", Value = lpnNo })).FirstOrDefault();

            string resultShippingContainerId = null;
            if (firstContainer != null)
            {
                resultShippingContainerId = firstContainer.SHIPPING_CONTAINER_ID;
                //检查箱对应订单是否唯一
                var containerOrders = shippingContainerService.GetShippingOrderIds(resultShippingContainerId);
                // A container may carry only the current order. For example, with current order A,
                // linked orders [A] or none pass, while [B] or [A, B] throw.
                if (containerOrders.Count > 0)
                {
                    if (containerOrders.Count > 1 || containerOrders.First() != shippingOrder.SHIPPING_ORDER_ID)
                        throw new BusinessException(string.Format(C.R("{0}[{1}]对应的{2}[{3}]订单[{4}]和当前订单[{5}]不唯一"),
                            C.R("LPN_NO"), lpnNo, C.R("SHIPPING_CONTAINER_ID"), resultShippingContainerId, containerOrders.Plain(), shippingOrder.SHIPPING_ORDER_ID));
                }
                // The existing container is loaded with its own customer id so the status change
                // and the attach below act on it.
                shippingContainerService.Init(firstContainer.SHIPPING_CONTAINER_ID, firstContainer.CUSTOMER_ID);
            }
            else
            {
                containerService.CheckExist();
                var createDto = new ShippingContainerEditDTO()
                {
                    SCONTAINER_UDF1 = shippingOrder.EXTERNAL_ORDER_ID,
                    LPN_NO = lpnNo,
                    LOC_CONVERGE = locConverge
                };
                // A new container takes the optional convergence location, which stays null when
                // the caller omits it.
                resultShippingContainerId = CreateShippingContainer(ShippingContainerPickMode.RFPick, cacheShippingOrder, shippingContainerService, createDto);
            }
            //箱已拣货
            shippingContainerService.SetOperationStatus(ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview, ShippingContainerStatus.Review);
            // The pick details are attached after the operation status is set, using the same
            // false flag as AttachedPacking.
            shippingContainerService.Attached(pickDetails, false);

            //检查出货订单的推荐装车取消入驻仓库装车状态是否自动修改
            if (containerService.Order.CONTAINER_LOAD_STATUS_SC != ContainerLoadStatus.PartUploaded.OrdinalCode())
            {
                // The warehouse full-load step runs unless the order's load status code is already
                // PartUploaded.
                containerService.FullLoadInTheWarehouse();
            }

            // Review runs only while the container status is below Review. A reused container that
            // is already Review is therefore not reviewed again.
            if (shippingContainerService.Order.STATUS < ShippingContainerStatus.Review)
            {
                shippingContainerService.AllPcReview("N", "Y", "Y");
            }
        }

        /// <summary>
        /// 库存转移到补货货位
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLocId"></param>
        /// <param name="invMoveDTO"></param>
        /// <returns></returns>
        public string InvMoveToReplenishment(string ownerId, string skuId, string toLocId, InvMoveDTO invMoveDTO)
        {
            // Returns the value from CreateAndOneClickAllocate for the first LPN inventory of the
            // SKU that can be moved to toLocId.
            var ownerCache = unity.Resolve<CacheOwnerInfo>();
            var InvMoveService = unity.Resolve<SCM.WMS7.Service.Inv.InvMoveServiceNew>();
            var locService = unity.Resolve<SCM.WMS7.Service.LocationManage.LocationService>();


            owner owner = null;
            // An empty owner id falls back to the first cached owner, and the SKU is then looked
            // up under that owner.
            if (string.IsNullOrEmpty(ownerId))
            {
                owner = ownerCache.GetFirstOwner();
            }
            else
            {
                owner = ownerCache.GetOwner(ownerId);
            }

            var sku = ownerCache.GetSku(owner.OWNER_ID, skuId);
            if (sku == null) throw new BusinessException("货品信息为空");


            // The lock key is the target location under "LocStatusChange" with the NoWait
            // condition. The using block releases it on return and on exceptions.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager =
                                                                      FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>
                                                                      ("LocStatusChange", toLocId, null,
                                                                      FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id is set on the lock manager before Lock is called.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();

                // The target location is loaded and validated while the lock is held.
                locService.Init(toLocId);
                locService.CheckIsValidLoc();

                // With no DTO supplied, a Normal move type is used. The owner id is overwritten in
                // both cases.
                if (invMoveDTO == null)
                {
                    invMoveDTO = new InvMoveDTO();
                    invMoveDTO.moveTypeSc = MoveType.Normal.ToString();
                }

                invMoveDTO.ownerid = owner.OWNER_ID;
                var allocateService = unity.Resolve<InvAllocateService>();
                allocateService.SetSku(sku);
                // Every inventory of the SKU is scanned in the order GetAllInvs returns them.
                var skuInvs = allocateService.GetAllInvs();
                foreach (var skuInv in skuInvs)
                {
                    // The first inventory that yields any LPN rows wins. Only its first LPN row is
                    // moved, and the method returns straight away.
                    var lpnInvs = allocateService.ToLpnInvs(skuInv, 1);
                    if (lpnInvs.Count > 0)
                    {
                        var lpnInv = lpnInvs.First();
                        var container = InvMoveService.GenerateByInvs(invMoveDTO, lpnInv, new InvKey { LOC = toLocId }, null, null);
                        InvMoveService.SetInvMoveInvs(lpnInv);
                        // GenerateByInvs returns a pair whose two items are passed on to create
                        // and allocate the move.
                        return InvMoveService.CreateAndOneClickAllocate(container.Item1, container.Item2);
                    }
                }
                // This is reached only when no inventory produced any LPN row.
                throw new BusinessException("无有效库存可用");
            }
        }

        /// <summary>
        /// 盘位转移
        ///  根据开发需求，需要通过后台接口，将盘位库存转移出来。入参应该是：货主+sku+目标转移货位。
        //  SKU如果在多个盘位存在，则托盘(lpn)要求传入，入参为装载的目标LPN号。
        //  需要产生出库单，返回出库单号。
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="locId"></param>
        /// <param name="lpnId"></param>
        /// <param name="invMoveDTO"></param>
        /// <returns></returns>
        public string InvMoveToReturn(string ownerId, string skuId, string locId, string lpnId, InvMoveDTO invMoveDTO)
        {
            // Moves everything on one location and LPN to an empty location chosen near the SKU's
            // zone, and returns the value from CreateAndOneClickAllocate.
            var ownerCache = unity.Resolve<CacheOwnerInfo>();
            var InvMoveService = unity.Resolve<SCM.WMS7.Service.Inv.InvMoveServiceNew>();

            owner owner = null;
            if (string.IsNullOrEmpty(ownerId))
            {
                owner = ownerCache.GetFirstOwner();
            }
            else
            {
                owner = ownerCache.GetOwner(ownerId);
            }
            // Unlike InvMoveToReplenishment, a missing owner is rejected here before the SKU
            // lookup.
            if (owner == null)
            {
                throw new BusinessException("货主信息为空");
            }
            var sku = ownerCache.GetSku(owner.OWNER_ID, skuId);
            if (sku == null) throw new BusinessException("货品信息为空");

            // All inventory rows at this location and LPN are fetched for every SKU. CheckLpnInvs
            // then rejects the set unless all of it belongs to skuId.
            var skuInvs = repo.GetByQuery<vinventory>(n => n.LOC == locId && n.LPN_ID == lpnId);

            CheckLpnInvs(skuInvs, skuId);

            // The target is chosen by GetZoneSkuNearEmptyLoc before any lock is taken. An empty
            // result stops the move.
            string toLocId = GetZoneSkuNearEmptyLoc(owner.OWNER_ID, skuId, "D");
            if (string.IsNullOrEmpty(toLocId))
                throw new BusinessException("目标货位无空货位");

            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager =
                                                                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>
                                                                   ("LocStatusChange", toLocId, null,
                                                                   FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();

                // IsHoldToLoc is set on the move service before the move is generated.
                var invMoveOptions = new InvMoveOptions
                {
                    IsHoldToLoc = true,
                };
                InvMoveService.SetOptions(invMoveOptions);

                if (invMoveDTO == null)
                {
                    invMoveDTO = new InvMoveDTO();
                    invMoveDTO.moveTypeSc = MoveType.Normal.ToString();
                }

                invMoveDTO.ownerid = owner.OWNER_ID;
                // The whole checked inventory list is moved as one batch to toLocId.
                var container = InvMoveService.GenerateByInvs(invMoveDTO, skuInvs, new InvKey { LOC = toLocId }, null, null);
                InvMoveService.SetInvMoveInvs(skuInvs);
                return InvMoveService.CreateAndOneClickAllocate(container.Item1, container.Item2);
            }
        }

        /// <summary>
        /// 检查批量移库库存
        /// </summary>
        /// <param name="skuInvs"></param>
        /// <param name="skuId"></param>
        void CheckLpnInvs(List<vinventory> skuInvs, string skuId)
        {
            // The move needs inventory, all of it free and all of one SKU. Any failure throws
            // before a move is created.
            if (skuInvs.Count == 0)
            {
                throw new BusinessException("库存为空");
            }
            // Any row whose available quantity differs from its inventory quantity blocks the
            // move. For example, INV_QTY 10 with AVAILABLE_QTY 8 throws.
            if (skuInvs.Any(n => n.AVAILABLE_QTY != n.INV_QTY))
            {
                throw new BusinessException("库存被占用");
            }

            // The distinct other SKUs found on the location are listed in the message.
            var invsSkus = skuInvs.Where(n => n.SKU_ID != skuId).Select(n => n.SKU_ID).Distinct().ToArray();
            if (invsSkus.Length > 0)
            {
                throw new BusinessException(string.Format("库存有其他货品[{0}]占用", invsSkus.Plain()));
            }
        }

        /// <summary>
        /// 创建出货箱明细
        /// </summary>
        List<Tuple<shipping_container, List<shipping_container_detail>>> ScanAndSealingPackingExt(string customerId, string shippingOrderId,
           string skuId, string containerFlag, decimal? containerWgt, decimal scontainerQty, decimal scontainerCount)
        {
            // The customer, order and SKU ids are required, and the total quantity and container
            // count must both be positive.
            if (string.IsNullOrEmpty(customerId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("CUSTOMER_ID"))));
            }

            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SHIPPING_ORDER_ID"))));
            }

            if (string.IsNullOrEmpty(skuId))
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000260"), C.R("SKU_ID"))));
            }

            if (scontainerQty <= 0)
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000268"))));
            }

            if (scontainerCount <= 0)
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000269"))));
            }
            //检查每箱数量最小单位
            CheckContainerCount(scontainerQty, scontainerCount);

            // Each container gets an equal share of the total. For example, 100 over 4 containers
            // gives 25 each. CheckContainerCount has already checked the per-container minimum
            // unit.
            var scontainerQty1 = scontainerQty / scontainerCount;
            List<Tuple<shipping_container, List<shipping_container_detail>>> result = new List<Tuple<shipping_container, List<shipping_container_detail>>>();

            var loadService = unity.Resolve<ILoadOrderService>();
            var Service = unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerService>();
            var data = unity.Resolve<CacheShippingOrderRelatedData>();
            data.Register(shippingOrderId);
            CheckOrderExist(data);

            // The load id is set on the load service before it is checked against the order and
            // before the load order is fetched or created. All new containers go onto that one
            // load order.
            SetLoadId(loadService, data, false);

            var udf = data.GetUdf();
            var parter = data.GetParter();

            List<shipping_container> containers = new List<shipping_container>();

            CheckLoadIdMatchOrder(loadService, data);
            var loadOrder = GetOrCreateLoadOrder(loadService, data);

            // Container detail dimensions are filled by this class's
            // UpdateShippingContainerDetailDimension through the service's delegate.
            Service.CustomizedDimension = UpdateShippingContainerDetailDimension;

            // The container ids are generated in one batch up front and queued, so each loop pass
            // takes the next one.
            var containeId = Service.GenerateIds(Convert.ToInt32(scontainerCount));

            Queue<string> containerIds = new Queue<string>();
            containeId.ForEach(p => containerIds.Enqueue(p));

            // Each pass creates one container, picks its share of the SKU, updates its packing
            // info and reviews it.
            for (int i = 0; i < scontainerCount; i++)
            {
                Service.SetShippingContainerId(containerIds.Dequeue());

                var shippingContainerId = CreateShippingContainer(customerId, containerFlag, containerWgt, Service, udf, parter, loadOrder);

                // The service is restricted to attaching containers only, with auto-create off and
                // picking limited to this shipping order.
                Service.Init(shippingContainerId, customerId).OnlyAttachContainer().SetAutoCreate(false)
                    .SetPickShippingOrderIds(new List<string> { shippingOrderId });

                // The per-container quantity is picked for the order's owner and the given SKU.
                Service.Pick(new ShippingContainerPickSkuDTO
                {
                    OwnerID = data.GetOrder().OWNER_ID,
                    SkuId = skuId,
                    Qty = scontainerQty1
                }, false);

                UpdatePackingInfoExt(Service, containerFlag, containerWgt);
                Service.AllPcReview("N", "Y", "Y");
                containers.Add(Service.Order);
                // The result pairs each container with its details as they stand after review.
                result.Add(new Tuple<shipping_container, List<shipping_container_detail>>(Service.Order, Service.Details));
            }
            // After the loop, all created containers are added to the load order and the shipping
            // order is recorded on it.
            loadService.Init(loadOrder.LOAD_ID);
            loadService.AddLoadLoadTransferDetail(containers);
            RecordContainerShippingOrderInfoToLoadOrder(loadService, new List<string> { shippingOrderId });
            // Everything is committed once at the end, after every container has been created and
            // added to the load.
            unitofWork.Commit();
            return result;
        }
    }
}
