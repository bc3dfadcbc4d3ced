/*
 * Binds picked shipping lines to a container after checking that every order involved shares the
 * same SO_UDF1–SO_UDF3 values, both among themselves and with any order already in that container.
 * The checks and the binding run in one database transaction on the unit of work.
 * PickBindingContainer does the actual binding, and a result of "N" from it is turned into an
 * exception so the transaction rolls back. After the commit, the wave status is refreshed on a
 * separate task in a child container, so its failures never reach the caller.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit.BaseInfo;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Contract.Configration;
using SCM.WMS7.DTO.BaseInfo;
using System.Collections.Generic;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using SCM.WMS7.Model.PrintCommand;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using System;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Util;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO.Edit.Common;
using SCM.WMS7.DTO.SystemManage;
using SCM.WMS7.DTO.Pop;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Contract.Config;
using System.ServiceModel;
using SCM.WebWork.Contract.IService.LableTemplet;
using SCM.WebWork.Contract.LableTemplet;
using SCM.WMS7.Model.Models.ViewModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Security;
using Dapper;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// pickSearchDto selects the pick lines and the target container, and pickSaveDto is passed
        /// unchanged to PickBindingContainer; returns EXEC_RESULT "Y" on success, otherwise "N"
        /// with ERROR_MSG.
        /// </summary>
        public WebApiResult PickAndBindingContainerWS(ShippingPickBindingContainerDTO pickSearchDto, ShippingPickBindingContainerDTO pickSaveDto)
        {
            // 参数必填校验
            if (string.IsNullOrWhiteSpace(pickSearchDto.SHIPPING_CONTAINER_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000113") };
            }

            // The validation returns further down leave this transaction uncommitted, and the
            // finally block only disposes it.
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var shippingOrderRef = unity.Resolve<CrudRepositoryBase>();
                var repository = unity.Resolve<UnitOfWork<scmwmsContext>>();

                var currentQueryDto = new SearchParameters();
                // Copies the filled fields of pickSearchDto into query conditions on
                // shipping_pick_detail; an empty condition list would match every pick line, so it
                // is refused.
                CommonMethod.GetSqlWhereByModel<ShippingPickBindingContainerDTO, shipping_pick_detail>(currentQueryDto, pickSearchDto);
                if (!currentQueryDto.QueryModel.Items.Any())
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000112") };
                }

                // Any order already bound to the container supplies the UDF values that new lines
                // must match; an empty container has no such row, and the comparison against it is
                // skipped.
                var exsitContainerDetail =
                    shippingOrderRef.Get<shipping_container_detail>(q =>
                        q.SHIPPING_CONTAINER_ID == pickSearchDto.SHIPPING_CONTAINER_ID);
                shipping_udf exsitContainerUdf = null;
                if (exsitContainerDetail != null)
                {
                    exsitContainerUdf = shippingOrderRef.Get<shipping_udf>(q =>
                        q.SHIPPING_ORDER_ID == exsitContainerDetail.SHIPPING_ORDER_ID);
                }
                IQueryable<shipping_pick_detail> newPickDetails = repository.DataContext.shipping_pick_detail.Where(currentQueryDto.QueryModel);

                // Only lines that still have allocated quantity on open orders (not Closed or
                // Cancelled) take part in the UDF checks.
                List<shipping_pick_detail> pickDetails = newPickDetails
                    .Where(w=>w.ALLOCATED_QTY>0 && w.ORDER_STATUS_SC != CommonStatus.Closed && w.ORDER_STATUS_SC != CommonStatus.Cancelled)
                    .OrderBy(o => o.ALLOCATED_QTY)
                    .ToList();
                // 根据货主过滤
                if (pickDetails.Any() && !string.IsNullOrEmpty(pickSearchDto.CUSTOMER_ID))
                {
                    var orderids = pickDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var tradePartners =
                        shippingOrderRef.GetByQuery<shipping_trade_partner>(q =>
                            orderids.Contains(q.SHIPPING_ORDER_ID) && q.CUSTOMER_ID == pickSearchDto.CUSTOMER_ID, true,
                            false);
                    // Keeps only orders whose trade partner has the requested CUSTOMER_ID; if none
                    // match, pickDetails becomes empty and the UDF checks below are skipped.
                    orderids = tradePartners.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    pickDetails = pickDetails.Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                }

                if (pickDetails.Any())
                {
                    var refOrderIds = pickDetails.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                    var orderUdfData = shippingOrderRef.GetByQuery<shipping_udf>(q => refOrderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
                    // Example: order A with (X,Y,Z) and order B with (X,Y,W) form two groups, so
                    // the request fails with 000114.
                    var newUnfGroupData = orderUdfData.GroupBy(g => new { g.SO_UDF1, g.SO_UDF2, g.SO_UDF3 });
                    // 如果装箱里面的所有波次的订单，所有的UDF不一样
                    if (newUnfGroupData.Count() > 1)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000114") };

                    }

                    // Example: the new orders all carry (X,Y,Z) but the container already holds an
                    // order with (X,Y,Q); SO_UDF3 differs, so the request fails with 000115.
                    if (exsitContainerUdf != null &&
                        newUnfGroupData.Count() == 1 &&
                        (exsitContainerUdf.SO_UDF1 != newUnfGroupData.First().Key.SO_UDF1 ||
                        exsitContainerUdf.SO_UDF2 != newUnfGroupData.First().Key.SO_UDF2 ||
                        exsitContainerUdf.SO_UDF3 != newUnfGroupData.First().Key.SO_UDF3)
                        )
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000115") };
                    }
                }

                var result = this.PickBindingContainer(pickSearchDto, pickSaveDto);


                if (result.EXEC_RESULT == "N")
                {
                    // Throwing routes the failure through the catch block, which rolls back the
                    // checks and any partial binding.
                    throw new Exception(result.ERROR_MSG);
                }
                // The commit happens before the wave update, so the binding stays saved even if
                // the update fails.
                trans.Commit();

                // 更新波次状态
                if (!string.IsNullOrEmpty(pickSearchDto.WAVE_ID))
                {
                    var wh = unity.Resolve<WHConfigQueryDTO>();
                    // The task context is created here on the calling thread and applied inside
                    // the task body.
                    var task = new Quantum.FrameWorkCore.CommonModels.TaskContext();

                    ScopedTask updateTask = new ScopedTask(new Action(() =>
                    {
                        task.SetTaskContext();

                        // The child container gives the background work its own work context,
                        // separate from this request's unit of work.
                        using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var chidContainerWorkContext = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
                            var outCommon = chidContainerWorkContext.Resolve<OutboundCommonMethod>();
                            try
                            {
                                outCommon.UpdateWaveStatus(null, pickSearchDto.WAVE_ID, null,
                                    chidContainerWorkContext, true);
                            }
                            catch (Exception ex)
                            {
                                // Errors are only logged, because the caller has already received
                                // its result.
                                LogEx.LogDebug(ex.Message);
                            }
                        }
                    }));
                    updateTask.Start();
                }

            }
            catch (Exception ex)
            {
                try
                {
                    // Resetting the unit of work discards tracked changes before the rollback; a
                    // failure in either step is logged and does not replace the original error.
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception exerr)
                {
                    LogEx.LogDebug(exerr.Message);
                }
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                // Runs on every path, including the early validation returns inside the try block.
                trans.Dispose();
            }
            return new WebApiResult { EXEC_RESULT = "Y" };
        }
    }
}
