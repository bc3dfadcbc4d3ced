using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.CommonModel;
using Quantum.Framework.Core.StandardLib.DynamicCode;
using Quantum.Framework.WorkContextResolve;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DynamicQuery;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.NetCore.Extends;
using Quantum.FrameWorkCore.UserSession;
using Quantum.WebApp.Contracts;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.Tools;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.IXROLIX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DTOSetup;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.PackageOrder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {
        #region 变量属性
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        WHConfigQueryDTO _whModel;
        OrderStockupScanQRDTO _searchDto;

        public IxrolixService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
        }
        #endregion.
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return Common.Utility.GetLoginUser();
            }
        }


        #region 判断订单是否允许分配
#if CANNOT_COMPILE // never called; ShippingAppService.AllocationPipeline and the shipping_process retry columns (PROCESS_STATUS, LAST_OP_DT, RETRY_TIME_INTERVAL) it reads are written nowhere in the tree
        /// <summary>
        /// 判断订单是否允许分配
        /// 分配条件：订单状态未取消，未完成，未进行分配操作，且满足波次条件的订单；
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> AllocateCheck(string functionName, List<string> orderIds)
        {
            List<SyncResult> resList = new List<SyncResult>();
            var unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            var opsettingList = _repo.GetByQuery<owner_op_setting_udf>(s => s.CHECK_FUNCTION == functionName);
            var processguids = opsettingList.Select(s => s.OOPS_GUID).ToList();
            // Each setting's EXECUTE_STEP_CODE is parsed as a decimal and then truncated to an
            // int, so a value like "3.0" still works. A blank or non-numeric code throws here, and
            // so does the same OOPS_GUID appearing twice.
            var udfProcessDic = opsettingList.ToDictionary(k => k.OOPS_GUID, v => Convert.ToInt32(decimal.Parse(v.EXECUTE_STEP_CODE)));
            var orderList = _repo.GetQueryableByQuery<shipping_order>(q => q.ORDER_STATUS_SC == OrderStatus.New);
            if (orderIds != null && orderIds.Any())
            {
                orderList = orderList.Where(w=>orderIds.Contains(w.SHIPPING_ORDER_ID));
            }
            var orderData = orderList.ToList();

            orderIds = orderData.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var shippingprocessList = _repo.GetByQuery<shipping_process_list>(q => orderIds.Contains(q.ORDER_ID), true, true);
            // Only orders whose process rows reached the wave step or a later one go on, and an
            // order with several such rows is counted once. This list replaces the caller's list
            // of ids from here on.
            orderIds = shippingprocessList.Where(s => s.EXECUTE_OPSTEP_SC >= OrderOptionStep.Wave).Select(s => s.ORDER_ID).Distinct().ToList();
            if (orderIds.Count == 0)
            {
                LogEx.LogInfo("没有符合条件的单子可执行");
                // This method returns a single IS_OK "N" result instead of an empty list. The
                // numbered message tells which filter left nothing to run.
                return new List<SyncResult>() { new SyncResult { IS_OK = "N", ERROR_MSG = "没有符合条件的单子可执行" } };
            }
            //某个步骤该执行 进行分配
            shippingprocessList = shippingprocessList.Where(s => s.EXECUTE_OPSTEP_SC >= OrderOptionStep.Wave).ToList();

            var shippingProcess = _repo.GetByQuery<shipping_process>(q => processguids.Contains(q.OOPS_GUID) && orderIds.Contains(q.ORDER_ID), true, true);
            if (shippingProcess.Count == 0)
            {
                LogEx.LogInfo("没有符合条件的单子可执行1");
                return new List<SyncResult>() { new SyncResult { IS_OK = "N", ERROR_MSG = "没有符合条件的单子可执行1" } };
            }
            //某个步骤当前步骤该刷新订单,这步骤已经完成进行分配
            var shippingProcessDic = shippingProcess.ToLookup(k => k.ORDER_ID, v => v.STEP_CODE_SC);


            var needExecOrderIds = new List<string>();
            //波次的情况
            var shippingprocessListInWave = shippingprocessList.Where(w => w.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
            if (shippingprocessListInWave.Any())
            {
                // At the wave step itself, an order qualifies only once that step is complete.
                needExecOrderIds.AddRange(shippingprocessListInWave.Where(w => w.PROCESS_STATUS == ProcessStatus.Complete).Select(s => s.ORDER_ID).Distinct());
            }

            //非波次 且波次步骤当前步骤
            var shippingprocessList2 = shippingprocessList.Where(w => w.EXECUTE_OPSTEP_SC > OrderOptionStep.Wave && (w.PROCESS_STATUS == ProcessStatus.Doing ||
            (w.PROCESS_STATUS == ProcessStatus.Fail && w.LAST_OP_DT.AddSeconds(w.RETRY_TIME_INTERVAL) < DateTime.Now)));

            if (shippingprocessList2.Any())
            {
                // An order can be added by both branches. The list is not de-duplicated across
                // them, so the same id may reach the allocation pipeline twice.
                needExecOrderIds.AddRange(shippingprocessList2.Select(s => s.ORDER_ID).Distinct());
            }


            var userId = UserContext.GetLoginUser().UserID;
            if (needExecOrderIds.Any())
            {
                // Allocation runs inside the commit wrapper, so its writes are committed together
                // through ShippingAppService.
                AppServiceCommon.Commit(() =>
                {
                    var sagaService = _unity.Resolve<ShippingAppService>();

                    //执行业务逻辑
                    //触发者为接口本身 对外暴露操作人和名称
                    var param = new BizParameter();
                    // The current login user is passed as the operator seen from outside, because
                    // the trigger is the interface itself.
                    param.Set(BizParameterKey.ApexUser, new
                    {
                        LOGIN_NAME = UserContext.GetLoginUser().UserID,
                        USER_NAME = UserContext.GetLoginUser().UserName
                    });

                    resList.AddRange(sagaService.AllocationPipeline(needExecOrderIds, "powerSystem", "183186999999244", param, ""));
                }, _unity.Resolve<ShippingAppService>());
            }
            else
            {
                LogEx.LogInfo("没有符合条件的单子可执行2");
                return new List<SyncResult>() { new SyncResult { IS_OK = "N", ERROR_MSG = "没有符合条件的单子可执行2" } };
            }

            return resList;
        }
#endif
        #endregion
        #region


        /// <summary>
        /// 简称备货明细
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="shippingOrderDetails"></param>
        /// <returns></returns>
        Dictionary<shipping_order_detail, List<shipping_order_detail>> SummaryStockupShippingOrderDetails(CrudRepositoryBase crud, List<string> shippingOrderIds, List<shipping_order_detail> shippingOrderDetails)
        {
            Dictionary<shipping_order_detail, List<shipping_order_detail>> summaryDict = null;

            var shippingTradePartners = crud.GetQueryableByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.CUSTOMER_ID));

            // ToDictionary throws when one order has two trade-partner rows with a customer id.
            var orderPartnerDict = shippingTradePartners.Select(n => new { n.SHIPPING_ORDER_ID, n.CUSTOMER_ID }).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.CUSTOMER_ID);

            var customerIds = orderPartnerDict.Select(n => n.Value).Distinct().ToList();

            if (customerIds.Count > NumberConstant.Zero)
            {
                var customers = crud.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));

                var summaryCustomerIds = customers.Where(n => n.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > IntegerConstant.Zero).Select(n => n.CUSTOMER_ID).ToList();

                if (summaryCustomerIds.Count > NumberConstant.Zero)
                {
                    summaryDict = new Dictionary<shipping_order_detail, List<shipping_order_detail>>();

                    // This query is not limited to shippingOrderIds. It takes every order of these
                    // customers, and only the filter on the details below narrows it down.
                    var summaryShippingOrderIds = crud.GetQueryableByQuery<shipping_trade_partner>(n => summaryCustomerIds.Contains(n.CUSTOMER_ID)).Select(n => n.SHIPPING_ORDER_ID).ToList();

                    var scannedOrderDetails = shippingOrderDetails.Where(n => summaryShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

                    // This builds an OR of (SHIPPING_ORDER_ID, LINE_ID) pairs, so a single query
                    // loads the lots for only the lines being looked at.
                    var searchParameters = Common.CommonMethod.BuildKeyOrGroupSearchParameters(scannedOrderDetails, (field, d) =>
                    {
                        if (field == GenericHelper.GetMemberName<shipping_order_detail>(n => n.SHIPPING_ORDER_ID))
                        {
                            return d.SHIPPING_ORDER_ID;
                        }
                        return d.LINE_ID;
                    }, true,
                    GenericHelper.GetMemberName<shipping_order_detail>(n => n.SHIPPING_ORDER_ID),
                    GenericHelper.GetMemberName<shipping_order_detail>(n => n.LINE_ID));

                    var orderLots = crud.GetByPage<shipping_detail_lot>(searchParameters).ToList();

                    foreach (var orderGroup in scannedOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        var shippingOrderId = orderGroup.Key;

                        foreach (var skuGroup in orderGroup.ToList().GroupBy(n => n.SKU_ID))
                        {
                            // A SKU that appears on only one line has nothing to merge with.
                            if (skuGroup.Count() != IntegerConstant.One)
                            {
                                var shippingOrderDetailsTuple = new List<Tuple<string, shipping_order_detail>>();

                                foreach (var detail in skuGroup)
                                {
                                    // If a line has no lot row, lot is null, and the key is built
                                    // from mapping that null.
                                    var lot = orderLots.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == detail.LINE_ID);
                                    
                                    var lotKey = Common.CommonMethod.GenerateUniqueKey(WmsAutoMapper.Mapper.Map<shipping_detail_lot, LotAttributeDTO>(lot));

                                    shippingOrderDetailsTuple.Add(new Tuple<string, shipping_order_detail>(lotKey, detail));
                                }

                                // Only lot keys shared by at least two lines produce a summary.
                                // For example, lines of 5 and 3 with the same lot become one line
                                // of 8.
                                var lotGroups = shippingOrderDetailsTuple.GroupBy(n => n.Item1).Where(n => n.Count() > 1);

                                foreach (var lotGroup in lotGroups)
                                {
                                    // The first line of the group is mapped into a new object. The
                                    // summary is a separate instance that carries the first line's
                                    // other fields, including its LINE_ID.
                                    var summaryDetail = WmsAutoMapper.Mapper.Map<shipping_order_detail, shipping_order_detail>(lotGroup.First().Item2);

                                    var details = lotGroup.Select(n => n.Item2).ToList();

                                    summaryDetail.ORDER_QTY = details.Sum(n => n.ORDER_QTY);

                                    summaryDetail.ORIGINAL_QTY = details.Sum(n => n.ORIGINAL_QTY);

                                    summaryDetail.ALLOCATED_QTY = details.Sum(n => n.ALLOCATED_QTY);

                                    summaryDetail.PICKED_QTY = details.Sum(n => n.PICKED_QTY);

                                    summaryDetail.SHIPPED_QTY = details.Sum(n => n.SHIPPED_QTY);

                                    summaryDetail.STOCKUP_QTY = details.Sum(n => n.STOCKUP_QTY);

                                    summaryDict.Add(summaryDetail, details);
                                }
                            }
                        }
                    }

                    // The list is rewritten only after every group has been built. The lookups
                    // above read the full, unmerged detail list.
                    foreach (var kv in summaryDict)
                    {
                        foreach (var d in kv.Value)
                        {
                            shippingOrderDetails.Remove(d);
                        }

                        shippingOrderDetails.Add(kv.Key);
                    }
                }
            }

            return summaryDict;
        }
        #endregion

    }
}
