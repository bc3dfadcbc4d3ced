/*
 * Reviews outbound shipping containers in bulk, in two ways. AllPcReviewNew first rejects the
 * whole batch if any container's pick counter is above zero. It then locks every container and
 * reviews them all. A single commit follows, then one review event. AllPcReview loads the same
 * data but reviews each container under its own lock, commits it and sends its event, and records
 * a result per container instead of throwing. Both methods share one ShippingContainerService
 * instance. The cache is set on it once, and its per-container data is replaced by SetData,
 * SetContainerDetail and SetContainerStatus before each review call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using AutoMapper;
using FluentFTP;
using Nest;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configuration.HttpApi.Client;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CreateNo;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.StatusAndButton;
using SCM.WMS7.Service.Container;
using SCM.WMS7.Service.EventCode;
using SCM.WMS7.Service.Excel;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.External;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Configration.HttpApi.Client;
using SCM.Contract.ConvertValue.HttpApi.Client;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.Cloud;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.DTO.Query.SearchHelper;
using System.Xml.Serialization;
using SCM.WMS7.DTO.Other;
using QuantumAtomicCacheManagerProxy = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy;
using QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Outbound.Pick;
using SCM.WMS7.Service.Outbound.PrintRS;
using System.Transactions;
using SCM.WMS7.Service.Extensions;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Api.DM;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Builds a new ShippingContainerService on the injected container and returns its edit DTO
        /// for the given container id.
        /// </summary>
        public ShippingContainerEditDTO GetShippingContainer(string shippingContainerId)
        {
            var serv = new ShippingContainerService(unity);
            return serv.GetContainer(shippingContainerId);
        }

        /// <summary>
        /// Returns failure entries for part-picked containers that are not fully picked. Otherwise
        /// it returns one success entry without a DATA_ID. It throws if any container is still
        /// being picked.
        /// </summary>
        public List<SyncResult> AllPcReviewNew(List<string> shippingContainerIds, string isflg, string lpnNo = null,
            string isProcessSampling = Yn.Y, bool isUpdateStatus = true)
        {
            var results = new List<SyncResult>();

            // The pick counters are only read here, and this manager is disposed before any review
            // lock is taken. A throw at this point leaves nothing changed.
            using (var locking = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick"))
            {
                locking.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var shippingContainerId in shippingContainerIds)
                {
                    // The same manager is re-pointed at each id in turn, with a 5 timeout per
                    // container.
                    locking.Init(shippingContainerId, timeOut: 5);
                    if (locking.GetAtomic() > 0)
                    {
                        throw new BusinessException(string.Concat("容器[", shippingContainerId, "]正在拣货,不能复核,请检查!").R());
                    }
                }//尽可能缩小锁的范围
            }

            // Every container is locked before any of them is reviewed, and all the locks are held
            // until the final commit and event are done. The expiry 1800000 is 30 minutes if read
            // as milliseconds.
            const string lockCondition = "ShippingContainerAllReview";
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager(lockCondition))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.SetExpireTime(1800000);
                locker.SetRelatedCondition(true);
                foreach (var shippingContainerId in shippingContainerIds)
                {
                    locker.Init(shippingContainerId);
                    locker.Lock();
                }

                var serv = new ShippingContainerService(unity);
                var pickServ = new ShippingPickService(unity);

                // Containers, details and process rows are loaded once for the whole batch and
                // filtered by container id inside the loop.
                var containers = serv.GetContainers(shippingContainerIds);
                var containerDetails = serv.GetDetailsByIds(shippingContainerIds);
                var containerStatus = serv.GetAllProcess(shippingContainerIds);

                // 调整容器状态
                if (isflg == Yn.Y)
                {
                    var includecontainers = containers.Where(x => x.STATUS == ShippingContainerStatus.PartPick);
                    List<string> ShippingContainerIds = new List<string>();
                    if (includecontainers.Any())
                    {
                        foreach (var item in includecontainers)
                        {
                            var pickids = containerDetails.Where(x => x.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).Select(x => x.PICK_ID).Distinct().ToList();
                            var skudetails = pickServ.Get(pickids);
                            var counts = skudetails.Count;

                            if (skudetails.Where(x => x.ORDER_STATUS_SC >= 30).Count() == counts)
                            {
                                ShippingContainerIds.Add(item.SHIPPING_CONTAINER_ID);
                                serv.SetShippingContainer(item);
                                serv.UpdateStatus(ShippingContainerStatus.Pick);
                            }
                            else
                            {
                                results.Add(new SyncResult { DATA_ID = item.SHIPPING_CONTAINER_ID, IS_OK = Yn.N, ERROR_MSG = "容器还未完全拣货".R() });
                            }
                        }

                        if (ShippingContainerIds.Any())
                        {
                            // Removes the failed containers' containers, details and process rows;
                            // process rows are matched by ORDER_ID.
                            containers = containers.Where(x => !results.Any(r => r.DATA_ID == x.SHIPPING_CONTAINER_ID)).ToList();
                            containerDetails = containerDetails.Where(x => !results.Any(r => r.DATA_ID == x.SHIPPING_CONTAINER_ID)).ToList();
                            containerStatus = containerStatus.Where(x => !results.Any(r => r.DATA_ID == x.ORDER_ID)).ToList();
                        }
                    }

                    // Any failure ends the call here, so a single unpicked container stops the
                    // whole batch. The empty-data check only runs on the isflg Y path.
                    if (!containers.Any()
                        || !containerDetails.Any()
                        || results.Any())
                    {
                        return results;
                    }
                }

                // 翻译缓存
                var owners = containerDetails.Select(n => n.OWNER_ID).Distinct().ToArray();
                var cachedInfo = unity.Resolve<CacheOwnerInfo>();
                cachedInfo.AddOwners(owners, false);
                // 包装缓存
                var packIds = new List<string>();
                foreach (var skus in containerDetails.GroupBy(n => n.OWNER_ID))
                {
                    cachedInfo.AddSkus(skus.Key, skus.Select(n => n.SKU_ID).Distinct().ToArray());
                    packIds.AddRange(cachedInfo.GetSkus(skus.Key).Select(s => s.PACK_ID).Distinct().ToList());
                }
                var packAdapt = unity.Resolve<ISkuPackService>();
                packAdapt.Register2(packIds);

                // 设置缓存
                serv.SetCacheData(cachedInfo, skuPackService: packAdapt);

                serv.SetIsAllContainerDetails(true);

                // 循环处理容器的复核
                foreach (var shippingContainerId in shippingContainerIds)
                {
                    var container = containers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);
                    serv.SetData(shippingContainerId, order: container);
                    serv.SetContainerDetail(containerDetails.Where(n => n.SHIPPING_CONTAINER_ID == shippingContainerId).ToList());
                    serv.SetContainerStatus(containerStatus.Where(n => n.ORDER_ID == shippingContainerId).ToList());

                    // 设置Lpn
                    if (!string.IsNullOrEmpty(lpnNo))
                    {
                        // Here the LPN is updated with Yn.N; the per-container method passes Yn.Y.
                        serv.UpdateLpn(lpnNo, Yn.N);
                    }

                    // 复核
                    serv.AllPcReview(isflg, isProcessSampling, Yn.N, isUpdateStatus);
                }
                // One commit covers every container. A review that throws skips the commit and the
                // event, and the using blocks still release the locks.
                _unitofWork.Commit(true);


                // 发送容器复核事件
                serv.SendReviewMessage(containers);

                // The success entry has no DATA_ID because it stands for the whole batch.
                results.Add(new SyncResult { IS_OK = Yn.Y, ERROR_MSG = "复核成功".R() });
            }

            return results;

        }

        /// <summary>
        /// Returns one entry per container whose lock section was reached, with IS_OK Y or N. On
        /// the isflg Y path, a not-fully-picked container instead returns only the failure list
        /// before any review runs.
        /// </summary>
        public List<SyncResult> AllPcReview(List<string> shippingContainerIds, string isflg, string lpnNo = null,
            string isProcessSampling = Yn.Y, bool isUpdateStatus = true, string udf4 = null, bool isCheckQty = true)
        {
            var results = new List<SyncResult>();
            // This unit of work is committed once per container, so containers reviewed earlier
            // stay committed if a later one fails.
            var unitOfWork = unity.Resolve<WMSUnitOfWork>();
            var serv = new ShippingContainerService(unity);
            var pickServ = new ShippingPickService(unity);

            #region [出库容器复核逻辑]
            var whConfigService = unity.Resolve<WHConfigQueryDTO>();
            // Logs a begin event with the comma-joined container ids and the warehouse from the
            // resolved config.
            unity.Resolve<MessageTool>().SendBeginEventLog(StandardPreEventCode.OUT_PRE_CONTAINER_ONE_KEY_REVIEW.GetDescription(), new { ShippingContainerIds = string.Join(",", shippingContainerIds), WH_GID = whConfigService.WH_GID }, null);
            // 获取容器信息
            var containers = serv.GetContainers(shippingContainerIds);
            var containerDetails = serv.GetDetailsByIds(shippingContainerIds);
            var containerStatus = serv.GetAllProcess(shippingContainerIds);

            // 调整容器状态
            if (isflg == Yn.Y)
            {
                #region [获取状态=部分拣货完全容器]
                // Same promotion rule as the batch method: a part-picked container moves to Pick
                // only when all its pick rows are at ORDER_STATUS_SC 30 or above. Here, though,
                // the pick-in-progress check only comes later, per container.
                var includecontainers = containers.Where(x => x.STATUS == ShippingContainerStatus.PartPick);//部分拣货的容器
                List<string> ShippingContainerIds = new List<string>();
                if (includecontainers.Any())
                {
                    foreach (var item in includecontainers)
                    {
                        var pickids = containerDetails.Where(x => x.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).Select(x => x.PICK_ID).Distinct().ToList();
                        var skudetails = pickServ.Get(pickids);
                        var counts = skudetails.Count;
                        if (skudetails.Where(x => x.ORDER_STATUS_SC >= 30).Count() == counts)
                        {
                            ShippingContainerIds.Add(item.SHIPPING_CONTAINER_ID);
                            serv.SetShippingContainer(item);
                            serv.UpdateStatus(ShippingContainerStatus.Pick);
                        }
                        else
                        {
                            results.Add(new SyncResult { DATA_ID = item.SHIPPING_CONTAINER_ID, IS_OK = Yn.N, ERROR_MSG = "容器还未完全拣货".R() });
                        }
                    }
                    if (ShippingContainerIds.Any())
                    {
                        containers = containers.Where(x => !results.Any(r => r.DATA_ID == x.SHIPPING_CONTAINER_ID)).ToList();
                        containerDetails = containerDetails.Where(x => !results.Any(r => r.DATA_ID == x.SHIPPING_CONTAINER_ID)).ToList();
                        containerStatus = containerStatus.Where(x => !results.Any(r => r.DATA_ID == x.ORDER_ID)).ToList();
                    }
                }
                #endregion



                // Any not-fully-picked container stops the call before any review or commit in
                // this method.
                if (!containers.Any()
                    || !containerDetails.Any()
                    || results.Any())
                {
                    return results;
                }

            }
            #endregion

            // 翻译缓存
            var owners = containerDetails.Select(n => n.OWNER_ID).Distinct().ToArray();
            var cachedInfo = unity.Resolve<CacheOwnerInfo>();
            cachedInfo.AddOwners(owners, false);
            // 包装缓存
            var packIds = new List<string>();
            foreach (var skus in containerDetails.GroupBy(n => n.OWNER_ID))
            {
                cachedInfo.AddSkus(skus.Key, skus.Select(n => n.SKU_ID).Distinct().ToArray());
                packIds.AddRange(cachedInfo.GetSkus(skus.Key).Select(s => s.PACK_ID).Distinct().ToList());
            }
            var packAdapt = unity.Resolve<ISkuPackService>();
            packAdapt.Register2(packIds);

            // 设置缓存
            serv.SetCacheData(cachedInfo, skuPackService: packAdapt);
            // The udf4 value is set once on the shared service and applies to every container
            // reviewed below.
            serv.SetUdf4(udf4);

            foreach (var shippingContainerId in shippingContainerIds)
            {
                // A pick counter above zero records a failure, and continue skips locking and
                // review for that container only; the others go on.
                using (var locking = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId))
                {
                    locking.Init(shippingContainerId, timeOut: 5);
                    locking.SetWhId(CommonMethod.GetWhGid(unity));
                    if (locking.GetAtomic() > 0)
                    {
                        results.Add(new SyncResult { DATA_ID = shippingContainerId, IS_OK = Yn.N, ERROR_MSG = "WebApiService_000228".R() });
                        continue;
                    }
                }

                const string lockCondition = "ShippingContainerAllReview";
                // The lock covers only this container and is released when the using block ends.
                // Lock() sits inside the try, so a failed lock is recorded as this container's
                // failure rather than stopping the loop.
                using (var locker = QuantumLockManagerProxy.GetQuantumLockManager(lockCondition, shippingContainerId))
                {
                    try
                    {
                        locker.SetWhId(CommonMethod.GetWhGid(unity));
                        locker.SetRelatedCondition(true);
                        locker.Lock();

                        // 循环处理容器的复核
                        var container = containers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);

                        serv.SetData(shippingContainerId, order: container);

                        #region [增加过滤复核数量=0的明细]
                        // Keeps only this container's details where CommonMethod.GetDecReduce of
                        // SCONTAINER_QTY and REVIEW_QTY is above zero. Details with zero or less
                        // are not passed to the review.
                        var cds = containerDetails.Where(n => n.SHIPPING_CONTAINER_ID == shippingContainerId
                        && CommonMethod.GetDecReduce(new decimal?[] { n.SCONTAINER_QTY, n.REVIEW_QTY }) > 0).ToList();
                        serv.SetContainerDetail(cds);
                        #endregion

                        serv.SetContainerStatus(containerStatus.Where(n => n.ORDER_ID == shippingContainerId).ToList());

                        // 设置Lpn
                        if (!string.IsNullOrEmpty(lpnNo))
                        {
                            // Here the LPN is updated with Yn.Y, unlike the Yn.N in
                            // AllPcReviewNew.
                            serv.UpdateLpn(lpnNo, Yn.Y);
                        }

                        // 复核
                        serv.AllPcReview(isflg, isProcessSampling, Yn.N, isUpdateStatus, isCheckQty);
                        // Commits before the event is sent, so the review event goes out only for
                        // a container whose commit succeeded.
                        unitOfWork.Commit();

                        // 发送容器复核事件
                        serv.SendReviewMessage(new List<shipping_container> { container });
                        // A success entry carries the container id and an empty message.
                        results.Add(new SyncResult { DATA_ID = shippingContainerId, IS_OK = Yn.Y, ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // The full exception is logged as JSON, but only its Message goes into the
                        // result.
                        LogEx.LogInfo("容器[" + shippingContainerId + "]" + "一键复核异常[" + JsonConvert.JsonSerializer(ex) + "]");
                        results.Add(new SyncResult { DATA_ID = shippingContainerId, IS_OK = Yn.N, ERROR_MSG = ex.Message });
                    }
                }
            }
            // Containers skipped because picking was still running appear in the list as failures
            // with the WebApiService_000228 message key.
            return results;
        }

    }
}
