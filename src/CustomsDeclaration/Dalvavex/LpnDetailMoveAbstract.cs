/*
 * Moves box-code rows (lpn_detail) from one pallet to a target pallet and layer, checking them
 * against a list of inventory move-pick lines. A caller first calls Init to set the source pallet,
 * case, target pallet and move type, then Exceute with the move lines. Exceute validates the
 * parameters, loads the matching box rows, compares them with the move lines and then reassigns
 * them; subclasses override CheckPreData to decide the target layer in toLayer before Process
 * writes it. State is held in protected fields, so one instance carries a single move at a time.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.StandardLibrary;
using Quantum.FrameWorkCore.Token;
using SCM.Contract.Configration;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.Generator;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.PropertyBind;
using SCM.WMS7.Service.Common.ALTARIX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    /// <summary>
    /// 输送线箱码明细 执行的对象
    /// </summary>
    public abstract partial class LpnDetailMoveAbstract : IDataProcessor<inv_move_pick_detail>
    {
        /// <summary>
        /// Source pallet; box rows are selected by TO_LPN_ID equal to this value.
        /// </summary>
        protected string lpnId;

        protected string toLpnId;

        protected string caseId;

        /// <summary>
        /// Compared against the string form of LpnDetailMoveType values, such as BYLAYER or
        /// ONLYUPCASE.
        /// </summary>
        protected string lpnDetailMoveType;
        protected List<lpn_detail> lpnDetails;
        protected List<inv_move_pick_detail> data;
        /// <summary>
        /// Layer written into LPN_DUDF1 of each moved row; set by subclasses in CheckPreData before
        /// Process runs.
        /// </summary>
        protected string toLayer;

        #region
        protected IWmsWorkContext workContext;
        protected CrudRepositoryBase repo;
        #endregion

        /// <summary>
        /// Box-row statuses a row must have to be selected; filled by InitValidStatus during
        /// construction and overridable by subclasses.
        /// </summary>
        protected int[] validStatus;

        protected LpnDetailMoveAbstract(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
            // The repository comes from the work context, so every query in the class goes through
            // it.
            this.repo = workContext.Resolve<CrudRepositoryBase>();
            InitValidStatus();
        }

        protected virtual void InitValidStatus()
        {
            validStatus = new int[] {
                    LpnDetailStatus.PICKED.Ordinal(),   // 拣货 - Picked
                    LpnDetailStatus.HAS_SORTE.Ordinal() // 已分拣 - Sorted
               };
        }

        /// <summary>
        /// Fields set by Init must already be in place, because CheckParam and SetLpnDetail read
        /// them.
        /// </summary>
        public void Exceute(List<inv_move_pick_detail> data)
        {
            this.data = data;
            CheckParam();
            SetLpnDetail();

            // With no matching box rows the move is silently skipped, and neither the checks nor
            // Process run.
            if (!lpnDetails.Any())
            {
                return;
            }
            CheckPreData();
            Process();

        }

        protected virtual void CheckPreData()
        {
            // Only the number of distinct SKUs is compared, so two SKUs on each side pass even if
            // they are different SKUs.
            if (data.Select(n => n.SKU_ID).Distinct().Count() != lpnDetails.Select(n => n.SKU_ID).Distinct().Count())
            {
                throw new BusinessException("箱码货品与移动货品不匹配");
            }
            // Each box row counts as one unit, so the summed MOVE_QTY must equal the row count;
            // for example, move lines of 2 and 3 need exactly 5 box rows.
            var qty = data.Sum(n => n.MOVE_QTY);
            var lpnDetailQty = lpnDetails.Count();
            if (qty != lpnDetailQty)
            {
                throw new BusinessException("箱码数量与移动数据量不匹配");
            }
        }
        /// <summary>
        /// 处理
        /// </summary>
        protected virtual void Process()
        {
            foreach (var model in lpnDetails)
            {
                // Only the loaded entities are changed here; nothing in this method saves them.
                model.TO_LPN_ID = toLpnId;
                model.LPN_DUDF1 = toLayer;
            }

        }

        /// <summary>
        /// 构建箱查询条件
        /// </summary>
        protected virtual void SetLpnDetail()
        {
            // Base filter: rows currently on the source pallet with a valid status, narrowed by
            // CASE_ID when one was given.
            var lambda = new DefaultLambdaExpression<lpn_detail>(n => n.TO_LPN_ID == lpnId && validStatus.Contains(n.STATUS));
            if (!string.IsNullOrEmpty(caseId))
            {
                lambda.Append(nameof(lpn_detail.CASE_ID), caseId);
            }
            lpnDetails = repo.GetByQuery<lpn_detail>(lambda.GetExpression());
            if (!lpnDetails.Any())
            {
                lpnDetails = new List<lpn_detail>();
                return;
            }
            // For BYLAYER the whole layer of the first matched row is taken, by re-querying the
            // source pallet for that LPN_DUDF1 value; this second query has no status filter.
            if (lpnDetailMoveType == LpnDetailMoveType.BYLAYER.ToString())
            {
                var layerId = lpnDetails.First().LPN_DUDF1;
                lpnDetails = repo.GetByQuery<lpn_detail>(n => n.TO_LPN_ID == lpnId && n.LPN_DUDF1 == layerId);
            }


        }

        /// <summary>
        /// 检查外部传参数
        /// </summary>
        protected virtual void CheckParam()
        {
            // Every move type except ONLYUPCASE needs a case id.
            if (lpnDetailMoveType != LpnDetailMoveType.ONLYUPCASE.ToString() && string.IsNullOrEmpty(caseId))
            {
                throw new BusinessException(lpnDetailMoveType + "时箱号不能为空");
            }
        }

        public void Init(string lpnId, string caseId, string toLpnId, string lpnDetailMoveType)
        {
            this.lpnId = lpnId;
            this.caseId = caseId;
            this.toLpnId = toLpnId;
            this.lpnDetailMoveType = lpnDetailMoveType;
        }
    }

    /// <summary>
    /// 附加处理
    /// </summary>
    public class LpnDetailMoveAdditionalProcess : LpnDetailMoveAbstract
    {
        public LpnDetailMoveAdditionalProcess(IWmsWorkContext workContext) : base(workContext)
        {
        }

        /// <summary>
        /// The base checks still run first; the target layer is then cleared, so moved rows get an
        /// empty LPN_DUDF1.
        /// </summary>
        protected override void CheckPreData()
        {
            base.CheckPreData();
            //目标箱的层位无需判定Qty 不等于0， 直接赋值为空
            toLayer = string.Empty;
        }
    }

    /// <summary>
    /// 箱码合并 额外处理
    /// </summary>
    public class MergeLpnDetailMoveAdditionalProcess : LpnDetailMoveAbstract
    {
        public MergeLpnDetailMoveAdditionalProcess(IWmsWorkContext workContext) : base(workContext)
        {
        }
        /// <summary>
        /// Picks the target layer for a merge: it counts the boxes already on each layer of the
        /// target pallet and keeps only the source layers that still have room for the whole move.
        /// </summary>
        protected override void CheckPreData()
        {
            base.CheckPreData();
            var qty = data.Sum(n => n.MOVE_QTY);
            // The target pallet must already hold valid box rows, otherwise the merge stops.
            var toLpnDetail = repo.GetQueryableByQuery<lpn_detail>(n => n.TO_LPN_ID == toLpnId && validStatus.Contains(n.STATUS)).ToList();
            if (!toLpnDetail.Any())
            {
                throw new BusinessException("目标托盘" + toLpnId + "无箱码数据");
            }
            //已存在层位不合成码数据
            var toLpnCountDic = toLpnDetail.Where(n => !string.IsNullOrEmpty(n.LPN_DUDF1)).GroupBy(n => n.LPN_DUDF1).ToDictionary(n => n.Key, n => n.Count());
            //要合成的箱码数据
            var lpnDetail = repo.GetQueryableByQuery<lpn_detail>(n => n.LPN_ID == lpnId).ToList();
            if (!lpnDetail.Any())
            {
                throw new BusinessException("目标托盘" + lpnId + "无箱码数据");
            }
            // Owner and SKU are read from the first source row only, and that SKU's pack decides
            // the per-layer capacity used below.
            var model = lpnDetail.First();
            var owner = model.OWNER_ID;
            var sku = model.SKU_ID;

            var packId = repo.GetByID<SCM.WMS7.Model.Models.sku>(owner, sku)?.PACK_ID;
            var packDetail = repo.GetByID<pack_detail>(packId, "4");

            // When no pack or pack detail is found, capacity falls back to 0 below, so no layer
            // can qualify.
            var packQty = packDetail?.PALLET_TI;//层数

            //合盘目需标托盘的层级数量数量
            var lpnCountDic = lpnDetail.Where(n => !string.IsNullOrEmpty(n.LPN_DUDF2)).GroupBy(n => n.LPN_DUDF2).ToDictionary(n => n.Key, n => (int)(packQty ?? 0));
            //各层级可以放置的箱数量

            List<LpnDetailLayer> list = new List<LpnDetailLayer>();
            foreach (var item in lpnCountDic)
            {
                var count = item.Value;//层级设置的数量
                var hasNum = toLpnCountDic.ContainsKey(item.Key) ? toLpnCountDic[item.Key]:0 ;//已存在
                // Example: PALLET_TI 10 and a move of 3; a layer holding 7 has room for 3 and
                // qualifies, and a layer holding 2 has room for 8.
                if ((item.Value - hasNum) >= qty)//该层级的容量足够
                {
                    list.Add(new LpnDetailLayer()
                    {
                        LpnId = toLpnId,
                        Layer = item.Key,
                        Qty = item.Value - hasNum
                    });
                }
            }
            // The layer with the smallest remaining room that still fits is chosen; in the example
            // above, the layer with room 3 wins over the one with room 8.
            toLayer = list.OrderBy(n => n.Qty).FirstOrDefault()?.Layer;
            if (string.IsNullOrEmpty(toLayer))
            {
                LogEx.LogInfo("箱码目标托盘" + toLpnId + "层位信息：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(list));
                throw new BusinessException("目标箱码层级数量小于移动数量");
            }
        }
    }
}
