/*
 * Applies voice-pick callback data to outbound records: it cancels allocation for the orders named
 * in a callback, attaches matching pick-detail rows and shipping containers to each callback item,
 * and recomputes container status per wave. UpdateWaveAndContainer runs its work as a ScopedTask
 * in a child container, then calls UpdateWaveContainer once for each wave and container pair.
 * UpdateWaveContainer compares stocked-up and picked quantities to choose a container status. It
 * writes that status only when the container already has a status row at 12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Tms;
using SCM.WMS7.DTO.WM;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Api;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.DataHelper;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private void ProcessBelremexVoicePickCancel(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            // Duplicate order codes are removed, so each order is passed only once in the single
            // comma-joined string given to CancelAllocate.
            var orderIds = data.Select(c => c.Code).Distinct();
            var resultLists = _outboundInfoService.CancelAllocate(string.Join(",", orderIds), default, default, default);
            // If any result has IS_OK "N", the whole call fails, and the ERROR_MSG of every
            // returned result is joined into the exception text.
            if (resultLists.Any(c => c.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(",", resultLists.Select(c => c.ERROR_MSG)));
            }
        }

        /// <summary>
        /// 根据波次更新容器表
        /// </summary>
        private void UpdateWaveAndContainer(Dictionary<string, List<string>> containerCodeWaveList)
        {
            // An empty dictionary returns before any config is resolved or a task is created.
            if (!containerCodeWaveList.Any())
            {
                return;
            }
            var wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            var task = new TaskContext();
            // The work runs inside a ScopedTask with its own child container, and services are
            // resolved from that child context. Exceptions inside are only logged and never reach
            // the caller.
            var s = new ScopedTask(() =>
            {
                task.SetTaskContext();
                using var child = UnityTool.GetCreateChildContainer(ref wh);
                var childCtx = child.WorkContext as IWmsWorkContext;
                var outboundCommonMethod = childCtx.Resolve<OutboundCommonMethod>();
                try
                {
                    foreach (var item in containerCodeWaveList)
                    {
                        // The dictionary key is a container code and the value is its wave ids.
                        // Duplicates are dropped, so each wave is updated once per container.
                        var waveIds = item.Value.Distinct().ToList();
                        foreach (var waveId in waveIds)
                        {
                            outboundCommonMethod.UpdateWaveStatus(default, waveId, default, childCtx);
                            // An empty toloc is passed and the container code is used as tolpnid,
                            // so only stock-up lines moved to this container are counted.
                            childCtx.Resolve<BaseInfoService>().UpdateWaveContainer(waveId, "", item.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogError(ex.ToString());
                }
            });
            s.Start();
        }

        /// <summary>
        /// 更新波次和容器
        /// </summary>
        /// <param name="WaveId"></param>
        /// <param name="toloc"></param>
        /// <param name="tolpnid"></param>
        /// <param name="Iscompel"></param>
        /// <returns></returns>
        public string UpdateWaveContainer(string WaveId, string toloc, string tolpnid, string Iscompel = "N")
        {
            string strsql = string.Empty;
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var wave_detail_dal = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<wave_detail>>();
            var shipping_container_dal = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_container>>();
            var shipping_container_status_dal = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_container_status>>();
            // The wave details give the order ids. Stock-up lines are then limited to those orders
            // and to the target container.
            var wave_detail_list = wave_detail_dal.GetByQuery(s => s.WAVE_ID == WaveId);
            var order_list = wave_detail_list.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var stockupline_list = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<shipping_stockup_detail>>().GetByQuery(s => order_list.Contains(s.SHIPPING_ORDER_ID) && s.TO_LPN_ID == tolpnid);
            try
            {
                if (stockupline_list != null && stockupline_list.Count > 0)
                {
                    var shippcontainer = shipping_container_dal.GetByQuery(s => s.SHIPPING_CONTAINER_ID == tolpnid).FirstOrDefault();
                    // The status comes from the totals over all matching lines. For example,
                    // STOCKUP_QTY 10 against PICKED_QTY 7 gives 11, and 10 against 10 gives 12.
                    var qty = stockupline_list.Sum(s => s.STOCKUP_QTY);
                    var confirmqty = stockupline_list.Sum(s => s.PICKED_QTY);
                    int l_Status = 0;
                    //根据数据以下条件判断容器是否装车完成
                    if (confirmqty == qty)
                    { l_Status = 12; }
                    else
                    {
                        l_Status = 11;
                    }

                    // Iscompel "Y" forces status 12 even when the picked quantity is short.
                    if (Iscompel == "Y")
                    { 
                        l_Status = 12; 
                    }
                    // The container is updated only if a status row already exists for it with
                    // STATUS 12. Otherwise nothing is written here.
                    var containerstatus = shipping_container_status_dal.GetByQuery(s => s.ORDER_ID == shippcontainer.SHIPPING_CONTAINER_ID && s.STATUS == 12).FirstOrDefault();
                    if (containerstatus != null)
                    {
                        // At status 12 the row's end time is stamped. At status 11 its begin time
                        // is stamped instead.
                        if (l_Status == 12)
                        {
                            containerstatus.EXECUTE_E_DATE = DateTime.Now;
                            containerstatus.EXECUTE_BY = loginUser.UserID;
                        }
                        else
                        {
                            containerstatus.EXECUTE_B_DATE = DateTime.Now;
                            containerstatus.EXECUTE_BY = loginUser.UserID;
                        }
                        containerstatus.UPDATED_DATE = DateTime.Now;
                        containerstatus.UPDATED_BY = loginUser.UserID;

                        shipping_container_status_dal.Update(containerstatus);
                        shippcontainer.UPDATED_DATE = DateTime.Now;
                        shippcontainer.UPDATED_BY = loginUser.UserID;
                        shippcontainer.STATUS = l_Status;
                        shipping_container_dal.Update(shippcontainer);
                    }
                }

                // Commit runs even when no line matched and nothing was changed.
                _unitofWork.Commit();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return strsql;
        }

        private void SetDataShippingPickDetail(List<BelremexVoicePickCallBackDTO> data)
        {
            var shipping_pick_detail_dal = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_pick_detail>>();
            var SHIPPING_ORDER_ID = data.Select(c => c.Code).Distinct().ToList();
            // Convert.ToDecimal is applied to each Line, so a non-numeric line value throws before
            // any query runs.
            var ORDER_LINE_ID = data.Select(c => Convert.ToDecimal(c.Line)).Distinct().ToList();
            var SKU_ID = data.Select(c => c.ProCode).Distinct().ToList();
            var LOC = data.Select(c => c.LocCode).Distinct().ToList();
            // The query keeps only rows of the callback's orders with ORDER_STATUS_SC 10. It is
            // then narrowed by separate sets of line, SKU and location. These sets can still pair
            // values from different callback items, so each item is matched exactly below.
            var shippingPicks = shipping_pick_detail_dal.GetByQuery(p => SHIPPING_ORDER_ID.Contains(p.SHIPPING_ORDER_ID) && p.ORDER_STATUS_SC == 10)
                                                        .Where(c => ORDER_LINE_ID.Contains(Convert.ToDecimal(c.ORDER_LINE_ID)) && SKU_ID.Contains(c.SKU_ID) && LOC.Contains(c.LOC)).ToList();

            foreach (var dto in data)
            {
                // Each item gets only the rows whose order, line, SKU and location all equal its
                // own. The list may be empty.
                dto.ShippingPickDetails = shippingPicks.Where(c =>
                 {
                     return c.SHIPPING_ORDER_ID == dto.Code &&
                    c.ORDER_LINE_ID == Convert.ToDecimal(dto.Line) &&
                     c.SKU_ID == dto.ProCode && c.LOC == dto.LocCode;
                 }).ToList();
                // PICKED_BY is set on the shared entity objects. If two items match the same row,
                // the later item's OptCode wins.
                dto.ShippingPickDetails.ForEach(x => { x.PICKED_BY = dto.OptCode; });
            }
        }

        private void SetDataContainer(IEnumerable<BelremexVoicePickCallBackDTO> data, IEnumerable<shipping_container> containers)
        {
            foreach (var item in data)
            {
                // Each item takes the first container whose id equals its BoxCode, or null when
                // none matches.
                item.ShippingContainer = containers.FirstOrDefault(c => c.SHIPPING_CONTAINER_ID == item.BoxCode);
            }
        }

    }
}
