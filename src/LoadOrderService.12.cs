/*
 * Builds and manages load orders for one current order held in _loadOrder and _loadId. Init
 * selects that order and, when the order changes, clears the detail lists that the properties load
 * from the repository on first access. GenerateLoadOrderDetailByContainerDetail turns shipping
 * container detail rows into new load order detail rows, checks each container first, and adds
 * every new row to the cached LoadOrderDetails list. Members that read _loadOrder expect Init to
 * have run first. Close and DoTransfersDetails commit the unit of work, and CreateInvoice builds
 * charges for shipped orders while holding a lock on each ID.
 */
using Quantum.Framework.Basis.Util;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.CommonModels.FormCrud;
using Quantum.FrameWorkCore.Core.Dapper.QueryService;
using Quantum.FrameWorkCore.Core.Dapper.Repository;
using Quantum.FrameWorkCore.Core.Helper;
using Quantum.FrameWorkCore.Core.SqlBuilder;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.Extend.Resolvers;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Extend;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Urm.Model;
using Quantum.Framework.Logs;
using Quantum.Framework.WorkFlow;
using Quantum.Framework.UDF;
using System.Transactions;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Other.Datatable;
using SCM.WMS7.Service.Common.DapperService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Outbound.Query;
using Microsoft.AspNetCore.Mvc;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.Cache.CacheSysSetting;
using SCM.WMS7.Service.Outbound.Process;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 生成装卸明细
        /// </summary>
        /// <param name="containerIdList"></param>
        /// <returns></returns>
        private List<load_order_detail> GenerateLoadOrderDetailByContainerDetail(List<string> containerIdList, bool isCompleteLoad = false)
        {
            // Collects only the rows built by this call; rows that already exist reach the caller
            // through LoadOrderDetails, not through this list.
            List<load_order_detail> newLoadOrderDetail = new List<load_order_detail>();

            //Model生成
            CacheShippingContainerRelatedData cache = _unity.Resolve<CacheShippingContainerRelatedData>();
            ShippingContainerServiceNew serviceNew = _unity.Resolve<ShippingContainerServiceNew>(); ;
            List<shipping_container> containerList = new List<shipping_container>();
            List<shipping_container_detail> containerDetailList = new List<shipping_container_detail>();
            // Fill receives the two empty lists, and every later container and detail lookup in
            // this method reads from them.
            cache.Fill(containerIdList, containerList, containerDetailList);

            // Read from storage once, before any rows are generated, so the customer check below
            // compares only against containers already stored for the load, not against rows built
            // earlier in this call.
            var existDetails = _repo.GetByQuery<load_order_detail>(s => s.LOAD_ID == _loadId);
            // A comma-joined list of the distinct plan customers, used only in the Outbound_000089
            // message; it is empty when the load has no plan rows.
            var loadPlanCustomerList = LoadPlanDetail == null || !LoadPlanDetail.Any() ? string.Empty : string.Join(",", LoadPlanDetail.Select(p => p.CUSTOMER_ID).Distinct().ToList());

            //条码ID明细列表
            var containerDetailPickIdList = containerDetailList.Select(p => p.PICK_ID).ToList();
            //提取挑拣数据
            SetPickDetails(_repo.GetByQuery<shipping_pick_detail>(p => containerDetailPickIdList.Contains(p.PICK_ID)));


            //找出最大值
            decimal maxLineId = LoadOrderDetails != null && LoadOrderDetails.Count > 0 ? LoadOrderDetails.Max(p => p.LINE_ID) : 0;

            //装车单序号
            decimal order_index = 0;


            //获取已调拨的托盘
            List<string> existsTransferContainers = null;
            // Outside transfer mode the list stays null and the transfer check below is skipped
            // for every container.
            if (_includeTransfer)
            {
                //获取已调拨的托盘
                existsTransferContainers = _repo.GetQueryableByQuery<load_transfer_detail>(p => p.LOAD_ID == _loadOrder.LOAD_ID
                && containerIdList.Contains(p.SHIPPING_CONTAINER_ID), false).Select(n => n.SHIPPING_CONTAINER_ID).ToList();
            }

            #region 写入
            foreach (var containerId in containerIdList)
            {
                #region 集装箱校验
                // In transfer mode each container must already have a load_transfer_detail row on
                // this load. One missing container fails the whole call, but rows built for
                // earlier containers stay in the cached LoadOrderDetails list.
                if (existsTransferContainers != null && !existsTransferContainers.Contains(containerId))
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000087"), C.R("SHIPPING_CONTAINER_ID"), containerId));
                }

                // Container IDs that Fill did not return are skipped without an error.
                var containerModel = containerList.FirstOrDefault(p => p.SHIPPING_CONTAINER_ID == containerId);
                if (containerModel == null)
                {
                    continue;
                }
                #endregion

                #region 是否为复核流程托盘
                // Applies only when the option is on and the container goes through review, and
                // then only a container whose status is Review may be loaded.
                if (Option.IsCheckContainerReview && serviceNew.IsIncludeReviewProcess(containerModel.SHIPPING_CONTAINER_ID))
                {
                    if (containerModel.STATUS != Convert.ToInt32(ShippingContainerStatus.Review))
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000088"), C.R("SHIPPING_CONTAINER_ID"), containerId));
                    }
                }
                #endregion

                /// 检查客户是否已存在装车计划
                if (Option.IsCheckCustomerExistLoadPlan && LoadPlanDetail.Count > 0)
                {
                    // Runs only when the load has plan rows, and the container's customer must be
                    // one of the plan customers.
                    if (!LoadPlanDetail.Any(n => n.CUSTOMER_ID == containerModel.CUSTOMER_ID))
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000089"), loadPlanCustomerList, containerModel.CUSTOMER_ID));
                    }
                }

                // 条码ID由containerId 获取对应的 container_detail明细
                var containerDetailModelList = containerDetailList.Where(p => p.SHIPPING_CONTAINER_ID == containerId).ToList();

                // A container with no detail rows adds nothing.
                if (containerDetailModelList != null && containerDetailModelList.Count > 0)
                {
                    // 检查这个托盘下的挑拣明细是否都已经装车，如以装完。那么装车单上不用再生成这个托盘上挑拣明细的装车明细了，加人报错
                    var existsDetails = LoadOrderDetails.Where(p => p.SHIPPING_CONTAINER_ID == containerId).ToList();
                    // The container counts as fully loaded when its load rows match its detail
                    // rows in number. Example: with 3 detail rows and 3 load rows the call throws;
                    // with 2 load rows it continues and builds a row only for the missing pick.
                    if (existsDetails != null && existsDetails.Count == containerDetailModelList.Count)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000090"), containerId));
                    }

                    if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10188"))
                    {
                        //检查当前装车单下已扫描明细的托盘，获取该托盘对应的客户id，和当前托盘客户id对比，不一致，报错
                        List<string> existContaienrIds = existDetails.FindAll(d => d.LOAD_ID == _loadId).Select(s => s.SHIPPING_CONTAINER_ID).ToList();
                        // If the load has no stored details yet, the customer check passes for any
                        // container.
                        if (existContaienrIds != null && existContaienrIds.Count > 0)
                        {
                            // Loads the stored containers already on this load and requires that
                            // at least one of them has the same customer as the current container.
                            if (!_repo.GetByQuery<shipping_container>(q => existContaienrIds.Contains(q.SHIPPING_CONTAINER_ID), true, true)
                                    .Select(s => s.CUSTOMER_ID).Contains(containerModel.CUSTOMER_ID))
                            {
                                throw new BusinessException(string.Format(C.R("当前托盘对应的客户与装车单已有装车明细的客户不一致，请核查！"), containerId));
                            }
                        }
                    }

                    //生成的当前装车单已经存在的Pick id列表
                    var existsPickIds = existsDetails.Select(s => s.PICK_ID).ToList();

                    // existsPickIds holds only this container's existing picks, so a pick is
                    // matched against the rows already made for the same container.
                    foreach (var detailItem in containerDetailModelList.Where(p => !existsPickIds.Contains(p.PICK_ID)).ToList())
                    {
                        var pickItem = PickDetails.FirstOrDefault(p => p.PICK_ID == detailItem.PICK_ID);
                        // A container detail with no matching pick row is skipped without an
                        // error.
                        if (pickItem != null)
                        {
                            load_order_detail newLoadOrderDetailModel = new load_order_detail();
                            newLoadOrderDetailModel.LOAD_ID = _loadOrder.LOAD_ID;
                            order_index++;
                            // New line numbers continue from the highest line at the start of the
                            // call. Example: with a maximum of 5, three new rows get 6, 7 and 8;
                            // with no existing rows numbering starts at 1. maxLineId is not
                            // recalculated, and the running counter keeps the numbers unique.
                            newLoadOrderDetailModel.LINE_ID = maxLineId + order_index;
                            newLoadOrderDetailModel.WH_ID = pickItem.WH_ID;
                            newLoadOrderDetailModel.SHIPPING_ORDER_ID = pickItem.SHIPPING_ORDER_ID;
                            newLoadOrderDetailModel.ORDER_LINE_ID = pickItem.ORDER_LINE_ID;
                            newLoadOrderDetailModel.OWNER_ID = pickItem.OWNER_ID;
                            newLoadOrderDetailModel.SKU_ID = pickItem.SKU_ID;
                            newLoadOrderDetailModel.SKU_NAME = pickItem.SKU_NAME;
                            newLoadOrderDetailModel.LPN_ID = pickItem.TO_LPN_ID;
                            newLoadOrderDetailModel.CASE_ID = pickItem.TO_CASE_ID;
                            newLoadOrderDetailModel.EA_UOM_ID = pickItem.EA_UOM_ID;
                            newLoadOrderDetailModel.UOM_ID = pickItem.UOM_ID;
                            newLoadOrderDetailModel.PACK_ID = pickItem.PACK_ID;
                            newLoadOrderDetailModel.PACK_QTY = pickItem.PACK_QTY;
                            newLoadOrderDetailModel.LOT = pickItem.LOT;
                            newLoadOrderDetailModel.PICK_ID = detailItem.PICK_ID;
                            // The planned quantity is the quantity on the container detail.
                            newLoadOrderDetailModel.PLAN_LOAD_QTY = detailItem.SCONTAINER_QTY;
                            // For a complete load the loaded quantity equals the plan, which makes
                            // the status below Load; otherwise LOAD_QTY is not assigned here.
                            if (isCompleteLoad)
                            {
                                newLoadOrderDetailModel.LOAD_QTY = detailItem.SCONTAINER_QTY;
                            }

                            // Status comes from the two quantities. Example: plan 10, load 0 gives
                            // New; plan 10, load 10 gives Load; plan 10, load 12 gives PartLoad. A
                            // load between zero and the plan matches no branch and leaves
                            // LOAD_STATUS unset.
                            if (GetDecValue(newLoadOrderDetailModel.LOAD_QTY) == 0)
                            {
                                newLoadOrderDetailModel.LOAD_STATUS = LoadOrderStatus.New.ToString();
                            }
                            else if (GetDecValue(newLoadOrderDetailModel.PLAN_LOAD_QTY) == GetDecValue(newLoadOrderDetailModel.LOAD_QTY))
                            {
                                newLoadOrderDetailModel.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                            }
                            else if (GetDecValue(newLoadOrderDetailModel.LOAD_QTY) > GetDecValue(newLoadOrderDetailModel.PLAN_LOAD_QTY))
                            {
                                newLoadOrderDetailModel.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
                            }

                            newLoadOrderDetailModel.SHIPPING_CONTAINER_ID = detailItem.SHIPPING_CONTAINER_ID;
                            newLoadOrderDetailModel.EXTERNAL_ORDER_ID = detailItem.EXTERNAL_ORDER_ID;
                            newLoadOrderDetailModel.IS_MIX_CONTAINER = detailItem.IS_MIX_CONTAINER;
                            newLoadOrderDetailModel.MIX_CONTAINER_FLAG = detailItem.MIX_CONTAINER_FLAG;
                            newLoadOrderDetailModel.TOTAL_GROSS_WGT = detailItem.TOTAL_GROSS_WGT;
                            newLoadOrderDetailModel.TOTAL_NET_WGT = detailItem.TOTAL_NET_WGT;
                            newLoadOrderDetailModel.TOTAL_VOLUME = detailItem.TOTAL_VOLUME;
                            // The customer is taken from the container header, not from the pick
                            // row.
                            newLoadOrderDetailModel.CUSTOMER_ID = containerModel.CUSTOMER_ID;
                            newLoadOrderDetailModel.CUSTOMER_NAME = containerModel.CUSTOMER_NAME;

                            AutoFillModelData(newLoadOrderDetailModel);
                            // Because each new row also goes into LoadOrderDetails, a container ID
                            // that appears twice in containerIdList is seen as fully loaded on its
                            // second pass and hits the Outbound_000090 error above.
                            newLoadOrderDetail.Add(newLoadOrderDetailModel);

                            //将刚生成的装车明细也放到LoadOrderDetails 数组中，防止下次再次遍历时候循环生成装车明细
                            LoadOrderDetails.Add(newLoadOrderDetailModel);
                        }
                    }
                }
            }
            #endregion
            // Returns only the rows generated in this call.
            return newLoadOrderDetail;
        }

        /// <summary>
        /// Asking again for the same order keeps the cached detail lists; any other ID reloads the
        /// order and clears them.
        /// </summary>
        public void Init(string orderId)
        {
            if (_loadOrder != null && _loadOrder.LOAD_ID == orderId)
            {
                _loadId = _loadOrder.LOAD_ID;
                return;
            }
            // Set before the lookup, so _loadId keeps the requested ID even when no order is
            // found, because Init(order) overwrites it only for a non-null order.
            _loadId = orderId;
            load_order order = GetLoadOrder(orderId);
            Init(order);
        }
        /// <summary>
        /// Accepts null: _loadOrder becomes null and CheckExist will then throw. It always clears
        /// the cached lists.
        /// </summary>
        public void Init(load_order order)
        {
            _loadOrder = order;
            if (order != null)
            {
                _loadId = order.LOAD_ID;
            }
            Reset();
        }

        public load_order GetLoadOrder(string loadId)
        {
            return _repo.Get<load_order>(p => p.LOAD_ID == loadId);
        }

        /// <summary>
        /// Clears the lazily loaded lists so that the next access queries them again for the
        /// current order.
        /// </summary>
        private void Reset()
        {
            _loadOrderDetails = null;
            _loadPlanDetails = null;
            _pickDetailList = null;
        }

        public void CheckExist()
        {
            if (_loadOrder == null)
            {
                throw new BusinessException(C.R("Outbound_000091"));
            }
        }

        /// <summary>
        /// A closed order is always rejected first. With no arguments nothing else is checked;
        /// otherwise the current status must be one of those given. Example: a Shipped order
        /// checked with New fails, and the message lists New's display name from the LOAD_STATUS
        /// code setting.
        /// </summary>
        private void CheckStatus(params string[] status)
        {
            if (_loadOrder.LOAD_STATUS == CommonStatus.Closed.ToString())
            {
                throw new BusinessException(C.R("Outbound_000092"));
            }

            if (status.Length > 0 && !status.Contains(_loadOrder.LOAD_STATUS))
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.LOAD_STATUS);
                throw new BusinessException(String.Format(C.R("Outbound_000093"), string.Join(",", status.Select(p => setting.GetDetailName(p)))));
            }
        }

        #region
        /// <summary>
        /// Loaded once per Init and never null, because an empty list replaces a null result.
        /// GenerateLoadOrderDetailByContainerDetail adds its new rows to this cached list. Reading
        /// it needs a non-null _loadOrder.
        /// </summary>
        private List<load_order_detail> LoadOrderDetails
        {
            get
            {
                if (_loadOrderDetails == null)
                {
                    _loadOrderDetails = _repo.GetByQuery<load_order_detail>(p => p.LOAD_ID == _loadOrder.LOAD_ID) ?? new List<load_order_detail>();
                }
                return _loadOrderDetails;
            }
        }

        /// <summary>
        /// Loaded by the current order's LOAD_ID on first access; unlike LoadOrderDetails, a null
        /// result is not replaced.
        /// </summary>
        private List<load_plan_detail> LoadPlanDetail
        {
            get
            {
                if (_loadPlanDetails == null)
                {
                    _loadPlanDetails = _repo.GetByQuery<load_plan_detail>(p => p.LOAD_ID == _loadOrder.LOAD_ID);
                }
                return _loadPlanDetails;
            }
        }


        private bool IsContainerDetailType
        {
            get { return _loadOrder.LOAD_MODE.Equals("10"); }
        }

        private bool IsCalcCaseCountByCaseQty
        {
            get { return false; }
        }

        /// <summary>
        /// False when there is no order or it has no detail rows; otherwise true only when every
        /// row is Load. The null check runs first because LoadOrderDetails reads _loadOrder.
        /// </summary>
        public bool IsAllLoaded
        {
            get
            {
                var loadStatus = LoadOrderStatus.Load.ToString();
                return _loadOrder != null && LoadOrderDetails.Count > 0 && !LoadOrderDetails.Any(n => n.LOAD_STATUS != loadStatus);
            }
        }

        /// <summary>
        /// True when at least one detail row is partly or fully loaded.
        /// </summary>
        public bool IsHasLoaded
        {
            get
            {
                var loadStatus = new string[] { LoadOrderStatus.PartLoad.ToString(), LoadOrderStatus.Load.ToString() };
                return _loadOrder != null && LoadOrderDetails.Count > 0 && LoadOrderDetails.Any(n => loadStatus.Contains(n.LOAD_STATUS));
            }
        }

        public load_order LoadOrder
        {
            get
            {
                return _loadOrder;
            }
        }

        /// <summary>
        /// Requires a loaded order; the status change and the commit happen together.
        /// </summary>
        public void Close()
        {
            CheckExist();
            UpdateOrderStatus(LoadOrderStatus.Closed, true);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// An empty list does nothing. The first entry's LOAD_ID selects the order for the whole
        /// batch.
        /// </summary>
        public void DoTransfersDetails(List<load_transfer_detail> loadTransfers)
        {
            if (loadTransfers.Count == 0)
            {
                return;
            }

            var _loadId = loadTransfers.First().LOAD_ID;
            Init(_loadId);

            foreach (var t in loadTransfers)
            {
                // Each line in the batch is marked "Y" to show it has been handled.
                t.LTD_UDF1 = "Y";
                AutoFillModelData(t);
            }
            var lineIds = loadTransfers.Select(n => n.LINE_ID).ToArray();

            // Looks for lines on this load that are still open (null or "N"). The batch's own
            // LINE_IDs are excluded so that they count as done whatever the query returns for
            // them. When none remain, the load is completed before the single commit.
            if (!(from t in GetLoadTransferDetailQueryable(_loadId)
                  where (t.LTD_UDF1 == null || t.LTD_UDF1 == "N") && !lineIds.Contains(t.LINE_ID)
                  select t).Any())
            {
                //如果没有了，完成装车
                LoadCompleted();
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Builds load order charges for each ID and returns one result per ID, in input order.
        /// </summary>
        public List<SyncResult> CreateInvoice(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            using (QuantumLockManagerProxy LockManager =
                            QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingLoadOrderCharge"))
            {
                LockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // Allows one minute per order. Example: 5 IDs give 300000 ms.
                LockManager.SetExpireTime(ids.Count * 60 * 1000);
                ids.ForEach(f =>
                { 
                    // Each ID is locked under its upper-case form before any order is read, and
                    // the locks last until the using block ends.
                    LockManager.Init(f.ToUpper(), null, LockCondition.RetyThreeTimes);
                    LockManager.Lock();
                });

                // All orders are read in one query, and each ID is then matched against that list.
                var loads = _repo.GetByQuery<load_order>(q => ids.Contains(q.LOAD_ID));
                foreach (string item in ids)
                {
                    try
                    {
                        if (loads.Any(a => a.LOAD_ID == item))
                        {
                            var load = loads.First(f => f.LOAD_ID == item);
                            // Only orders in Shipped status may be charged.
                            if (load.LOAD_STATUS != LoadOrderStatus.Shipped.ToString())
                            {
                                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000095"), DATA_ID = item });// 已出库的装车单才允许生成费用
                                continue;
                            }
                            // A non-empty result from the charge builder counts as success and is
                            // written to the operation log; an empty result is still reported as
                            // IS_OK "Y" with the not-eligible message.
                            if (!string.IsNullOrEmpty(_billingService.BuildLoadOrderCharge(_unity, WmsAutoMapper.Mapper.Map<load_order, LoadOrderEditDTO>(load), null)))
                            {
                                result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("Outbound_000096"), DATA_ID = item });// 生成费用成功
                                this.OperationLog(new List<string> { item }, "OutboundInfoService_000408", "LOAD_ORDER");//操作日志
                            }
                            else
                            {
                                result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("Outbound_000097"), DATA_ID = item });// 不符合生成费用条件
                            }
                        }
                        else
                        {
                            result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("Outbound_000098"), DATA_ID = item });// 不存在的单据
                        }

                    }
                    catch (Exception e)
                    {
                        // A failure on one ID is recorded with its message, and the remaining IDs
                        // are still processed.
                        result.Add(new SyncResult() { DATA_ID = item, IS_OK = "N", ERROR_MSG = e.Message });
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
