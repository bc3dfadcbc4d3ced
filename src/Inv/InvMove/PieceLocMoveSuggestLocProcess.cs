/*
 * Suggests a piece-pick location for one move order line. Init stores the move id, SKU, target LPN
 * id and reference location, and it must run before SuggestLoc. SuggestLoc runs three steps in
 * order. It loads the move order through the cached move data, then loads the piece-location
 * optimization adjustment record keyed by the order's external move id, and only after both are
 * checked does it compute the location. BuildLocCondition combines the SKU's ABC class from the
 * owner rules, the active flag, the replenishment rule's target usage and the adjustment's zone
 * and area limits into one location query.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Api;
using Microsoft.EntityFrameworkCore.Internal;

namespace SCM.WMS7.Service.Inv.InvMove
{
    public partial class PieceLocMoveSuggestLocProcess
    {
        private CrudRepositoryBase repo;
        private CacheInvMoveRelatedData relatedData;
        private Quantum.Framework.IWmsWorkContext unity;
        private string skuId;
        private string ownerId;
        private string tolpnId;
        private List<string> zoneIds;
        private string moveId;
        private inv_move order;
        private sku_piece_loc_optimize_adj adj;
        private decimal qty;
        private string referenceLoc;
        protected IInvMoveService invMoveService;
        protected IAreaService areaService;
        protected ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeAdjService;
        protected CacheOwnerInfo cacheOwnerInfo;

        public void Init(string moveId,string skuId,string tolpnId,string referenceLoc)
        {
            this.moveId = moveId;
            this.skuId = skuId;
            this.tolpnId = tolpnId;
            this.referenceLoc = referenceLoc;
        }

        /// <summary>
        /// 零拣推荐库位
        /// </summary>
        public string SuggestLoc() {
            // SetRelatedData must come before Validation, because Validation checks the order and
            // adj fields that SetRelatedData fills; either being null throws a BusinessException
            // before any location is computed.
            SetRelatedData();
            Validation();
            return GetSuggestLoc();
        }

        /// <summary>
        /// 处理前置数据
        /// </summary>
        public void SetRelatedData()
        {
            SetMoveInfo();
            SetPieceLocAdj();
            SetReferenceLoc();
        }

        /// <summary>
        /// 验证
        /// </summary>
        private void Validation() 
        {
            CheckHasMoveInfo();
            CheckHasPieceLocAdj();
        }

        /// <summary>
        /// 设置移动单信息
        /// </summary>
        private void SetMoveInfo()
        {
            // The order read back here can be null when the move id matches nothing;
            // CheckHasMoveInfo turns that into an error.
            this.relatedData.Register(moveId, null);
            this.order = this.relatedData.GetOrder();
        }

        /// <summary>
        /// 设置支持拣选位优化中间表详情
        /// </summary>
        private void SetPieceLocAdj()
        {
            // The null-conditional means a missing order passes null as the key; Validation checks
            // the order first, so the user sees the missing-order error rather than the adjustment
            // error.
            this.adj = skuPieceLocOptimizeAdjService.Get(this.order?.EXTERNAL_MOVE_ID);
        }

        /// <summary>
        /// 构建查询参数
        /// </summary>
        /// <returns></returns>
        private SuggestLocRequestDTO GenerateSuggestLocRequest() { 
            return new SuggestLocRequestDTO
            {
                ReferenceLoc = this.referenceLoc
            };
        }

        /// <summary>
        /// 通过area获取zone
        /// </summary>
        /// <param name="areaId"></param>
        /// <returns></returns>
        private List<string> GetZones(string areaId) { 
            // Several area detail rows can share a zone, so Distinct keeps each zone id once in
            // the IN list.
            return this.areaService.GetDetails(areaId).Select(a=>a.ZONE_ID).Distinct().ToList<string>();
        }

        /// <summary>
        /// 查询location的语句
        /// </summary>
        /// <returns></returns>
        private QueryModel BuildLocCondition() { 
            // Conditions are appended in a fixed order; the ABC value can be null when the owner
            // has no rule for this SKU.
            var queryCondition = new QueryModel();
            //ABC管理
            queryCondition.Items.Add(new ConditionItem() {
                Field = "LOC_ABC_SC",
                Method = QueryMethod.Equal,
                Value = this.cacheOwnerInfo.GetSkuRule(order.OWNER_ID,this.skuId)?.ABC
            });
            //库位可用
            queryCondition.Items.Add(new ConditionItem()
            {
                Field = "IS_ACTIVE",
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            //库位类型
            if (!string.IsNullOrEmpty(SkuReplenishment?.TO_LOC_USAGE))
            {
                // SkuReplenishment runs a repository query on every read, so this block queries
                // once for the test and again for the value.
                queryCondition.Items.Add(new ConditionItem()
                {
                    Field = "LOC_USAGE_SC",
                    Method = QueryMethod.Equal,
                    Value = this.SkuReplenishment?.TO_LOC_USAGE
                });
            }
            // adj is non-null here only because Validation ran first. ZONE_ID holds
            // comma-separated ids, for example "Z1,Z2" becomes the list ["Z1","Z2"].
            if (!string.IsNullOrEmpty(adj.ZONE_ID)) {
                queryCondition.Items.Add(new ConditionItem() {
                    Field = "ZONE_ID",
                    Method = QueryMethod.In,
                    Value =adj.ZONE_ID.Split(",").ToList()
                });
            }
            if (!string.IsNullOrEmpty(adj.AREA_ID))
            {
                // When both ZONE_ID and AREA_ID are set, the query carries two separate IN
                // conditions on ZONE_ID.
                var zones = this.GetZones(adj.AREA_ID);
                // An area with no detail rows adds no zone condition, so the area then places no
                // limit on zones.
                if (zones.Any())
                {
                    queryCondition.Items.Add(new ConditionItem()
                    {
                        Field = "ZONE_ID",
                        Method = QueryMethod.In,
                        Value = zones
                    });
                }
            }
            return queryCondition;
        }
        
        /// <summary>
        /// 获取备货规则
        /// </summary>
        private sku_replenishment SkuReplenishment {
            get {
                // Matches the replenishment rule on the move order's owner and this SKU and takes
                // the first row, or null when none exists.
                return this.repo.GetByQuery<sku_replenishment>(
                    a => a.OWNER_ID == this.order.OWNER_ID && 
                   a.SKU_ID == this.skuId,true,false)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// 核实移动单
        /// </summary>
        private void CheckHasMoveInfo()
        {
            if (this.order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}未查到移动单信息,请检查"), this.moveId));
            }
        }

        /// <summary>
        /// 核实支持拣选位优化中间表信息
        /// </summary>
        private void CheckHasPieceLocAdj()
        {
            if (this.adj == null)
            {
                // The order is known to be non-null here, because CheckHasMoveInfo runs first in
                // Validation.
                throw new BusinessException(string.Format(C.R("零拣位优化调整单:{0}未查询到信息，请检查"), this.order.EXTERNAL_MOVE_ID));
            }
        }

        /// <summary>
        /// 是否不是参考库位
        /// </summary>
        /// <param name="loc">库位</param>
        /// <returns>是否不是参考库位</returns>
        private bool IsNotReferenceLoc(string loc)
        {
            // This is an ordinal string comparison, so a null reference location makes every
            // non-null location count as not the reference.
            return loc != this.referenceLoc;
        }
    }
}
