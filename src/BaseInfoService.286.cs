/*
 * Handles shipping-container work: whole and mixed review, completing review, adding and removing
 * container detail lines built from pick records, updating containers from an external API, and
 * looking up a pack per SKU. Each container operation first calls SetData on a
 * ShippingContainerService with the container id and only then runs the action. Detail changes run
 * inside a database transaction on the shared _unitofWork context. That context is committed
 * twice, once after the details are added and once after the pick flags are attached, before the
 * transaction commits, and any exception rolls it back. The overload of
 * AddShippingContainerDetails without lackNum also takes a named lock and an atomic cache counter
 * keyed by the container id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.WebUI;
using Dapper.Contrib.Extensions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.Common.Tools;
using Quantum.FrameWorkCore.FluentAPI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Const;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {


        /// <summary>
        /// Loads every requested SKU in one query filtered with Contains on SKU_ID, then walks
        /// skuIds in order to build the map from SKU to pack detail. First throws if a requested id
        /// was not returned by the query. A repeated id yields the same SKU again, so Add throws on
        /// the duplicate key.
        /// </summary>
        private Dictionary<SkuQueryDTO, pack_detail> GetPackInfoBySku(List<string> skuIds)
        {
            var dic = new Dictionary<SkuQueryDTO, pack_detail>();
            var skuService = unity.Resolve<ISkuService>();
            var sP = unity.Resolve<ISkuPackService>();
            var skus = skuService.GetSkuQueryByParam(CommonMethod.BuildSearchParameters(new ConditionItem()
            {
                Field = $"{nameof(SkuQueryDTO.SKU_ID)}",
                Value = skuIds,
                Method = QueryMethod.Contains
            }));

            foreach (var skuId in skuIds)
            {
                var sku = skus.First(n => n.SKU_ID == skuId);

                // The one ISkuPackService instance is reused across iterations, so Init must
                // re-point it at this SKU's PACK_ID before CasePack or EAPack is read.
                sP.Init(sku.PACK_ID);

                // Uses the case pack when one is defined and falls back to the each pack
                // otherwise.
                dic.Add(sku, sP.CasePack == null ? sP.EAPack : sP.CasePack);

            }

            return dic;
        }


        /// <summary>
        /// 满箱复核
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void ShippingContainerWholeReview(string customerId, string shippingContainerId, ShippingContainerReviewSkuDTO reviewSku)
        {
            // A fresh service is built per call, and SetData must run before WholeReivew so the
            // review acts on this container and customer.
            var os = new ShippingContainerService(unity);

            os.SetData(shippingContainerId, customerId);

            os.WholeReivew(reviewSku);
        }


        /// <summary>
        /// 混复核
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="reviewSkus"></param>
        /// <param name="flag">指定标识，上层已经前置校验通过，使用此参数不重复计算标识</param>
        public void ShippingContainerMixReview(string customerId, string shippingContainerId, List<ShippingContainerReviewSkuDTO> reviewSkus, string flag = null)
        {
            var os = new ShippingContainerService(unity);

            os.SetData(shippingContainerId, customerId);

            // Passes the caller's flag through, null by default; per the parameter note, a
            // non-null flag means the caller already validated and the flag is not recomputed.
            os.AppointFlag(flag);

            os.MixRevew(reviewSkus);
        }

        /// <summary>
        /// 复核完成
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void ShippingContainerReviewCompleted(string shippingContainerId)
        {
            var os = new ShippingContainerService(unity);

            // Only the container id is given here, unlike the review calls, which also pass the
            // customer id.
            os.SetData(shippingContainerId);

            os.Revewed();
        }


        /// <summary>
        /// 打印复核
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void PrintShippingContainerReview(string shippingContainerId)
        {

        }

        public void PrintLoadOrderDetail(string vinNumber)
        {
            
        }
        

        /// <summary>
        /// 新增发货箱明细
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickIds"></param>
        public void AddShippingContainerDetails(string shippingContainerId, List<string> pickIds, string lackNum)
        {
            // A null or empty pick list is a no-op rather than an error.
            if (pickIds == null || pickIds.Count == 0)
            {
                return;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            var picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));

            // Throws only when none of the ids match. If some match, the method proceeds with just
            // the picks that were found.
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000248"));
            }

            var os = unity.Resolve<ShippingContainerService>();

            // Both unit-of-work commits below run inside this one transaction, so a failure while
            // attaching pick flags also undoes the details saved by the first commit.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    os.SetData(shippingContainerId);


                    //增加明细
                    os.AddDetails(picks, lackNum);

                    //保存出库单
                    _unitofWork.Commit();

                    //打摘果
                    foreach (var pick in picks)
                    {
                        os.AttachPickFlag(pick);
                    }

                    // Second commit saves the pick flags attached in the loop; the details were
                    // saved by the first commit, before the flags were attached.
                    _unitofWork.Commit();

                    transaction.Commit();

                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw ex;
                }
            }


        }

        /// <summary>
        /// 新增发货箱明细
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickIds"></param>
        public void AddShippingContainerDetails(string shippingContainerId, List<string> pickIds)
        {
            if (pickIds == null || pickIds.Count == 0)
            {
                return;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            var picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));

            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000248"));
            }



            // Requests a named lock on this container with expiry 10 and a single retry. Any
            // failure while configuring or taking it surfaces as a BusinessException carrying the
            // original message.
            using (var quantumLockManageService = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                try
                {
                    quantumLockManageService.SetWhId(unity.GetWhGid());
                    quantumLockManageService.SetExpireTime(10);
                    quantumLockManageService.SetRelatedCondition(true);
                    quantumLockManageService.Lock();
                }
                catch (Exception ex)
                {
                    throw new BusinessException(ex.Message);
                }
            }
            // Counter keyed by "ShippingContainerPick" and the container id. Its using block
            // encloses the whole transaction, so the manager is disposed only after commit or
            // rollback.
            using (var quantumAtomicCacheManage = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId, null, 10, true))
            {
                var os = unity.Resolve<ShippingContainerService>();

                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {

                        // Initialising and incrementing the counter inside the try means a failure
                        // here also rolls the transaction back.
                        quantumAtomicCacheManage.Init(shippingContainerId, null, 5);

                        quantumAtomicCacheManage.SetWhId(unity.GetWhGid());

                        quantumAtomicCacheManage.Increment();

                        os.SetData(shippingContainerId);


                        //增加明细
                        os.AddDetails(picks);

                        //保存出库单
                        _unitofWork.Commit();

                        //打摘果
                        foreach (var pick in picks)
                        {
                            os.AttachPickFlag(pick);
                        }

                        _unitofWork.Commit();

                        // The operation log is written after both unit-of-work commits but before
                        // the transaction itself commits.
                        OperationLog(new List<string> { shippingContainerId }, string.Empty, "Outbound_000381", string.Empty, "OutboundInfoService_000431", nameof(shipping_container).ToUpper());

                        transaction.Commit();

                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        throw ex;
                    }

                }
            }


        }

        /// <summary>
        /// 移除发货箱明细
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="lineIds"></param>
        public void DeleteShippingContainerDetails(string shippingContainerId, List<decimal> lineIds)
        {
            // A null or empty line list is a no-op.
            if (lineIds == null || lineIds.Count == 0)
            {
                return;
            }
            var os = unity.Resolve<ShippingContainerService>();
            //取得相关包裹明细信息
            var details = os.SearchDetail(CommonMethod.BuildSearchParameters(
                 new[] { new ConditionItem
                     {
                         // Matches detail lines belonging to this container whose LINE_ID is among
                         // lineIds. The page size equals the number of requested lines so one page
                         // can hold them all.
                         Field = nameof(ShippingContainerDetailQueryDTO.SHIPPING_CONTAINER_ID),
                         Value = shippingContainerId
                     },
                     new ConditionItem()
                     {
                         Field = "LINE_ID",
                         Value = lineIds.Select(n=>(decimal?)n).ToArray(),
                         Method = QueryMethod.Contains
                     }
                 }, pageSize: lineIds.Count));

            // Throws only when no requested line belongs to the container; unmatched ids among
            // found ones are ignored.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000250"));
            }

            var repo = unity.Resolve<CrudRepositoryBase>();

            // Picks are loaded for the found details only, so the delete call receives details and
            // their picks as matching sets.
            var pickIds = details.Select(n => n.PICK_ID).ToArray();

            var picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));


            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The deletion runs inside the transaction, and any exception rolls it back
                    // before being rethrown.
                    os.DeleteShippingContainerDetail(shippingContainerId, details, picks);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw ex;
                }
            }
        }


        /// <summary>
        /// 外部接口更新发货箱
        /// </summary>
        /// <param name="shippingcontainerdtos"></param>
        /// <returns></returns>
        public WebApiResult UpdateShippingContainer(List<ShippingContainerApiEditDTO> shippingcontainerdtos)
        {
            var unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var osService = unity.Resolve<IShippingOperationService>();

            // Automatic change detection is switched off for this context before the containers
            // are loaded and updated.
            unitofwork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;


            try
            {
                {
                    // Distinct ids let a single query load every existing container the request
                    // refers to.
                    var containerids = shippingcontainerdtos.Select(s => s.SHIPPING_CONTAINER_ID).Distinct();

                    var existedShippingContainers = repo.GetByQuery<shipping_container>(q => containerids.Contains(q.SHIPPING_CONTAINER_ID));

                    foreach (var item in shippingcontainerdtos)
                    {
                        //如果修改容器编号，则对应容器不更新
                        var shippingContainer = existedShippingContainers.FirstOrDefault(f => f.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID);
                        // An id with no stored container stops the loop at once and returns "N"
                        // naming that id. The Commit(true) below is then never reached for this
                        // request.
                        if (shippingContainer != null)
                        {
                            // After Extend(item), TOTAL_CASE_QTY is assigned from the DTO
                            // explicitly before the entity is handed to Update.
                            shippingContainer.Extend(item);

                            shippingContainer.TOTAL_CASE_QTY = item.TOTAL_CASE_QTY;
                            repo.Update(shippingContainer);

                            // An operation record is added per updated container and inserted
                            // right away by InsertOperation, inside the loop.
                            osService.AddOperationInfoNew(new List<string> { shippingContainer.SHIPPING_CONTAINER_ID }, string.Empty,
                          "WebApiService_000229", string.Empty, "WebApiService_000251", nameof(shipping_container).ToUpper(), whGid: unity.GetWhGid());

                            osService.InsertOperation();
                        }
                        else
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("WebApiService_000252"), item.SHIPPING_CONTAINER_ID) };
                        }

                    }

                    unitofwork.Commit(true);
                }


            }
            catch (Exception e)
            {

                // Exceptions are not rethrown; they are reported to the API caller as "N" with the
                // exception message.
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = e.Message };
            }

            // "Y" is returned only when every DTO matched an existing container and the commit
            // completed.
            return new WebApiResult() { EXEC_RESULT = "Y" };
        }

        /// <summary>
        /// 设置UDF信息
        /// </summary>
        /// <param name="udf"></param>
        public void SetUdf(UDFSettingDTO udf)
        {
            // Stores the UDF settings on this instance for use by other members of the service.
            this.udf = udf;
        }

        /// <summary>
        /// 波次监控
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="externalOrderId"></param>
        /// <param name="waybillNo"></param>
        /// <param name="wavestatus"></param>
        /// <param name="orderstatus"></param>
        /// <param name="waveOperationMode"></param>
        /// <param name="waveStockupMode"></param>
        /// <returns></returns>
        public List<WaveQueryDTO> GetWaveList(string waveId, string externalOrderId, string waybillNo, string wavestatus, string orderstatus,
            string waveOperationMode, string waveStockupMode, WHConfigQueryDTO wh)
        {
            // Forwards to the fuller overload, passing null for the one argument this signature
            // does not expose.
            return GetWaveList(waveId, externalOrderId, waybillNo, wavestatus, orderstatus, waveOperationMode, waveStockupMode,
                null, wh);
        }
    }
}
