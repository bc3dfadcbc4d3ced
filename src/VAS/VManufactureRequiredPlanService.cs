/*
 * Lists manufacture requirement plan view rows and, for each row on a production line, adds the
 * total daily plan quantity of that line on the row's plan creation day. The view rows come from
 * the base data search and are mapped to DTOs. All plans that could match are then loaded in one
 * query, bounded by line ids and by the earliest and latest plan creation days, and the sums are
 * computed in memory. Rows are also numbered from 1 in result order.
 */
namespace SCM.WMS7.Service.VAS
{
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.Framework;
    using static SCM.WMS7.DTO.AutoMapper;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.IService;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class VManufactureRequiredPlanService : SCM.WMS7.Service.IService.IVManufactureRequiredPlanService
    {
        private IWmsWorkContext _unity;

        private IBaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public VManufactureRequiredPlanService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._baseDataEx = unity.Resolve<IBaseDataServiceEx>();
        }

        public List<VManufactureRequiredPlanWithTotalPlanQtyQueryDTO> SearchWithTotalPlanQty(SearchParameters searchParameters)
        {
            var result = WmsAutoMapper.Mapper.Map<List<v_manufacture_required_plan>, List<VManufactureRequiredPlanWithTotalPlanQtyQueryDTO>>(_baseDataEx.Search<v_manufacture_required_plan>(searchParameters));

            if (result.Count > 0)
            {
                // Only rows with a production line need plan totals; when there are none, no plan
                // query runs.
                var lines = result.Where(n => !string.IsNullOrEmpty(n.PRODUCTION_LINE_ID)).ToList();

                List<manufacture_plan> plans = null;

                if (lines.Count > 0)
                {
                    List<string> productionLineIds = lines.Select(n => n.PRODUCTION_LINE_ID).Distinct().ToList();

                    var sortLines = lines.OrderBy(n => n.PLAN_CREATED_DATE);

                    // The .Value assumes every row with a production line has PLAN_CREATED_DATE
                    // set.
                    var minDate = sortLines.First().PLAN_CREATED_DATE.Value.Date;

                    var maxDate = (sortLines.Count() <= 1) ? minDate : sortLines.Last().PLAN_CREATED_DATE.Value.Date;

                    // The upper bound is the day after the latest date and is exclusive. Example:
                    // rows created on day 3 at 14:00 and day 5 at 09:00 give a range from midnight
                    // of day 3 up to, but not including, midnight of day 6, so all of day 5 is
                    // covered.
                    maxDate = maxDate.AddDays(1);

                    plans = _crud.GetQueryableByQuery<manufacture_plan>(n =>
                        productionLineIds.Contains(n.PRODUCTION_LINE_ID)
                        && n.CREATED_DATE >= minDate
                        && n.CREATED_DATE < maxDate).ToList();
                }
                else
                {
                    plans = new List<manufacture_plan>();
                }

                int i = 1;

                foreach (var item in result)
                {
                    // Numbering counts every row, including rows without a production line.
                    item.SEQUENCE_NUMBER = i++;

                    if (!string.IsNullOrEmpty(item.PRODUCTION_LINE_ID))
                    {
                        // Plans are matched on line and calendar day only, so plans of that line
                        // on that day are summed whichever requirement they belong to; with no
                        // match the sum is 0.
                        var sumPlanDayQty = plans.Where(n => n.PRODUCTION_LINE_ID == item.PRODUCTION_LINE_ID
                             && n.CREATED_DATE.Value.Date == item.PLAN_CREATED_DATE.Value.Date)
                             .Sum(n => n.PLAN_DAY_QTY);

                        // Rows without a production line keep whatever value the mapping gave
                        // them.
                        item.PLAN_DAY_TOTAL_QTY = sumPlanDayQty;
                    }
                }
            } 

            return result;
        }
    }
}
