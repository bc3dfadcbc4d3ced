/*
 * Turns shipped orders into in-transit transfer records and picks shipping order ids for
 * step-based batch runs. CreateShippingIntransit checks a system setting, then loads shipped
 * orders that have a destination warehouse, and then their shipped detail history not yet marked
 * in transit. It generates one number per order, saves each order's group through OutboundFunction
 * and commits the unit of work, and can then submit the new numbers to the warehouse side in
 * batches of five. GetShippingOrderIds takes the step and time filters out of the search, builds
 * SQL over the shipping list view and drops orders already past the step. Both use the injected
 * _unity, _crud and _unitofWork fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.ExcelIrregularModel;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BaseRuleDetail;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Caching;
using SCM.WMS7.Service.Common.CommonObject;
using SCM.WMS7.Service.Common.CommonService;
using SCM.WMS7.Service.Common.Component;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.AllelinCloud;
using SCM.WMS7.Service.Common.Runner;
using SCM.WMS7.Service.ConnectionStringsConfigration;
using SCM.WMS7.Service.GenTask;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.IService.Putaway;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models;
using Quantum.Applications;
using SCM.WMS7.Service.Common.Publish;
using SCM.WMS7.Service.FileHandle;
using SCM.WMS7.Service.IService.Common;
using System.Net.Http;
using Newtonsoft.Json;
using System.Dynamic;
using FluentFTP.Helpers;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.CommonIntegration;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Common.CommonModel;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 销售出库
    /// </summary>
    public partial class ShippingService : IService.IShippingService, IAppService
    {
        /// <summary>
        /// 创建出库在途（三步提作业服务）
        /// </summary>
        /// <param name="orderIds">订单号</param>
        /// <param name="noCheckSysSet">不受3、7级系统设置影响</param>
        /// <param name="isAutoSubmit">自动提交</param>
        public void CreateShippingIntransit(List<string> orderIds, bool noCheckSysSet = false, bool isAutoSubmit = true)
        {
            #region 系统设置
            ///系统设置是否开启
            if (noCheckSysSet == false && CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10043", null, false) == false)
            {
                // Unless the caller bypasses the check, a disabled SYS-10043 stops the method
                // before anything is read or written.
                LogEx.LogInfo(C.R("SysSetting_000134") + ":" + "SYS-10043" + "," + C.R("未启用"));
                return;
            }
            #endregion

            #region 出库单
            ///已出库订单
            var shippingOrders = _crud.GetByQueryAsync<Model.Models.shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                                                                               && n.ORDER_STATUS_SC == OrderStatus.Shipped
                                                                               && !string.IsNullOrEmpty(n.DEST_WH_ID)
                                                                               && !string.IsNullOrEmpty(n.DEST_WH_GID)).Result;

            // With no qualifying order there is nothing to convert, so the method logs and
            // returns.
            if (shippingOrders == null || !shippingOrders.Any())
            {
                LogEx.LogInfo("CreateShippingIntransit-orderDatas," + C.R("NOT_NEED_PROCESSED_DATA"));
                return;
            }

            // orderIds is narrowed to the orders that passed the filter, so the detail query
            // covers only those.
            orderIds = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();

            ///已出库明细
            var shippingDetailHis = _crud.GetByQueryAsync<Model.Models.shipping_detail_history>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                                                                                           && n.ORDER_STATUS_SC == OrderStatus.Shipped
                                                                                           && n.IS_SHIPPING_INTRANSIT == "N").Result;

            // IS_SHIPPING_INTRANSIT "N" keeps only rows not yet converted; with none left, no
            // numbers are generated.
            if (shippingDetailHis == null || !shippingDetailHis.Any())
            {
                LogEx.LogInfo("CreateShippingIntransit-shippingHisDatas," + C.R("NOT_NEED_PROCESSED_DATA"));
                return;
            }

            // The number of groups (one per order) sets how many transfer numbers are requested.
            var shippingDetailHisGroups = shippingDetailHis.GroupBy(g => g.SHIPPING_ORDER_ID);

            ///移仓单号
            var shippingIntransitIds = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_INTRANSIT", shippingDetailHisGroups.Select(s => s.Key).Count(), _unity, CommonMethod.GetWh(_unity));

            ///系统业务模板
            var outboundFunction = _unity.Resolve<OutboundFunction>();

            // i pairs the nth group with the nth generated number, e.g. three groups take numbers
            // 0, 1 and 2.
            var i = 0;

            foreach (var item in shippingDetailHisGroups)
            {
                // The matching order always exists, because the detail rows were queried only for
                // ids taken from shippingOrders.
                outboundFunction.SaveShippingIntransit(
                    _unity,
                    _unitofWork,
                    shippingOrders.First(f => f.SHIPPING_ORDER_ID == item.Key),
                    item.ToList(),
                    shippingIntransitIds.Skip(i).First());

                i++;
            }

            // All groups are committed together before any submission begins.
            _unitofWork.Commit(true);

            #endregion            

            #region 提交到仓端        
            // With isAutoSubmit false, the records stay saved but are not submitted.
            if (isAutoSubmit)
            {
                //提交仓端
                var outboundInfoService = _unity.Resolve<OutboundInfoService>();

                i = 0;

                while (true)
                {
                    // Numbers are sent five at a time: 12 numbers give batches of 5, 5 and 2.
                    var realOrderIds = shippingIntransitIds.Skip(i * 5).Take(5).ToList();

                    // An empty batch ends the loop, e.g. the third pass over exactly 10 numbers.
                    if (!realOrderIds.Any())
                    {
                        break;
                    }

                    // The batch is sent as one comma-separated string, with "Transfer" as the type
                    // argument.
                    var syncRes = outboundInfoService.SubmitShippingIntransit(string.Join(",", realOrderIds.ToArray()), CommonMethod.GetWh(_unity), "Transfer");

                    LogEx.LogInfo("SubmitShippingIntransi-res:" + JsonEx.JsonConvert.JsonSerializer(syncRes));

                    // A batch smaller than five must be the last one, so the loop stops without
                    // another query.
                    if (realOrderIds.Count < 5)
                    {
                        break;
                    }
                    i++;
                }
            }
            #endregion   
        }

        /// <summary>
        /// 获取出库单号
        /// </summary>
        public List<string> GetShippingOrderIds(SearchParameters search)
        {
            #region 执行步骤
            //执行步骤
            var step = 0;

            //JS传的值没为类型，用object
            var stepObject = search.QueryModel.Items.FirstOrDefault(f => f.Field == "EXEC_STEP")?.Value;

            // A missing or non-numeric value leaves step at 0, and then no step filtering is done.
            int.TryParse(stepObject?.ToString(), out step);

            //执行时间
            DateTime finalExecTime = DateTime.MinValue;

            var execTimeObject = search.QueryModel.Items.FirstOrDefault(f => f.Field == "EXEC_TIME")?.Value;

            int execTime;

            int.TryParse(execTimeObject?.ToString(), out execTime);

            // EXEC_TIME counts minutes back from now, e.g. 30 gives a cutoff 30 minutes ago.
            if (execTime > 0)
            {
                finalExecTime = DateTime.Now.AddMinutes(-1 * execTime);
            }

            // A step needs a positive time window, otherwise the join filter would have no cutoff.
            if (step > 0 && finalExecTime == DateTime.MinValue)
            {
                throw new BusinessException("执行步骤大于0时，执行时间不能为空");
            }

            // Both items are removed so that AddParams does not turn them into view conditions.
            search.QueryModel.Items.RemoveAll(n => n.Field == "EXEC_STEP" || n.Field == "EXEC_TIME");
            #endregion

            ///视图
            search.QueryModel.Items.ForEach(f =>
            {
                // The prefix matches the remaining conditions to the view's alias A, which keeps
                // them unambiguous once B is joined.
                f.Prefix = "A";
            });

            var crud = _unity.Resolve<WMSCrudRepository>();

            crud.AddParams(search);

            var finalSql = "SELECT DISTINCT SHIPPING_ORDER_ID FROM V_SHIPPING_LIST AS A ";

            if (step > 0)
            {
                // The process list is joined only when a step is given.
                finalSql = finalSql + "JOIN SHIPPING_PROCESS_LIST AS B ON A.SHIPPING_ORDER_ID = B.ORDER_ID ";
            }

            // WHERE 1=1 lets the generated parameter clauses always start with AND.
            finalSql += "WHERE 1=1 " + crud.GetParamsSql(true, " AND ") + " ";

            if (step > 0)
            {
                // The step and the cutoff are formatted straight into the SQL text, keeping rows
                // of this step that ended at or after the cutoff.
                finalSql += string.Format("AND B.EXECUTE_OPSTEP_SC = {0} AND B.EXECUTE_E_DATE >= '{1}' ", step, finalExecTime.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            var orderIds = crud.SqlQueryByParams<Model.Models.shipping_order>(finalSql).Select(s => s.SHIPPING_ORDER_ID).ToList();



            // An order that has any process row with a step above the current one and below 60 has
            // moved on, e.g. for step 20, a row at 30 removes the order.
            if (step > 0)
            {
                ///过滤已完成此步骤的单据
                //执行步骤只有全部遍历成功之后才进SHIPPING_PROCESS_LIST
                //条件：大于当前步骤
                var executedOrderIds = _crud.GetByQuery<Model.Models.shipping_process_list>(n => orderIds.Contains(n.ORDER_ID) && n.EXECUTE_OPSTEP_SC > step && n.EXECUTE_OPSTEP_SC < 60).Select(s => s.ORDER_ID).Distinct().ToList();

                // Orders that have already moved past this step are dropped from the result.
                orderIds.RemoveAll(executedOrderIds);
            }

            return orderIds;
        }

    }
}
