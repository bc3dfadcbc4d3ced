/*
 * Creates replenishment inventory moves for one owner, topping up each SKU in a destination zone
 * from stock held in one or more source zones. Init stores the owner, the zones and a cached
 * system setting. Exceute then loads destination inventory, pending replenishment move lines, SKU
 * limit settings, source inventory and source locations into fields, and Process walks the
 * destination stock SKU by SKU. A SKU is replenished only when its destination available quantity
 * plus pending moves falls below its minimum, and the amount requested fills it up to its maximum.
 * AutoMove spreads that amount across source location and key-lot groups, earliest production date
 * first, asks the move service for a target location inside the destination zone, and creates one
 * move per group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    /// <summary>
    /// Use it by constructing, calling Init, then Exceute; every query and decision in Exceute
    /// reads the fields that Init sets.
    /// </summary>
    public class AutoCreateMoveProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;
        private string ownerid;
        private List<string> fromZoneIds;
        private string toZoneId;
        private List<vinventory> invs;
        private IAllocationInvProvide provide;
        private DefaultAssignInvProvide assignInvProvide;
        private IAssignInvProvideFactory assignProvide;

        /// <summary>
        /// Cached setting whose VALUE is a comma-separated list of location categories; source
        /// locations in one of these categories get move reason 20 instead of 10.
        /// </summary>
        private sys_setting locTypeSetting;

        /// <summary>
        /// These fields are filled by SetRalationData on each Exceute and read by Process and its
        /// helpers; fromInvLocs is used only to look up the category of a source location.
        /// </summary>
        private List<vinventory> toInvs;
        private List<vinventory> fromInvs;
        private List<v_sku_list> skus;
        private List<v_inv_move_detail> moveDetails;
        private List<location> fromInvLocs;

        public AutoCreateMoveProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = this.unity.Resolve<CrudRepositoryBase>();
            searchInventoryProcess = this.unity.Resolve<SearchInventoryProcess>();
            service = this.unity.Resolve<InvMoveAppService>();
            assignInvProvide = this.unity.Resolve<DefaultAssignInvProvide>();
            assignProvide=this.unity.Resolve<IAssignInvProvideFactory>();
        }


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="fromZoneIds"></param>
        /// <param name="toZoneId"></param>
        public void Init(string ownerid, List<string> fromZoneIds, string toZoneId)
        {
            this.ownerid = ownerid;
            this.fromZoneIds = fromZoneIds;
            this.toZoneId = toZoneId;
            // A null result here is treated by GenerateOptions as having no special categories.
            locTypeSetting = unity.Resolve<CacheSysSetting>().GetSetting("SYS-TALNEDOR-10007");
        }


        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            // Loading must finish before Process runs, because Process only reads the fields that
            // loading fills.
            SetRalationData();
            Process();
        }


        /// <summary>
        /// 设置关联数据
        /// </summary>
        private void SetRalationData()
        {
            // SetToInv runs first because SetMoveDetails and SetToSkus take their SKU lists from
            // toInvs, and SetFromInv must come before SetFromInvLoc, which reads fromInvs.
            SetToInv();
            SetMoveDetails();
            SetToSkus();
            SetFromInv();
            SetFromInvLoc();
        }


        /// <summary>
        /// 处理
        /// </summary>
        private void Process()
        {
            // Each early return skips the whole owner: with no destination stock there is nothing
            // to check against minimums, and with no source stock there is nothing to move.
            if (toInvs.Any() == false)
            {
                LogEx.LogInfo("货主" + ownerid + "备货储区" + toZoneId + "未找到库存");
                return;
            }

            if (fromInvs.Any() == false)
            {
                LogEx.LogInfo("货主" + ownerid + "来源储区" + string.Join(",", fromZoneIds) + "未找到可用库存");
                return;
            }

            if (skus.Any()==false)
            {
                return;
            }

            // Grouping by owner and SKU gives one pass per SKU; the query already fixes the owner,
            // so the owner part of the key always equals ownerid.
            var groupToInv =
                toInvs.GroupBy(a => new { a.OWNER_ID, a.SKU_ID }).ToDictionary(n => n.Key, v => v.ToList());
            foreach (var skuInv in groupToInv)
            {
                //获取货品设置
                var sku = skus.FirstOrDefault(s => s.OWNER_ID == skuInv.Key.OWNER_ID && s.SKU_ID == skuInv.Key.SKU_ID);

                // sku may still be null here, hence the null-conditional reads; the check below
                // rejects that case.
                LogEx.LogInfo(string.Format("货主{0}货品{1}最小库存数量{2}最大库存数量{3}",
                    ownerid, skuInv.Key.SKU_ID, sku?.MIN_INV_QTY, sku?.MAX_INV_QTY));
                //验证库存设置
                if (CheckHasSkuInvSetting(sku) == false)
                {
                    LogEx.LogInfo("货主" + ownerid + "货品" + skuInv.Key.SKU_ID + "未设置库存限制数量");
                    continue;
                }

                //实际库存+单据库存 < 最小库存时 才需补货
                if (CheckIsNeedReplenishment(sku, skuInv.Value) == false)
                {
                    LogEx.LogInfo("货主" + ownerid + "货品" + sku.SKU_ID + "不需要补货");
                    continue;
                }

                //补货数量，最大库存-实际库存-待移动数量
                var qty = GetReplenishmentQty(sku, skuInv.Value);
                // GetReplenishmentQty returns zero when the maximum is not above stock plus
                // pending, for instance when the minimum exceeds the maximum.
                if (qty == 0)
                {
                    LogEx.LogInfo("货主" + ownerid + "货品" + sku.SKU_ID + "待补货量为0，不需要补货");
                    continue;
                }

                // The source rows for this SKU are passed on unsorted; AutoMove does the ordering.
                var fromInv = fromInvs.Where(a => a.OWNER_ID == skuInv.Key.OWNER_ID && a.SKU_ID == skuInv.Key.SKU_ID)
                    .ToList();

                AutoMove(sku, qty, fromInv);
            }
        }

        /// <summary>
        /// 创建移动
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="qty"></param>
        /// <param name="skuInvs"></param>
        private void AutoMove(v_sku_list sku, decimal qty, List<vinventory> skuInvs)
        {
            // All groups share one process instance, and Init is called on it for each group
            // before it is used.
            var service = unity.Resolve<InvMoveAppService>();
            var process = unity.Resolve<AutoMoveGenerateDataProcess>();

            // Sorting before grouping means GroupBy yields each location and key-lot group in
            // order of its earliest production date, so older stock is reached first.
            skuInvs = skuInvs.OrderBy(a => a.PRODUCE_DATE).ToList();
            var groupSkuInvs = skuInvs.GroupBy(a => new
            {
                a.LOC,
                a.KEY_LOT
            }).ToDictionary(n => n.Key, v => v.ToList());
            foreach (var skuInvGroup in groupSkuInvs)
            {
                //待补货数量小于等于0时停止
                if (qty <= 0)
                {
                    return;
                }
                decimal moveQty = 0;
                var from = new InvKey
                {
                    LOC = skuInvGroup.Key.LOC,
                    KEY_LOT = skuInvGroup.Key.KEY_LOT
                };

                var options = GenerateOptions(from.LOC);

                process.Init(sku.OWNER_ID,sku.SKU_ID, from, options);
                // The group's available stock is re-read through the generate process rather than
                // summed from fromInvs.
                var invs = process.GenerateAssignInvProvide().GetVinventories();
                if (invs == null || invs.Any() == false)
                {
                    LogEx.LogInfo($"货主{ownerid}货品{sku.SKU_ID}来源货位{skuInvGroup.Key.LOC}关键批次{skuInvGroup.Key.KEY_LOT}未查到可补货库存");
                    continue;
                }

                // moveQty is the smaller of the remaining need and the group's available total.
                // For example, with 43 still needed, a group with 30 available moves 30 and leaves
                // 13, and a next group with 20 available moves 13 and leaves 0.
                if (invs.Sum(a => a.AVAILABLE_QTY) >= qty)
                {
                    moveQty = qty;
                }
                else
                {
                    moveQty = invs.Sum(a => a.AVAILABLE_QTY) ?? 0;
                }
                qty -= moveQty;

                // The target location is requested for this key lot and quantity, limited to the
                // destination zone by GetLocCondition.
                var suggestLoc = GetSuggestLoc(sku.OWNER_ID, sku.SKU_ID, skuInvGroup.Key.KEY_LOT, moveQty);
                LogEx.LogInfo($"货主{ownerid}货品{sku.SKU_ID}来源货位{skuInvGroup.Key.LOC}关键批次{skuInvGroup.Key.KEY_LOT}获取建议货位{suggestLoc}");
                //移库信息赋值
                if (string.IsNullOrEmpty(suggestLoc))
                {
                    LogEx.LogInfo($"货主{ownerid}货品{sku.SKU_ID}来源货位{skuInvGroup.Key.LOC}关键批次{skuInvGroup.Key.KEY_LOT}获取建议货位为空");
                    continue;
                }

                var to = new InvKey()
                {
                    LOC = suggestLoc,
                };

                // The move data is placed on the shared process, and the service receives that
                // process before CreatInvMove, which gets the same options that chose the reason
                // code.
                process.SetMoveData(to, moveQty);
                service.SetGenerateProcess(process);
                LogEx.LogInfo($"货主:{ownerid}货品:{sku.SKU_ID}来源货位:{skuInvGroup.Key.LOC}关键批次:{skuInvGroup.Key.KEY_LOT}至货位:{suggestLoc}移动数量:{moveQty}");
                service.CreatInvMove(options);
            }
        }


        /// <summary>
        /// 生成移动参数
        /// </summary>
        /// <returns></returns>
        private InvMoveOptions GenerateOptions(string loc)
        {
            // Defaults are step 10, RF move, replenishment type and reason 10; only the reason can
            // change below.
            var moveOptions = new InvMoveOptions
            {
                ProcessStep = 10,
                MoveModeSC = "RFMove",
                MoveTypeSC = "Replenishment",
                MoveReasonSC = "10",
            };
            // locType is null when the location was not loaded, and a null never matches an entry
            // of the split setting list.
            var locType = fromInvLocs.FirstOrDefault(a => a.LOC == loc)?.LOC_CATEGORY_SC;
            if (locTypeSetting == null || string.IsNullOrEmpty(locTypeSetting.VALUE))
            {
                return moveOptions;
            }
            // Matching is exact against each comma-separated entry, with no trimming of spaces.
            if (locTypeSetting.VALUE.Split(",").Contains(locType))
            {
                moveOptions.MoveReasonSC = "20";
            }
            return moveOptions;
        }

        /// <summary>
        /// 获取推荐库位
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="keyLot"></param>
        /// <param name="moveQty"></param>
        /// <returns></returns>
        private string GetSuggestLoc(string ownerId, string skuId, string keyLot, decimal moveQty)
        {
            // Exactly one location is requested, and the result is the first returned id, or null
            // when none comes back; AutoMove skips the group when the result is null or empty.
            var service = unity.Resolve<IInvMoveService>();
            var requestDto = new SuggestLocRequestDTO()
            {
                OwnerId = ownerId,
                SkuId = skuId,
                KeyLot = keyLot,
                Qty = moveQty
            };
            var opts = new SuggestLocOptions()
            {
                SuggestLocQty = 1,
                AppendLocCondition = GetLocCondition()
            };
            //根据货品id，批次号，数量获取推荐库位
            return service.CalcSuggestLocIds(requestDto, opts).LocIds.FirstOrDefault();
        }


        /// <summary>
        /// 获取库位补充条件
        /// </summary>
        /// <returns></returns>
        private string GetLocCondition()
        {
            // An empty toZoneId gives an empty condition, so the suggestion is not limited by
            // zone.
            var condition = new StringBuilder();

            if (string.IsNullOrEmpty(toZoneId) == false)
            {
                // Single quotes in the zone id are doubled because the id is placed inside a
                // quoted literal in the appended SQL text.
                condition.Append(" AND LOCATION.ZONE_ID IN ('" + toZoneId.Replace("'", "''") + "')");
            }

            return condition.ToString();
        }

        /// <summary>
        /// 是否需要补货 实际库存+单据库存 < 最小库存时 才需补货
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="skuInvs"></param>
        /// <returns></returns>
        private bool CheckIsNeedReplenishment(v_sku_list sku, List<vinventory> skuInvs)
        {
            // Need is judged on AVAILABLE_QTY, although destination rows were selected by INV_QTY
            // above zero. Pending quantities come from every open replenishment line for the SKU,
            // filtered by owner and SKU but not by zone.
            var invQty = skuInvs.Sum(a => a.AVAILABLE_QTY) ?? 0;
            var moveQty = moveDetails.Where(a => a.OWNER_ID == sku.OWNER_ID && a.SKU_ID == sku.SKU_ID)
                .Sum(a => a.MOVE_QTY) ?? 0;
            if ((invQty + moveQty) < sku.MIN_INV_QTY)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 获取补货数量
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="skuInvs"></param>
        /// <returns></returns>
        private decimal GetReplenishmentQty(v_sku_list sku, List<vinventory> skuInvs)
        {
            // This uses the same two sums as CheckIsNeedReplenishment; a null maximum counts as 0,
            // though CheckHasSkuInvSetting has already excluded that case.
            var invQty = skuInvs.Sum(a => a.AVAILABLE_QTY) ?? 0;
            var moveQty = moveDetails.Where(a => a.OWNER_ID == sku.OWNER_ID && a.SKU_ID == sku.SKU_ID)
                .Sum(a => a.MOVE_QTY) ?? 0;
            var qty = (sku.MAX_INV_QTY ?? 0) - invQty - moveQty;
            if (qty > 0)
            {
                return qty;
            }
            return 0;
        }

        /// <summary>
        /// 验证货品库存限制是否设置
        /// </summary>
        /// <param name="sku"></param>
        /// <returns></returns>
        private bool CheckHasSkuInvSetting(v_sku_list sku)
        {
            if (sku == null)
            {
                return false;
            }
            
            // Only the maximum is checked here; a null or zero maximum means no limit is set, and
            // the SKU is skipped.
            if ((sku.MAX_INV_QTY ?? 0) == 0)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 查询备货区的货品
        /// </summary>
        private void SetToInv()
        {
            // Destination rows need a positive on-hand quantity, so a SKU with no stock in the
            // zone is never considered for replenishment.
            toInvs = repo.GetByQuery<vinventory>(a => a.ZONE_ID == toZoneId && a.OWNER_ID == ownerid && a.INV_QTY > 0);
        }

        /// <summary>
        /// 取货品库存设置
        /// </summary>
        private void SetToSkus()
        {
            var invSkuids = toInvs.Select(s => s.SKU_ID).Distinct().ToList();
            // Limit settings are fetched only for SKUs present in destination stock.
            skus = repo.GetByQuery<v_sku_list>(a => a.OWNER_ID == ownerid && invSkuids.Contains(a.SKU_ID));
        }


        /// <summary>
        /// 取原来储区源头匹配库存
        /// </summary>
        private void SetFromInv()
        {
            // Source rows need a positive available quantity, unlike destination rows, which are
            // filtered on on-hand quantity.
            fromInvs = repo.GetByQuery<vinventory>(a => fromZoneIds.Contains(a.ZONE_ID) && a.OWNER_ID == ownerid && a.AVAILABLE_QTY > 0);
        }
        /// <summary>
        /// 设置移动原来储区货位匹配
        /// </summary>
        private void SetFromInvLoc()
        {
            var locs = fromInvs.Select(a => a.LOC).Distinct().ToList();
            fromInvLocs = repo.GetByQuery<location>(a => locs.Contains(a.LOC));
        }


        /// <summary>
        /// 获取移动数据
        /// </summary>
        private void SetMoveDetails()
        {
            var invSkuids = toInvs.Select(s => s.SKU_ID).Distinct().ToList();
            // Lines with status 10 and type Replenishment are the ones counted as pending quantity
            // in both quantity checks.
            moveDetails = repo.GetByQuery<v_inv_move_detail>(a => a.OWNER_ID == ownerid 
                                                                  && invSkuids.Contains(a.SKU_ID)
                                                                  && a.MOVE_STATUS_SC == 10
                                                                  && a.MOVE_TYPE_SC == "Replenishment");
        }
    }
}
