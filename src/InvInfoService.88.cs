using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Resource;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Consts;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract;
using SCM.WMS7.CORE_BLL;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Resource;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Client;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.ProcessorHelper;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Common.ShardingDb;
using SCM.WMS7.Service.Common.SqlBuilder;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Work;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public class InvInfoService : BaseService, IOutboundInfoService
    {

        private readonly NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Template cache keyed by template id, rebuilt by PreReplenshmentLoadData; both the
        /// existence check and the quantity check read it, so it must be loaded for the same task
        /// list first.
        /// </summary>
        private Dictionary<string, replenishment_template> replenshmentTemplates { get; set; }
        public InvMoveServiceNew InvMoveService { get; set; }

        private void CheckReplenishmentTemplateExist(List<replenishment> replenishmentList)
        {
            // Every task whose template id is not a loaded key is listed; a non-empty list throws.
            var loadReplenishmentInvalidTemplate = replenishmentList.Where(w => !replenshmentTemplates.Keys.Contains(w.REPLENISHMENT_TEMPLATE_ID)).Select(s => s.REPLENISHMENT_TEMPLATE_ID).Plain(",");
            if (!string.IsNullOrEmpty(loadReplenishmentInvalidTemplate))
            {
                throw new BusinessException(@"补货模板不存在[" + loadReplenishmentInvalidTemplate + "]");
            }
        }

        private void PreReplenshmentLoadData(IWmsWorkContext unity, List<replenishment> replenishmentList)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var templateIds = replenishmentList.Select(s => s.REPLENISHMENT_TEMPLATE_ID).Distinct().ToList();
            replenshmentTemplates = repo.GetByQuery<replenishment_template>(a => templateIds.Contains(a.REPLENISHMENT_TEMPLATE_ID)).ToDictionary(t => t.REPLENISHMENT_TEMPLATE_ID, v => v);
        }


        private void UpdateToLpnByLoc(CrudRepositoryBase repo, replenishment r)
        {
            var loc = repo.GetByID<location>(r.TO_LOC);
            // Only a destination location with IS_LOSE_ID "Y" replaces the target LPN with "N/A";
            // an unknown location leaves it as is.
            if (loc != null && loc.IS_LOSE_ID == "Y")
            {
                r.TO_LPN_ID = "N/A";
            }
        }


        /// <summary>
        /// 创建并确认按单分配的批次
        /// </summary>
        /// <param name ="unity"></ param >
        /// < param name="invMove"></ param >
        /// < param name="details"></ param >
        public void CreateAndConfirm(IWmsWorkContext unity, InvMoveEditDTO invMove, List<InvMoveDetailEditDTO> details)
        {
            var service = unity.Resolve<InvMoveService>();
            service.SetData(invMove);
            // The first detail reported as failed aborts the batch before completed details are
            // added or anything is committed.
            var result = service.AddDetails(details).FirstOrDefault(n => n.IS_OK == "N");
            if (result != null)
            {
                throw new BusinessException(result.ERROR_MSG, result.ERROR_MSG_CODE);
            }
            service.AddComplatedDetails();
            // Commit is reached only when every detail passed.
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }



        /// <summary>
        /// 根据原补货信息，生成新的补货信息
        /// </summary>
        /// <param name="newReplenishment"></param>
        /// <param name="oldReplenishment"></param>
        /// <returns></returns>
        private replenishment OrganizationSplitReplenishment(replenishment newReplenishment, replenishment oldReplenishment)
        {
            replenishment replenishment = oldReplenishment.MapData(new replenishment(), null, "", false, false, true, false);
            replenishment.REPLENISHMENT_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT");
            replenishment.ORIGINAL_REPLENISHMENT_ID = oldReplenishment.REPLENISHMENT_ID;
            // The split task carries only the unconfirmed remainder, e.g. task 10 with 4 confirmed
            // gives a new task of 6 with confirmed 0.
            replenishment.REP_TASK_QTY = newReplenishment.REP_TASK_QTY - newReplenishment.REP_CONFIRM_QTY;
            replenishment.REP_QTY = replenishment.REP_TASK_QTY;
            replenishment.REP_CONFIRM_QTY = 0;
            replenishment.REPLENISHMENT_STATUS_SC = oldReplenishment.REPLENISHMENT_STATUS_SC;
            // Move link, executor and execution date are cleared so the split starts as an
            // unexecuted task, while ORIGINAL_REPLENISHMENT_ID keeps it traceable to its source.
            replenishment.MOVE_ID = "";
            replenishment.IS_PRINT = (oldReplenishment.IS_PRINT);
            replenishment.FROM_LPN_ID = oldReplenishment.FROM_LPN_ID;
            replenishment.TO_LPN_ID = oldReplenishment.TO_LPN_ID;
            replenishment.EXECUTE_BY = null;
            replenishment.EXECUTE_DATE = null;
            AutoFillModelData(replenishment, isNew: true);
            return replenishment;
        }



        /// <summary>
        /// 检查允许修改参数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="r"></param>
        /// <param name="toloc"></param>
        /// <param name="options"></param>
        private void CheckEditSetting(IWmsWorkContext unity, replenishment r, string toloc, ReplenishmentOptions options)
        {
            // Without a template, or when it allows unlimited edits, no edit restriction applies.
            var template = unity.Resolve<CrudRepositoryBase>().GetByID<replenishment_template>(r.REPLENISHMENT_TEMPLATE_ID);
            if (template == null)
            {
                return;
            }
            if (template.IsEditNoLimit())
            {
                return;
            }
            // An empty or unchanged destination is not an edit, so only a real change needs
            // template permission.
            if (!string.IsNullOrEmpty(toloc) && toloc != r.TO_LOC && !template.IsAllowEditToLoc())
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]不允许修改至货位"), r.REPLENISHMENT_TEMPLATE_ID));
            }
            if (options != null && !string.IsNullOrEmpty(options.FromLpnId) && options.FromLpnId.GetRealString() != r.FROM_LPN_ID.GetRealString() && !template.IsAllowEditFromLpn())
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]不允许修改来源LPN"), r.REPLENISHMENT_TEMPLATE_ID));
            }
        }

        private void CheckEditReplenishmentQuantitySetting(replenishment r, string isSplit)
        {
            // A split, or a task whose quantity still equals the planned quantity, needs no
            // permission; null quantities count as zero on both sides.
            if (isSplit == "Y" || r.REP_TASK_QTY.GetValueOrDefault() == r.REP_QTY.GetValueOrDefault())
            {
                return;
            }

            // The indexer throws if the template id was never loaded, so
            // CheckReplenishmentTemplateExist must run before this check.
            if (!replenshmentTemplates[r.REPLENISHMENT_TEMPLATE_ID].IsAllowEditReplenishmentQuantity())
            {
                throw new BusinessException(string.Format(C.R("补货模板[{0}]补货数量与补货确认数量不一致"), r.REPLENISHMENT_TEMPLATE_ID));
            }
        }


        private void CheckReplenishmentLpnInvQty(IWmsWorkContext unity, replenishment r, ReplenishmentOptions options)
        {
            // Checked only when a different source LPN is supplied; an empty or unchanged LPN
            // skips the stock check.
            if (options != null && !string.IsNullOrEmpty(options.FromLpnId) && options.FromLpnId.GetRealString() != r.FROM_LPN_ID.GetRealString())
            {
                var skuService = unity.Resolve<ISkuPackService>();
                skuService.Init(r.PACK_ID);
                var packDetail = skuService.GetPackByUom(r.UOM_ID);
                if (packDetail == null || packDetail.PACK_LEVEL != "4")//不是箱的补货，无需检查修改后库存是否正确
                {
                    return;
                }

                var repo = unity.Resolve<CrudRepositoryBase>();
                var inventoryList = repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == options.FromLpnId && n.INV_QTY > 0, false).Select(n => new { INV_QTY = n.INV_QTY, AVAILABLE_QTY = n.AVAILABLE_QTY }).ToList();
                // Any row whose stock exceeds its available quantity means part of the pallet is
                // already taken, so the swap is refused.
                if (inventoryList.Any(n => n.INV_QTY > n.AVAILABLE_QTY))
                {
                    throw new BusinessException(string.Format(C.R("托盘[{0}]库存量被占用"), options.FromLpnId));
                }
                var totalQty = inventoryList.Sum(n => n.INV_QTY);
                // The whole pallet must equal the task quantity exactly, e.g. a pallet of 48 fits
                // a task of 48 but not 40; an LPN with no positive stock sums to zero.
                if (totalQty != r.REP_TASK_QTY)
                {
                    throw new BusinessException(string.Format(C.R("托盘[{0}]库存量[{1}]不等于补货量[{2}]"), options.FromLpnId, inventoryList.Sum(n => n.INV_QTY), r.REP_TASK_QTY));
                }
            }
        }


        /// <summary>
        /// 补货任务始补货分配替换拣货
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="r"></param>
        /// <param name="picks"></param>
        private void AutoAllocate(IWmsWorkContext unity,replenishment r , List<inv_move_pick_detail> picks)
        {
            //判断是否需要将该补货任务补货分配给出库单
            if (!string.IsNullOrEmpty(r.SHIPPING_ORDER_ID) && r.ORDER_LINE_ID!=null )
            {
                // Exceptions are only logged, so a failed auto-allocation never reaches the caller
                // of the replenishment.
                try
                {
                    var repo = unity.Resolve<CrudRepositoryBase>();
                    var lineId = r.ORDER_LINE_ID.Value;
                    var od = repo.Get<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == r.SHIPPING_ORDER_ID && n.LINE_ID == lineId);
                    if (od == null || od.ORDER_STATUS_SC.IsIn(new[] { CommonStatus.Closed, CommonStatus.Cancelled }))
                    {
                        return;
                    }
                    // Remaining need is order minus allocated, picked and shipped, e.g. 100 - 30 -
                    // 20 - 10 = 40; a null in any term gives zero, so nothing is allocated.
                    var unallocateQty = (((od.ORDER_QTY - od.ALLOCATED_QTY) - od.PICKED_QTY) - od.SHIPPED_QTY).GetValueOrDefault();
                    if (unallocateQty <= 0)
                    {
                        return;
                    }
                    var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                    cacheShippingOrderRelatedData.Register(r.SHIPPING_ORDER_ID);
                    //预包不需要补货分配
                    if (cacheShippingOrderRelatedData.GetOrderProcess().IS_ORDER_STOCKUP == "Y")
                        return;

                    unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var unitWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var allocationProcessor = unity.Resolve<AllocationProcessor>();
                    allocationProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    allocationProcessor.SetIsProcessIgnoreStatus(true);
                    allocationProcessor.IsUsedNewUpdateOrder = true;
                    // Inventory is searched by the moved pick details, mapping LOC to TO_LOC; any
                    // other field name falls back to CASE_ID.
                    var searchparam = picks.BuildKeyOrGroupSearchParameters((field, d) =>
                    {
                        switch (field)
                        {
                            case "LOT":
                                return d.LOT;
                            case "LOC":
                                return d.TO_LOC;
                            case "LPN_ID":
                                return d.LPN_ID;
                            default:
                                return d.CASE_ID;
                        }
                    }, true, "LOT", "LOC", "LPN_ID", "CASE_ID");
                   
                    var invents = repo.GetByPage<vinventory>(searchparam, orderclause: "").ToList();
                    // Allocation draws at most the remaining need of this one order line from that
                    // inventory.
                    var pickList = allocationProcessor.GenerateShippingPickDetails(new List<shipping_order_detail>() { od }, invents, unallocateQty, false);
                    allocationProcessor.SetProcessData(pickList);
                    allocationProcessor.Exceute(r.SHIPPING_ORDER_ID);
                    // This allocation commits through its own wrapper.
                    unitWrap.Commit();
                }
                catch(Exception ex)
                {
                    LogEx.LogInfo($"补货任务[{r.REPLENISHMENT_ID}]触发自动分配失败"+ex.Message);
                }
            }
        }
    }
}
