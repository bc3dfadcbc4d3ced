/*
 * Builds consumables_history records from shipping packing detail view rows, using the base
 * class's setting. SearchDetails runs the query against the database, SearchConstraintFilter
 * narrows those rows in memory, and Generate turns the result into records. In packing match mode,
 * rows are grouped by carton into one carton-info record and one detail record per carton. In any
 * other mode, each row becomes its own detail record.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    public class OutboundConsumablesGenerate : ConsumablesGenerate
    {
        private CrudRepositoryBase repo;

        public OutboundConsumablesGenerate(IWmsWorkContext unity, CrudRepositoryBase repo) : base(unity)
        {
            this.repo = repo;
        }

        public override IList SearchDetails(QueryModel search)
        {
            // Applies the dynamic query model to the view and loads the matching rows.
            var result = repo.GetQueryableByQuery<v_shipping_packing_detail_list>().Where(search).ToList();
            return result;
        }

        public override IList SearchConstraintFilter(QueryModel search, IList datas)
        {
            // Expects the rows from SearchDetails; they are filtered in memory by the constraint's
            // query model.
            var result = (datas as List<v_shipping_packing_detail_list>).AsQueryable().Where(search).ToList();
            return result;
        }

        public override List<consumables_history> Generate(IList datas)
        {
            List<consumables_history> result = new List<consumables_history>();
            var details = datas as List<v_shipping_packing_detail_list>;
            // In packing mode, CARTON_NO identifies a carton. For each carton, SetCartonSelfInfo
            // runs before GenerateCartonSelfInfo, and that carton's info record is added before
            // its detail record.
            if (setting.CONSUMABLES_MATCH_TYPE == MatchType.PACKING.OrdinalCode())
            {
                foreach (var carton in details.GroupBy(a => a.CARTON_NO).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    var first = carton.Value.First();
                    SetCartonSelfInfo(new CartonSelfInfo()
                    {
                        CARTON_TYPE = first.CARTON_TYPE,
                        OWNER_ID = first.OWNER_ID,
                        CARTON_NO = first.CARTON_NO,
                        ORDER_ID = string.Join(",", carton.Value.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList())
                    });
                    result.Add(GenerateCartonSelfInfo());
                    result.Add(GenerateDetail(carton.Value));
                }
            }
            else
            {
                foreach (var carton in details)
                {
                    // Outside packing mode, each row is wrapped in a one-item list, so each detail
                    // record describes exactly one row.
                    result.Add(GenerateDetail(new List<v_shipping_packing_detail_list> { carton }));
                }
            }

            return result;
        }

        /// <summary>
        /// Carton number and packing id are taken from the first row, while ORDER_ID collects the
        /// distinct orders from all rows.
        /// </summary>
        private consumables_history GenerateDetail(List<v_shipping_packing_detail_list> datas)
        {
            var first = datas.First();
            var detail = CommmonGenerateData();
            detail.CARTON_NO = first.CARTON_NO;
            detail.SHIPPING_PACKING_ID = first.SHIPPING_PACKING_ID;
            detail.ORDER_ID = string.Join(",", datas.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList());
            // In packing mode, USE_QTY is the configured count as it stands. Otherwise it is the
            // count divided by SKU_COUNT, multiplied by the first row's CARTON_QTY and rounded up.
            // For example, a count of 6, SKU_COUNT of 3 and CARTON_QTY of 5 gives 10.
            detail.USE_QTY = setting.CONSUMABLES_MATCH_TYPE == MatchType.PACKING.OrdinalCode() ?
                              setting.CONSUMABLES_COUNT :
                              Math.Ceiling(setting.CONSUMABLES_COUNT.GetValueOrDefault() / setting.SKU_COUNT.GetValueOrDefault() * first.CARTON_QTY.GetValueOrDefault());
            baseService.AutoFillModelData(detail);
            return detail;
        }
    }
}
