/*
 * Plans replenishment moves into one target stocking zone for one owner. Exceute first loads the
 * related data in a fixed order. Process then groups the target-zone inventory by owner and SKU
 * and skips SKUs with no maximum set. For the rest it checks whether available stock plus pending
 * replenishment moves is below the SKU minimum, and works out the quantity needed to reach the
 * maximum. For each SKU that needs stock, that quantity and the matching source-zone rows go to
 * AutoMove. GenerateOptions and GetLocCondition build move options and a zone filter fragment from
 * the same shared fields.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BarCode;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Log;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SqlRepository.Query;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public partial class AutoCreateMoveProcess
    {

        private CrudRepositoryBase repo;
        private Quantum.Framework.IWmsWorkContext unity;

        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;

        /// <summary>
        /// Owner that the SKU and move-detail queries filter on and that every log message names.
        /// </summary>
        private string ownerid;

        private List<string> fromZoneIds;
        /// <summary>
        /// Target stocking zone, used in log messages and, with quotes escaped, in GetLocCondition.
        /// </summary>
        private string toZoneId;
        private List<vinventory> invs;
        private IAllocationInvProvide provide;
        private DefaultAssignInvProvide assignInvProvide;
        private IAssignInvProvideFactory assignProvide;
        /// <summary>
        /// Target-zone inventory rows that Process groups per owner and SKU; their distinct SKU ids
        /// limit the SKU and move-detail queries.
        /// </summary>
        private List<vinventory> toInvs;
        /// <summary>
        /// Source-zone rows; Process passes the ones matching each SKU to AutoMove, and their
        /// locations feed SetFromInvLoc.
        /// </summary>
        private List<vinventory> fromInvs;
        private List<v_sku_list> skus;
        /// <summary>
        /// Pending replenishment move lines; their quantity counts toward target-zone stock, so
        /// stock already being moved is not requested again.
        /// </summary>
        private List<v_inv_move_detail> moveDetails;
        private List<location> fromInvLocs;
        /// <summary>
        /// Setting whose VALUE is a comma-separated list of location categories; GenerateOptions
        /// switches the move reason when the source location's category is in it.
        /// </summary>
        private sys_setting locTypeSetting;
        /// <summary>
        /// Runs the load step and then the planning step; Process reads every list that the load
        /// step fills.
        /// </summary>
        public void Exceute()
        {
            SetRalationData();
            Process();
        }
        /// <summary>
        /// SetMoveDetails and SetToSkus read toInvs and SetFromInvLoc reads fromInvs, so SetToInv
        /// and SetFromInv must run before them; keep this order when adding steps.
        /// </summary>
        private void SetRalationData()
        {
            SetToInv();
            SetMoveDetails();
            SetToSkus();
            SetFromInv();
            SetFromInvLoc();
        }

        private void Process()
        {
            // Each early return ends the whole run: with no target rows, no source rows or no SKU
            // records there is nothing to compare or move.
            if (!toInvs.Any())
            {
                LogEx.LogInfo($"货主{ownerid}备货储区{toZoneId}未找到库存");
                return;
            }
            if (!fromInvs.Any())
            {
                LogEx.LogInfo($"货主{ownerid}来源储区{string.Join(",",fromZoneIds)}未找到可用库存");
                return;
            }
            
            if (!skus.Any())
            {
                return;
            }
            // One entry per owner and SKU pair holding all that pair's target-zone rows, so stock
            // spread over several locations is summed together.
            var skuInvs = this.toInvs.GroupBy(a => new { a.OWNER_ID, a.SKU_ID }).ToDictionary(n => n.Key, v => v.ToList());
            foreach (var skuInv in skuInvs)
            {
                // A SKU with no record gives null here, which CheckHasSkuInvSetting rejects; the
                // log line uses null-conditional access so it still prints.
                var sku = this.skus.FirstOrDefault(s => s.OWNER_ID == skuInv.Key.OWNER_ID && s.SKU_ID == skuInv.Key.SKU_ID);
                LogEx.LogInfo($"货主{ownerid}货品{sku?.SKU_ID}最小库存数量{sku?.MIN_INV_QTY}最大库存数量{sku?.MAX_INV_QTY}");
                if (!CheckHasSkuInvSetting(sku))
                {
                    LogEx.LogInfo($"货主{ownerid}货品{sku?.SKU_ID}未设置库存限制数量");
                    continue;
                }
                if (!CheckIsNeedReplenishment(sku, skuInv.Value))
                {
                    LogEx.LogInfo($"货主{ownerid}货品{sku.SKU_ID}不需要补货");
                    continue;
                }
                // Example: maximum 100, available 30 and pending 10 give 60. The zero check
                // catches a SKU that passed the minimum test while already at or above its
                // maximum, e.g. when the minimum is above the maximum.
                var needQty = GetReplenishmentQty(sku, skuInv.Value);
                if (needQty == 0)
                {
                    LogEx.LogInfo($"货主{ownerid}货品{sku.SKU_ID}待补货量为0，不需要补货");
                    continue;
                }
                // Can be an empty list when the source zone holds none of this SKU; it is still
                // passed to AutoMove.
                List<vinventory> fromInv = this.fromInvs.Where(a => a.OWNER_ID == skuInv.Key.OWNER_ID && a.SKU_ID == skuInv.Key.SKU_ID).ToList();
                AutoMove(sku, needQty, fromInv);
            }
        }

        /// <summary>
        /// Builds replenishment options for a move from the given location. MoveReasonSC stays "10"
        /// unless the setting lists that location's category, and then it becomes "20"; with no
        /// setting or an empty VALUE the defaults are returned.
        /// </summary>
        private InvMoveOptions GenerateOptions(string loc)
        {
            InvMoveOptions options = new InvMoveOptions
            {
                ProcessStep = 10,
                MoveModeSC = "RFMove",
                MoveTypeSC = "Replenishment",
                MoveReasonSC = "10",
            };
            // Null when SetFromInvLoc did not load this location, and a null category never
            // matches the list.
            var fromInvLoc = this.fromInvLocs.FirstOrDefault(a => a.LOC == loc)?.LOC_CATEGORY_SC;
            if(locTypeSetting ==null || string.IsNullOrEmpty(locTypeSetting.VALUE))
            {
                return options;
            }
            // Entries are compared exactly with no trimming, so a VALUE of "A, B" yields " B",
            // which does not match category "B".
            var locs = locTypeSetting.VALUE.Split(",");
            if (locs.Contains(fromInvLoc))
            {
                options.MoveReasonSC = "20";
            }
            return options;
        }
        /// <summary>
        /// Returns an SQL fragment restricting results to the target zone, or an empty string when
        /// toZoneId is empty. Single quotes are doubled to keep the id inside the literal, e.g. A'1
        /// becomes 'A''1'.
        /// </summary>
        private string GetLocCondition()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(this.toZoneId))
            {
                sb.Append($" AND LOCATION.ZONE_ID IN ('{this.toZoneId.Replace("'", "''")}')");
            }
            return sb.ToString();
        }
        /// <summary>
        /// True when available target-zone stock plus quantity in pending replenishment moves is
        /// below the minimum. Example: available 30 and pending 10 against minimum 50 gives 40 &lt;
        /// 50, so true; with minimum 40 it is false because the test is strict.
        /// </summary>
        private bool CheckIsNeedReplenishment(v_sku_list sku, List<vinventory> skuInvs)
        {
            var skuInvSum = skuInvs.Sum(a => a.AVAILABLE_QTY) ?? 0;
            var moveQty = this.moveDetails.Where(a => a.OWNER_ID == sku.OWNER_ID && a.SKU_ID == sku.SKU_ID).Sum(a => a.MOVE_QTY) ?? 0M;
            var qty = skuInvSum + moveQty;
            if (qty < sku.MIN_INV_QTY)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Quantity that brings stock plus pending moves up to the maximum, never negative; a null
        /// maximum counts as 0 and so gives 0.
        /// </summary>
        private decimal GetReplenishmentQty(v_sku_list sku, List<vinventory> skuInvs)
        {
            var skuInvSum = skuInvs.Sum(a => a.AVAILABLE_QTY) ?? 0;
            var moveQty = this.moveDetails.Where(a => a.OWNER_ID == sku.OWNER_ID && a.SKU_ID == sku.SKU_ID).Sum(a => a.MOVE_QTY) ?? 0;
            var needQty = (sku.MAX_INV_QTY ?? 0) - skuInvSum - moveQty;
            if (needQty > 0)
            {
                return needQty;
            }
            return 0;
        }

        /// <summary>
        /// A SKU counts as configured only when its record exists and its maximum is neither null
        /// nor 0; the minimum is not checked here.
        /// </summary>
        private bool CheckHasSkuInvSetting(v_sku_list sku)
        {
            if (sku == null)
            {
                return false;
            }
            if ((sku.MAX_INV_QTY ?? 0) == 0)
            {
                return false;
            }
            return true;
        }
        private void SetToSkus()
        {
            var invSkuids = this.toInvs.Select(s => s.SKU_ID).Distinct().ToList();
            // Loads SKU records for this owner, limited to the SKUs present in toInvs.
            this.skus = this.repo.GetByQuery<v_sku_list>(a => a.OWNER_ID == ownerid && invSkuids.Contains(a.SKU_ID));
        }

        private void SetFromInvLoc()
        {
            var locs = this.fromInvs.Select(a => a.LOC).Distinct().ToList();
            // Loads location records for the distinct source locations so GenerateOptions can read
            // their category.
            this.fromInvLocs = this.repo.GetByQuery<location>(a => locs.Contains(a.LOC));
        }
        private void SetMoveDetails()
        {
            List<string> invSkuids = this.toInvs.Select(s => s.SKU_ID).Distinct().ToList();
            // Pending lines have move status 10 and move type Replenishment, the same type
            // GenerateOptions sets, for this owner and the SKUs in toInvs.
            this.moveDetails = this.repo.GetByQuery<v_inv_move_detail>(a => a.OWNER_ID == ownerid && invSkuids.Contains(a.SKU_ID) && a.MOVE_STATUS_SC == 10 && a.MOVE_TYPE_SC == "Replenishment");
        }
    }
    
}
