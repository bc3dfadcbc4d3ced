/*
 * Groups shipping orders by wave for converge-location assignment. Every loaded row is kept
 * through the base class's pass-through Filters, and only the wave id is recorded on each result.
 */
using System;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public class WaveLocConvergeAssignDimension : LocConvergeAssignDimensionBase
    {
        public WaveLocConvergeAssignDimension(CacheShippingOrderRelatedData relatedData,CrudRepositoryBase repo):base(relatedData,repo)
        {
        }


        protected override LocConvergeAssignDimension Dimension => LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_WAVE;

        protected override Func<v_shipping_list, string> GroupKey => n => n.WAVE_ID;

        protected override AssignLocConvergeResult FillGroupField(v_shipping_list order, AssignLocConvergeResult data)
        {
            data.WaveId = order.WAVE_ID;
            return data;
        }
    }
}
