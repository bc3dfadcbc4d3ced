/*
 * Turns a location-optimisation adjustment order into the three inputs of an ABC analysis: an
 * analysis record, an execution request and a query filter. Init must be called first, because
 * GenerateData, BuildRequest and GenerateAnalysisSearch all read the order held in the shared
 * field and would throw on a null reference otherwise.
 */
using Quantum.FrameWorkCore.CommonFunction.Extend;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 商品料位优化调整ABC分析生成
    /// </summary>
    public class SkuPieceLocOptimizeAdjABCAnalysisProcessor : IABCAnalysisGenerateOrderProcessor
    {
        //料位优化调整单实体
        private sku_piece_loc_optimize_adj order;

        public SkuPieceLocOptimizeAdjABCAnalysisProcessor() { }

        /// <summary>
        /// Stores a reference to the caller's order rather than a copy, so later edits to that
        /// object show up in the results of later calls.
        /// </summary>
        public void Init(sku_piece_loc_optimize_adj order)
        {
            this.order = order;
        }

        /// <summary>
        /// 生成ABC分析表数据
        /// </summary>
        /// <returns></returns>
        public abc_analysis GenerateData()
        {

            var analysis = new abc_analysis();
            analysis.Extend<abc_analysis, sku_piece_loc_optimize_adj>(order);
            // This is set after Extend, so the analysis record always takes the adjustment order's
            // ID, whatever Extend put there.
            analysis.ABC_ANALYSIS_ID = order.SKU_PIECE_LOC_OPTIMIZE_ADJ_ID;
            return analysis;
        }

        /// <summary>
        /// abc分析请求执行
        /// </summary>
        /// <returns></returns>
        public ABCExecuteAnalysisEditDTO BuildRequest()
        {
            var analysis = new ABCExecuteAnalysisEditDTO();
            analysis.Extend<ABCExecuteAnalysisEditDTO, sku_piece_loc_optimize_adj>(order);
            // The comma-separated SKU_CLASS string is passed unsplit into SKU_CLASS_INCLUDES,
            // unlike in GenerateAnalysisSearch.
            analysis.SKU_CLASS_INCLUDES = order.SKU_CLASS;
            return analysis;
        }

        /// <summary>
        /// 生成ABC分析查询条件
        /// </summary>
        /// <returns></returns>
        public QueryModel GenerateAnalysisSearch()
        {
            var analysisSearch = new QueryModel();
            // Each filter is added only when its field is non-empty, so an order with no area,
            // zone or class gives a query with no conditions. Values are split on commas without
            // trimming, so "A1,A2" gives In ["A1","A2"].
            if (!string.IsNullOrEmpty(order.AREA_ID))
            {
                analysisSearch.Items.Add(new ConditionItem()
                {
                    Field = "AREA_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = order.AREA_ID.Split(',')
                });
            }
            if (!string.IsNullOrEmpty(order.ZONE_ID))
            {
                analysisSearch.Items.Add(new ConditionItem()
                {
                    Field = "ZONE_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = order.ZONE_ID.Split(',')
                });
            }
            if (!string.IsNullOrEmpty(order.SKU_CLASS))
            {
                // The order's SKU_CLASS value filters the SKU_CLASS_ID column.
                analysisSearch.Items.Add(new ConditionItem()
                {
                    Field = "SKU_CLASS_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = order.SKU_CLASS.Split(',')
                });
            }
            return analysisSearch;
        }
    }
}
