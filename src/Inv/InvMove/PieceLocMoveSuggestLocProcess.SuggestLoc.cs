/*
 * Suggests a target piece-pick location for moving one SKU onto a pallet under a piece-pick
 * location optimization adjustment. A caller builds the process, calls Init with the move ID, SKU,
 * target pallet and optional reference location, then calls SuggestLoc. SuggestLoc loads the move
 * order, the adjustment keyed by the order's external move ID and, when none was passed, a
 * reference location from the latest confirmed put-down pick detail. Loading runs before
 * validation so the checks see what was loaded. Locations are searched by the SKU's ABC class,
 * active flag, replenishment usage and the adjustment's zones or area, and ReferenceShortFunction
 * builds the result from them and the reference location.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.STD;
using SCM.WMS7.Service.AnalysisOptimize.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Inv.InvMove
{
    /// <summary>
    /// 零拣库位分析 建议库位计算过程
    /// </summary>
    public class PieceLocMoveSuggestLocProcess
    {
        #region 引用变量
        /// <summary>
        /// 仓储仓储中心
        /// </summary>
        CrudRepositoryBase repo;
        /// <summary>
        /// 移动单相关数据
        /// </summary>
        CacheInvMoveRelatedData relatedData;
        IWmsWorkContext unity;
        #endregion

        #region 参数变量
        /// <summary>
        /// 物料编码
        /// </summary>
        string skuId;
        /// <summary>
        /// 货主编码
        /// </summary>
        string ownerId;
        /// <summary>
        /// 移入托盘号
        /// </summary>
        string tolpnId;
        /// <summary>
        /// 区域Id
        /// </summary>
        List<string> zoneIds;
        /// <summary>
        /// 移动Id
        /// </summary>
        string moveId;
        /// <summary>
        /// 移动单
        /// </summary>
        inv_move order = null;
        /// <summary>
        /// 零拣位优化调整单
        /// </summary>
        sku_piece_loc_optimize_adj adj = null;
        /// <summary>
        /// 移动数量
        /// </summary>
        decimal qty;
        /// <summary>
        /// 推荐库位(下架)
        /// </summary>
        string referenceLoc;
        #endregion

        #region 服务
        protected IInvMoveService invMoveService;
        protected IAreaService areaService;
        protected ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeAdjService;
        protected CacheOwnerInfo cacheOwnerInfo;

        #endregion

        /// <summary>
        /// Most services are resolved once here; ILocationService and ReferenceShortFunction are
        /// resolved again on each GetSuggestLoc call.
        /// </summary>
        public PieceLocMoveSuggestLocProcess(CacheInvMoveRelatedData cacheInvMoveRelatedData, CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.relatedData = cacheInvMoveRelatedData;
            this.unity = unity;

            invMoveService = unity.Resolve<IInvMoveService>();
            areaService = unity.Resolve<IAreaService>();
            skuPieceLocOptimizeAdjService = unity.Resolve<ISkuPieceLocOptimizeAdjService>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// Must run before SuggestLoc, because every later step reads these fields; an empty
        /// referenceLoc makes SetReferenceLoc look one up.
        /// </summary>
        public void Init(string moveId, string skuId, string tolpnId, string referenceLoc)
        {
            this.moveId = moveId;
            this.skuId = skuId;
            this.tolpnId = tolpnId;
            this.referenceLoc = referenceLoc;
        }

        /// <summary>
        /// Returns string.Empty when no location matches the filters, and null when the only built
        /// locations equal the reference location; throws BusinessException when the move order or
        /// adjustment is not found.
        /// </summary>
        public string SuggestLoc()
        {
            //获取数据
            SetRelatedData();

            //前置校验
            Validation();

            return GetSuggestLoc();
        }

        /// <summary>
        /// Order matters: the adjustment and the reference lookup both key on
        /// order.EXTERNAL_MOVE_ID, so SetMoveInfo must fill order first. If no order is found they
        /// receive a null ID, and Validation then reports the missing order.
        /// </summary>
        public void SetRelatedData()
        {
            SetMoveInfo();//设置移动单相关

            SetPieceLocAdj();

            SetReferenceLoc();
        }

        /// <summary>
        /// The order check runs first so CheckHasPieceLocAdj can read order.EXTERNAL_MOVE_ID for
        /// its message without a null order.
        /// </summary>
        private void Validation()
        {
            CheckHasMoveInfo();

            CheckHasPieceLocAdj();
        }

        /// <summary>
        /// 设置移动单相关
        /// </summary>
        private void SetMoveInfo()
        {
            // The order is read from the shared cache after moveId is registered with it; a null
            // result is caught later by CheckHasMoveInfo.
            relatedData.Register(moveId, null);
            order = relatedData.GetOrder();
        }

        /// <summary>
        /// 设置推荐库位
        /// </summary>
        private void SetReferenceLoc()
        {
            // A reference location passed to Init is kept as is; only an empty one triggers the
            // lookup.
            if (string.IsNullOrEmpty(referenceLoc))
            {
                if (order?.EXTERNAL_MOVE_ID != null)
                {

                    // Finds the put-down moves of the same adjustment: moves sharing this order's
                    // EXTERNAL_MOVE_ID with the piece-pick optimization put-down type.
                    List<string> putDownMoveIds = repo.GetQueryableByQuery<inv_move>(a => a.EXTERNAL_MOVE_ID == order.EXTERNAL_MOVE_ID && a.MOVE_TYPE_SC == AdjMoveType.PiecePickLocOptimizePutdown.Code())
                        .Select(a => a.MOVE_ID).ToList();
                    // Among their confirmed pick details for this SKU and target pallet, the most
                    // recently updated one supplies the location; with none, referenceLoc becomes
                    // null.
                    referenceLoc = repo.GetByQuery<inv_move_pick_detail>(a => putDownMoveIds.Contains(a.MOVE_ID)
                                            && a.SKU_ID == skuId && a.TO_LPN_ID == tolpnId && a.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
                                        .OrderByDescending(x => x.UPDATED_DATE).FirstOrDefault()?.LOC;
                }
            }
        }

        private void SetPieceLocAdj()
        {
            //判断流程节点Id，获取对应的零拣位分配优化调整单
            this.adj = skuPieceLocOptimizeAdjService.Get(order?.EXTERNAL_MOVE_ID);
        }

        private string GetSuggestLoc()
        {
            var locationService = unity.Resolve<ILocationService>();
            ReferenceShortFunction referenceShortFunction = unity.Resolve<ReferenceShortFunction>();

            var datas = locationService.QuerySearch(BuildLocCondition());

            // No candidate locations means no suggestion, reported as an empty string rather than
            // null.
            if (!datas.Any())
            {
                return string.Empty;
            }

            // Duplicate LOC values from the query are removed before the candidates are handed
            // over.
            referenceShortFunction.SetLocs(datas.Select(a => a.LOC).Distinct().ToList());
            // The reference location is skipped, so it is never suggested back; if no other
            // location is built, the result is null.
            return referenceShortFunction.BuildLoc(GenerateSuggestLocRequest()).FirstOrDefault(a => a != referenceLoc);
        }

        private SuggestLocRequestDTO GenerateSuggestLocRequest()
        {
            return new SuggestLocRequestDTO()
            {
                ReferenceLoc = referenceLoc,
            };
        }

        /// <summary>
        /// Distinct zone IDs taken from the area's detail rows.
        /// </summary>
        private List<string> GetZones(string areaId)
        {
            return areaService.GetDetails(areaId).Select(a => a.ZONE_ID).Distinct().ToList();
        }

        private QueryModel BuildLocCondition()
        {
            //查询条件存储
            QueryModel queryModel = new QueryModel();

            #region 热度
            // The ABC class comes from the owner's SKU rule; with no rule the condition compares
            // against null.
            queryModel.Items.Add(new ConditionItem { Field = "LOC_ABC_SC", Method = QueryMethod.Equal, Value = cacheOwnerInfo.GetSkuRule(order.OWNER_ID, skuId)?.ABC });
            #endregion

            #region 是否可用

            queryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            #endregion

            #region 库位用途

            // SkuReplenishment queries the repository on every read, so this block runs the same
            // query twice; the usage filter is added only when a target usage is set.
            if (!string.IsNullOrEmpty(SkuReplenishment?.TO_LOC_USAGE))
            {
                queryModel.Items.Add(new ConditionItem { Field = "LOC_USAGE_SC", Method = QueryMethod.Equal, Value = SkuReplenishment?.TO_LOC_USAGE });
            }
            #endregion

            #region 区域内拣货库位
            // ZONE_ID holds a comma-separated list, e.g. "Z1,Z2" becomes an In filter on Z1 and
            // Z2.
            if (!string.IsNullOrEmpty(adj.ZONE_ID))
            {
                queryModel.Items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.In, Value = adj.ZONE_ID.Split(",").ToList() });
            }
            // An area adds a second ZONE_ID In condition with its zones; an area with no detail
            // rows adds nothing.
            if (!string.IsNullOrEmpty(adj.AREA_ID))
            {
                List<string> zoneIds = GetZones(adj.AREA_ID);
                if (zoneIds.Any())
                {
                    queryModel.Items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.In, Value = zoneIds });
                }
            }
            #endregion

            return queryModel;
        }

        /// <summary>
        /// First replenishment setting for the order's owner and this SKU, or null if there is
        /// none.
        /// </summary>
        private sku_replenishment SkuReplenishment => repo.GetByQuery<sku_replenishment>(a => a.OWNER_ID == order.OWNER_ID && a.SKU_ID == skuId).FirstOrDefault();

        #region 校验
        private void CheckHasMoveInfo()
        {
            if (order == null)
                throw new BusinessException(string.Format(C.R("{0}未查到移动单信息,请检查"), moveId));
        }

        private void CheckHasPieceLocAdj()
        {
            // The message uses the external move ID, which is the key the adjustment was looked up
            // by.
            if (adj == null)
                throw new BusinessException(string.Format(C.R("零拣位优化调整单:{0}未查询到信息，请检查"), order.EXTERNAL_MOVE_ID));
        }
        #endregion


        /// <summary>
        /// 是否不是参考库位
        /// </summary>
        /// <param name="loc">库位</param>
        /// <returns>是否不是参考库位</returns>
        private bool IsNotReferenceLoc(string loc)
        {
            // True for any location that differs from the reference one, including every non-null
            // location when referenceLoc is null.
            return loc != this.referenceLoc;
        }
    }
}
