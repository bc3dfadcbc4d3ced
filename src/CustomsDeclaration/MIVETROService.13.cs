/*
 * Recalculates an outbound wave's status and aggregate totals from the shipping orders in it, then
 * refreshes the executor and timestamps on each of the wave's per-status tracking rows. The wave
 * is found directly by id, or through the first wave detail row that references a given shipping
 * order. All repositories, the unit of work and the outbound helper come from the supplied work
 * context, so every update lands in that shared unit of work. Saving happens only at the end, and
 * only when the caller asks for a commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IdentityModel.Tokens.Jwt;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.UserSession;
using System.Web;
using SCM.WMS7.DTO.Basic;
using Newtonsoft.Json;
using SCM.TMS7.Service.IService;
using SCM.TMS7.DTO.Resp;
using SCM.TMS7.DTO.OrderTrackDto;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using SCM.WMS7.DTO.Outbound;
using static SCM.WMS7.DTO.Enum.VasStatus;
using static SCM.WMS7.DTO.Enum.CommonStatus;
using Microsoft.AspNetCore.Mvc;
using SCM.WMS7.Service.Outbound;
using System.Data.Common;
using SCM.WMS7.Service.Inbound;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 更新波次状态
        /// </summary>
        private void ExecUpdateWaveStatus(string shippingorderid, string waveid = "", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, bool isCommit = true)
        {
            // Every dependency is resolved from the same context, so updates made through these
            // repositories all belong to the unit of work committed at the end.
            var waveRep = unity.Resolve<CrudRepository<wave>>();
            var wavedetailRep = unity.Resolve<CrudRepository<wave_detail>>();
            var wavestatusrep = unity.Resolve<CrudRepository<wave_status>>();
            var orderRep = unity.Resolve<CrudRepository<shipping_order>>();
            var shipping_udfRep = unity.Resolve<CrudRepository<shipping_udf>>();
            var orderdetailRep = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var process_listRep = unity.Resolve<CrudRepository<shipping_process_list>>();
            var _crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var _uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundService = unity.Resolve<OutboundCommonMethod>();
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            wave waveModel = null;
            // A non-empty wave id takes precedence over the shipping order id. If neither finds a
            // wave, the method returns without changing or committing anything.
            if (!string.IsNullOrEmpty(waveid))
            {
                waveModel = waveRep.GetByID(waveid);
            }
            else if (!string.IsNullOrEmpty(shippingorderid))
            {
                // Only the first matching detail row is used, so the shipping order is assumed to
                // belong to a single wave.
                var waved = wavedetailRep.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).FirstOrDefault();
                if (waved != null)
                {
                    waveModel = waveRep.GetByID(waved.WAVE_ID);
                }
            }
            if (waveModel != null)
            {
                var wavedetaillist = wavedetailRep.GetByQuery(q => q.WAVE_ID == waveModel.WAVE_ID).ToList();
                // Distinct order ids are needed because one order can have several detail rows in
                // the wave; they drive ORDER_COUNT and the follow-up queries.
                var orderidlist = wavedetaillist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var orderlist = orderRep.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();
                var udflsst = shipping_udfRep.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();
                var cancelOrCloseOrders = orderlist.Where(p => new List<int>() { CommonStatus.Closed, CommonStatus.Cancelled }.Contains(p.ORDER_STATUS_SC));
                var cancelOrCloseOrderIds = cancelOrCloseOrders?.Select(p => p.SHIPPING_ORDER_ID).ToList();
                // Process rows of closed or cancelled orders are left out, so only live orders
                // influence the computed wave status.
                var orderProcesslist = process_listRep.GetByQuery(q => orderidlist.Contains(q.ORDER_ID) && !cancelOrCloseOrderIds.Contains(q.ORDER_ID));
                if (waveModel != null)
                {
                    string shippingorderidlist = string.Join("','", orderidlist.ToArray());
                    // Only the quantity and identifier columns are projected, which keeps the row
                    // set small for the aggregation below.
                    var orderdetaillist = orderdetailRep.GetQueryableByQuery(n => orderidlist.Contains(n.SHIPPING_ORDER_ID), isNoTracking: false).Select(n => new { n.SKU_ID, n.LPN_ID, n.CASE_ID, n.ORDER_QTY, n.PICKED_QTY, n.ALLOCATED_QTY, n.SHIPPED_QTY, n.REVIEWED_QTY, n.STOCKUP_QTY }).ToList();
                    // With live process rows, the status comes from the outbound helper. Otherwise
                    // it is Closed if any order is Closed, else Cancelled. For example, one
                    // Cancelled and one Closed order gives Closed, and all Cancelled gives
                    // Cancelled. No orders at all also falls to Cancelled.
                    waveModel.WAVE_STATUS_SC = (orderProcesslist != null && orderProcesslist.Any()) ? outboundService.GetWaveStatus(orderProcesslist).ToString() : (cancelOrCloseOrderIds.Any() && orderlist.Any(a => a.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)) ? CommonStatus.Closed.ToString() : CommonStatus.Cancelled.ToString();
                    waveModel.ORDER_COUNT = orderidlist.Count;
                    waveModel.TOTAL_ORDER_QTY = orderlist.Sum(s => s.TOTAL_ORDER_QTY);
                    waveModel.SKU_COUNT = orderdetaillist.Select(n => n.SKU_ID).Distinct().Count();
                    // Empty and "N/A" case ids are placeholders and are not counted. For example,
                    // the ids C1, C1, N/A and an empty value count as 1. LPNs on the next line
                    // follow the same rule.
                    waveModel.TOTAL_CASE_COUNT = orderdetaillist.Where(n => !string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A").Select(n => n.CASE_ID).Distinct().Count();
                    waveModel.TOTAL_LPN_COUNT = orderdetaillist.Where(n => !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();
                    waveModel.TOTAL_ALLOCATED_QTY = orderdetaillist.Sum(s => s.ALLOCATED_QTY);
                    waveModel.TOTAL_PICKED_QTY = orderdetaillist.Sum(s => s.PICKED_QTY);
                    waveModel.TOTAL_REVIEWED_QTY = orderdetaillist.Sum(s => s.REVIEWED_QTY);
                    waveModel.TOTAL_SHIPPED_QTY = orderdetaillist.Sum(s => s.SHIPPED_QTY);
                    waveModel.TOTAL_STOCKUP_QTY = orderdetaillist.Sum(s => s.STOCKUP_QTY);
                    waveRep.Update(waveModel);
                    // These helpers receive the wave only after its new status and totals are set.
                    UpdateContarner(waveModel, _crudRepositoryBase);
                    UpdateLocConverge(waveModel.LOC_CONVERGE, _crudRepositoryBase);
                }
                // Rows whose STATUS is New are not touched. Each other row asks the helper for the
                // wave's progress at that step.
                var wavestatuslist = wavestatusrep.GetByQuery(q => q.WAVE_ID == waveModel.WAVE_ID).ToList();
                foreach (var l in wavestatuslist)
                {
                    if (l.STATUS != OrderStatus.New)
                    {
                        var val = outboundService.GetWaveStatus(orderProcesslist, l.STATUS.ToString());
                        if (val != OrderStatus.New)
                        {
                            DateTime? eDate = null;
                            l.EXECUTE_BY = loginUser.UserID;
                            // An existing begin date is kept, so re-running the method does not
                            // move the start time forward.
                            l.EXECUTE_B_DATE = l.EXECUTE_B_DATE ?? DateTime.Now;
                            // A value that is a multiple of 10 (for example 30) sets the end date,
                            // keeping any earlier one. Any other value (for example 35) clears the
                            // end date back to null.
                            if (val % 10 == 0)
                                l.EXECUTE_E_DATE = l.EXECUTE_E_DATE ?? DateTime.Now;
                            else
                                l.EXECUTE_E_DATE = eDate;
                            this.AutoFillModelData(l);
                            wavestatusrep.Update(l);
                        }
                        else
                        {
                            // A step that has reverted to New loses its executor and both dates.
                            l.EXECUTE_BY = "";
                            l.EXECUTE_B_DATE = null;
                            l.EXECUTE_E_DATE = null;
                            this.AutoFillModelData(l);
                            wavestatusrep.Update(l);
                        }
                    }
                }
                // A caller passing false can fold these changes into its own larger commit on the
                // same unit of work.
                if (isCommit)
                    _uow.Commit();
            }
        }
    }
}
