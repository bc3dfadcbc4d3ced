/*
 * Exposes shipping-container operations on the base-info service: creating a container and picking
 * SKUs into it, picking into an existing container, searching containers and listing or
 * summarising their details. Each method builds a fresh ShippingContainerService over the shared
 * unity container, configures it with setters, then calls Create, Pick, Search or a detail lookup.
 * The picking paths wrap their writes in a ReadCommitted transaction on the scmwms context, and
 * they start background ScopedTask work only after commit. The single-pick path also takes named
 * distributed locks keyed on the container id before and around that transaction.
 */
using SCM.WMS7.DTO;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService:Quantum.FrameWorkCore.BaseClass.Service.BaseService,IBaseInfoService, IInternalBaseInfoService
	{
        /// <summary>
        /// Creates or reuses a container from the given ids, then picks every entry of pickSkus
        /// into it inside one transaction, and returns the container id the service ends up
        /// holding. After commit, each wave touched by the picks gets its status refreshed on a
        /// background task with its own child container.
        /// </summary>
        public string ShippingContainerPickForBatch(string customerId, string shippingContainerId, string lpnId, string containerType, string pickMode, List<ShippingContainerPickSkuDTO> pickSkus, bool onlyAttach, bool isSplitSurplusPickDetail)
        {
            var service = new ShippingContainerService(unity);
            // Must be set before Create and Pick so that both calls run in attach-only mode.
            if (onlyAttach)
            {
                service.OnlyAttachContainer();
            }

            using (var transaction = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    var waveids = new List<string>();
                    //创建出库容器
                    var editDto = GetShippingContainerEditDto(customerId, shippingContainerId, lpnId, containerType, pickMode);
                    // The second argument is true only when the caller supplied a container id,
                    // and the returned id replaces the local variable so later SetData calls
                    // target the container actually created or found.
                    shippingContainerId = service.Create(editDto, !string.IsNullOrWhiteSpace(shippingContainerId), false);

                    // Auto-creation is switched off after the explicit Create, so the picks below
                    // do not make further containers.
                    service.SetAutoCreate(false);
                    //出库容器拣货
                    foreach (var item in pickSkus)
                    {
                        // SetData is repeated for every SKU, so each Pick starts from the same
                        // container and customer.
                        service.SetData(shippingContainerId, customerId);

                        service.Pick(item, isSplitSurplusPickDetail);
                        // Wave ids are grouped per pick, but waveids is appended once per SKU, so
                        // a wave used by two SKUs is listed twice and updated twice.
                        var usedWaveIds = service.PickUsedShippingOrders.Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).GroupBy(n => n.WAVE_ID);
                        if (usedWaveIds.Any())
                        {
                            waveids.AddRange(usedWaveIds.Select(s => s.Key).ToList());
                        }
                    }

                    // Commit happens before the wave-status task starts, so that task reads
                    // committed pick data from its own scope.
                    transaction.Commit();

                    // The task context and warehouse config are captured here on the calling
                    // thread, because the background lambda restores them before resolving
                    // services.
                    var task = new TaskContext();
                    var wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();

                    new ScopedTask(() =>
                    {
                        task.SetTaskContext();
                        // The child container gives the background work its own scoped services,
                        // separate from the request's unit of work.
                        using (var scope = Tools.UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var scopedUnity = scope.WorkContext as IWmsWorkContext;
                            var outCommon = scopedUnity.Resolve<Service.Outbound.OutboundCommonMethod>();
                            try
                            {
                                foreach (var it in waveids)
                                {
                                    // Exceptions from these updates are caught and discarded
                                    // below, so a failed wave refresh never reaches the caller or
                                    // undoes the committed picks.
                                    outCommon.UpdateWaveStatus(null, it, null, scopedUnity, true);
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }).Start();

                    // Reads the id from the service's order, which is the container Create
                    // returned, not necessarily the id passed in.
                    return service.Order.SHIPPING_CONTAINER_ID;
                }
                catch (Exception ex)
                {
                    // Any failure in creation or any pick rolls back every pick in the batch, and
                    // the exception is rethrown.
                    transaction.Rollback();
                    throw ex;
                }
            }
        }


        /// <summary>
        /// Loads the customer first and throws a BusinessException if it does not exist. Otherwise
        /// it returns a DTO in New status with EDI creation mode, carrying the caller's ids, the
        /// container type and the pick mode.
        /// </summary>
        private ShippingContainerEditDTO GetShippingContainerEditDto(string customerId, string shippingContainerId, string lpnId, string containerType, string pickMode)
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var customer = crudRepository.GetByID<Model.Models.customer>(customerId);
            if (customer == null)
            {
                throw new BusinessException(C.R($"客户{customerId}不存在"));
            }

            var editDto = new ShippingContainerEditDTO

            {
                SHIPPING_CONTAINER_ID = shippingContainerId,
                CUSTOMER_ID = customerId,
                CUSTOMER_NAME = customer?.CUSTOMER_NAME,
                LPN_NO = lpnId,
                SHIPPING_CONTAINER_TYPE = containerType,
                PICK_MODE = pickMode,
                STATUS = SCM.WMS7.DTO.Enum.ShippingContainerStatus.New,
                CONTAINER_CREATION_MODE=SCM.WMS7.DTO.Enum.ShippingContainerCreateMode.EDI
            };

            return editDto;
        }

        /// <summary>
        /// Picks one SKU into an existing container. Picking is restricted to the wave's shipping
        /// orders, or to the single shippingOrderId when no wave is given. The pick and its
        /// operation log are written in one transaction under a container-keyed lock and an atomic
        /// cache counter.
        /// </summary>
        public void ShippingContainerPick(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, bool onlyAttach, bool isMerge = false, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPickDetailPostAction = null, string capsCaseNo = null, string capsCaseType = null, IValidation customizedValidation = null, string shippingOrderId = null, ShippingOrderOptions options = null, ShippingContainerEditDTO container = null, decimal weight = 0)
        {
            #region 加锁

            // Takes the ShippingContainerAllReview lock for this container with one retry and a 10
            // expiry. The using block ends right after Lock(), so the manager is disposed before
            // picking starts.
            using (var manager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                manager.SetWhId(CommonMethod.GetWhGid(unity));
                manager.SetExpireTime(10);
                manager.SetRelatedCondition(true);
                //针对出库容器加锁
                manager.Lock();
            }
            #endregion

            #region 分批拣货
            if (options == null)
            {
                // Null options become a default instance, so SetOptions always receives an object.
                options = new ShippingOrderOptions();
            }
            var service = new ShippingContainerService(unity);
            service.SetData(shippingContainerId, customerId, null, capsCaseType, capsCaseNo);
            service.SetOptions(options);

            // A wave id takes precedence. When both are given, shippingOrderId is ignored and all
            // orders in the wave become pick candidates.
            if (!string.IsNullOrEmpty(waveId))
            {
                List<string> pickShippingOrderIds = unity.Resolve<IShippingWaveService>().GetDetails(waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
                service.SetPickShippingOrderIds(pickShippingOrderIds);
            }
            else if (!string.IsNullOrEmpty(shippingOrderId))
            {
                service.SetPickShippingOrderIds(new List<string> { shippingOrderId });
            }

            if (onlyAttach)
            {
                service.OnlyAttachContainer();
            }
            if (isMerge)//合并明细行
            {
                service.MergeDetail(isMerge);
            }

            // Builds the lock description from the LPNs, e.g. LPN "A1" and ToLPN "B2" give
            // "LPN:A1,ToLPN:B2,". It stays empty when pickSku is null or both are blank.
            string detailInfo = string.Empty;

            if (pickSku != null)
            {
                if (!string.IsNullOrEmpty(pickSku.LPN))
                {
                    detailInfo = detailInfo + "LPN:" + pickSku.LPN + ",";
                }
                if (!string.IsNullOrEmpty(pickSku.ToLPN))
                {
                    detailInfo = detailInfo + "ToLPN:" + pickSku.ToLPN + ",";
                }
            }

            #region 加锁

            // The ShippingContainerPick lock retries three times and is tagged with the SKU, order
            // and LPN details.
            using (var manager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingContainerId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, pickSku?.SkuId, shippingOrderId, detailInfo))
            {
                manager.SetWhId(CommonMethod.GetWhGid(unity));
                // With no container id, no container lock is taken, and the pick proceeds under
                // the cache manager and transaction alone.
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    //针对出库容器加锁
                    manager.Lock();
                }

                #region 分布加锁
                using (var cacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId, null, 10, true))
                {
                    using (var transaction = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The cache entry is initialised for this container, scoped to the
                            // warehouse, and incremented before any pick data is written, all
                            // inside the try so a failure here also rolls back.
                            cacheManager.Init(shippingContainerId, null, 5);
                            cacheManager.SetWhId(CommonMethod.GetWhGid(unity));
                            cacheManager.Increment();

                            // Extension info and weight are applied only when supplied; a weight
                            // of zero or less leaves the service's weight unset.
                            if (container != null)
                            {
                                service.SetExtendInfo(container);
                            }
                            if(weight>0)
                            {
                                service.SetWeight(weight);
                            }

                            service.Pick(pickSku, isSplitSurplusPickDetail, splitPickDetailPostAction, customizedValidation);

                            var operationService = unity.Resolve<IShippingOperationService>();
                            // Logs one operation record against the container, using the
                            // attach-only message text when onlyAttach is true and the other text
                            // otherwise.
                            operationService.AddOperationInfoNew(new List<string> { shippingContainerId }, string.Empty, "WebApiService_000229", "{1}", onlyAttach ? C.R("WebApiService_000246") : C.R("WebApiService_000247"), "SHIPPING_CONTAINER", CommonMethod.GetWhGid(unity));
                            operationService.InsertOperation();

                            // The operation log commits in the same transaction as the pick, so a
                            // failed log insert also undoes the pick.
                            transaction.Commit();


                            // After commit, the background task only re-establishes the warehouse
                            // task context and does no further work.
                            var task = new TaskContextWithWh(unity);
                            new ScopedTask(() =>
                            {
                                task.SetTaskContext();
                            }).Start();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            throw ex;
                        }
                    }
                }
                #endregion
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// Searches containers whose id is in the list, with the page size equal to the list count
        /// so every match can come back. The customer filter is added only when customerId is
        /// non-empty, and a null list throws when Count is read.
        /// </summary>
        public List<ShippingContainerQueryDTO> SearchShippingContainers(string customerId, List<string> shippingContainerIds)
        {
            var service = new ShippingContainerService(unity);
            var parameters = CommonMethod.BuildSearchParameters(shippingContainerIds.Count, new ConditionItem
            {
                Field = "SHIPPING_CONTAINER_ID",
                Method = QueryMethod.In,
                Value = shippingContainerIds,
            });
            if (!string.IsNullOrEmpty(customerId))
            {
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CUSTOMER_ID",
                    Value = customerId
                });
            }

            return service.Search(parameters);
        }

        /// <summary>
        /// Returns the first matching container or null. A container id takes priority over an LPN.
        /// An LPN search is limited to containers in New or Pick status, and a BusinessException is
        /// thrown when both are blank.
        /// </summary>
        public ShippingContainerQueryDTO SearchShippingContainer(string customerId, string shippingContainerId, bool includePickedCase, string lpnId = null)
        {
            var service = new ShippingContainerService(unity);

            SearchParameters parameters;
            if (!string.IsNullOrWhiteSpace(shippingContainerId))
            {
                parameters = CommonMethod.BuildSearchParameters(1, new ConditionItem
                {
                    Field = "SHIPPING_CONTAINER_ID",
                    Value = shippingContainerId
                });
            }
            else if (!string.IsNullOrWhiteSpace(lpnId))
            {
                parameters = CommonMethod.BuildSearchParameters(1, new ConditionItem
                {
                    Field = "LPN_NO",
                    Value = lpnId
                });
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "STATUS",
                    Method = QueryMethod.In,
                    Value = new int[]
                    {
                        SCM.WMS7.DTO.Enum.ShippingContainerStatus.New,
                        SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick
                    }
                });
            }
            else
            {
                throw new BusinessException(C.R("容器号或托盘号不能为空"));
            }

            if (!string.IsNullOrEmpty(customerId))
            {
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CUSTOMER_ID",
                    Value = customerId
                });
            }

            // FirstOrDefault keeps only one row, so for an LPN shared by several open containers
            // the choice depends on the search's ordering.
            var result = service.Search(parameters).FirstOrDefault();
            // The picked-case total is calculated only when requested and a container was found,
            // so a null result is returned unchanged.
            if (includePickedCase && result != null)
            {
                service.SetData(result.SHIPPING_CONTAINER_ID);
                result.TOTAL_PICKED_CASE_QTY = service.CalcTotalPickCase(null);
            }
            return result;
        }

        public List<ShippingContainerDetailQueryDTO> GetShippingContainerDetails(List<string> shippingContainerIds)
        {
            var service = new ShippingContainerService(unity);
            // int.MaxValue as the page size means every detail row of the listed containers is
            // returned in one call.
            var parameters = CommonMethod.BuildSearchParameters(int.MaxValue, new ConditionItem
            {
                Field = "SHIPPING_CONTAINER_ID",
                Method = QueryMethod.In,
                Value = shippingContainerIds

            });

            var itemList = service.SearchDetail(parameters);
            return itemList;
        }

        /// <summary>
        /// Groups a container's details, optionally filtered by case, by SKU and returns one row
        /// per SKU with its summed container quantity. With packLevel set, quantities are first
        /// converted into that pack level's units.
        /// </summary>
        public List<ShippingContainerDetailSummarySkuDTO> SearchShippingContainerDetailSummarySku(string shippingContainerId, string caseId, string packLevel)
        {
            var service = new ShippingContainerService(unity);
            var casedetails = Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(service.GetDetails(shippingContainerId, caseId));


            var groupedData = casedetails.GroupBy(n => n.SKU_ID);
            if (!string.IsNullOrEmpty(packLevel))
            {
                foreach (var item in groupedData)
                {
                    var firstitem = item.First();
                    // The pack detail is looked up once per SKU group, using the owner of the
                    // group's first row.
                    var pack_detail = GetPackDetail(firstitem.OWNER_ID, firstitem.SKU_ID, packLevel, unity);

                    SetPackInfo(item.ToList(), pack_detail, null, unity);
                    foreach (var plist in item)
                    {
                        plist.PACK_ID = pack_detail.PACK_ID;
                        // Rows with a PACK_QTY of zero are left in base units. Otherwise
                        // quantities become pack counts, e.g. SCONTAINER_QTY 24 with PACK_QTY 12
                        // becomes 2.
                        if (plist.PACK_QTY > 0)
                        {
                            plist.SCONTAINER_QTY = plist.SCONTAINER_QTY / plist.PACK_QTY;
                            plist.REVIEW_QTY = plist.REVIEW_QTY / plist.PACK_QTY;
                        }
                    }
                }
            }

            // The same DTO objects modified above are summed here, so with packLevel set the total
            // is in packs, and the sum is cast to int.
            return groupedData.Select(n =>
            {
                var skuData = n.First();
                return new ShippingContainerDetailSummarySkuDTO
                {
                    OWNER_ID = skuData.OWNER_ID,
                    SHIPPING_CONTAINER_ID = shippingContainerId,
                    SKU_ID = skuData.SKU_ID,
                    SKU_NAME = skuData.SKU_NAME,
                    SCONTAINER_QTY = (int)n.Sum(m => m.SCONTAINER_QTY.GetValueOrDefault()),
                };
            }).ToList();
        }
    }
}
