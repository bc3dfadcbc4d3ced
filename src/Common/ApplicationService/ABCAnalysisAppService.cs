/*
 * Keeps the work context and the two unit-of-work objects handed to the constructor, exposes the
 * unit-of-work pair through read-only properties, and turns an ABC analysis request into a
 * dynamic-search QueryModel. Each filled-in request filter becomes one condition item. The owner
 * filter is a single value, while the area, zone and SKU-class filters are comma-separated ID
 * lists matched with ContainsIdStr.
 */
using Quantum.Framework;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ABCAnalysisAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public ABCAnalysisAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return unitOfWork;
            }
        }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }
        /// <summary>
        /// A null or empty filter adds no condition, so a request with every filter empty yields a
        /// QueryModel with no items.
        /// </summary>
        private QueryModel GenerateAnalysisSearch(ABCExecuteAnalysisEditDTO request)
        {
            QueryModel query = new QueryModel();
            if (!string.IsNullOrEmpty(request.OWNER_ID))
            {
                // No Method is set here, so the ConditionItem's default query method applies to
                // the owner value.
                query.Items.Add(new ConditionItem() { Field = "OWNER_ID", Value = request.OWNER_ID });
            }
            if (!string.IsNullOrEmpty(request.AREA_ID))
            {
                // Split does no trimming, so "A1,A2" gives "A1" and "A2", while "A1, A2" gives
                // "A1" and " A2" with the leading space kept.
                query.Items.Add(new ConditionItem() { Field = "AREA_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.ContainsIdStr, Value = request.AREA_ID.Split(',') });
            }
            if (!string.IsNullOrEmpty(request.ZONE_ID))
            {
                query.Items.Add(new ConditionItem() { Field = "ZONE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.ContainsIdStr, Value = request.ZONE_ID.Split(',') });
            }
            if (!string.IsNullOrEmpty(request.SKU_CLASS_INCLUDES))
            {
                query.Items.Add(new ConditionItem()
                {
                    Field = "SKU_CLASS_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.ContainsIdStr,
                    Value = request.SKU_CLASS_INCLUDES.Split(',')
                });
            }
            return query;
        }
    }
}
