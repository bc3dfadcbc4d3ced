using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.GridPortAssign.Dimension;
using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using SCM.WMS7.Service.Common.GridPortOrder.Dimension;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.GridPortAssign
{
    /// <summary>
    /// One order group's port assignment. GridPortId stays null or empty when no port matched, and
    /// then the group lands in UnAssingeds.
    /// </summary>
    public class AssignGridPortResult
    {
        public string GridPortId { get; set; }
        public string GridPortType { get; set; }
        public string WaveId { get; set; }
        public string CustomerId { get; set; }
        public string ShippingOrderId { get; set; }
        public GridPortAssignDimension Dimension { get; set; }
        /// <summary>
        /// Copied to GRID_PORT_LINE_ID when the assignment is saved.
        /// </summary>
        public decimal GridRuleLineId { get; set; }
        public string AreaId { get; set; }
        public UDFSettingDTO UDF { get; set; }
        /// <summary>
        /// The result's value for its assign dimension (the group key its dimension made it by): the customer,
        /// wave or task area; the order for the order dimension and the dimensions with no field of their own.
        /// </summary>
        public string GridPortAssignDimensionValue
        {
            get
            {
                switch (Dimension)
                {
                    case GridPortAssignDimension.Customer:
                    case GridPortAssignDimension.BY_CUSTOMER:
                        return CustomerId;
                    case GridPortAssignDimension.Wave:
                    case GridPortAssignDimension.WAVE:
                        return WaveId;
                    case GridPortAssignDimension.WaveTaskArea:
                    case GridPortAssignDimension.WAVE_TASK_AREA:
                        return AreaId;
                    default:
                        return ShippingOrderId;
                }
            }
        }
        /// <summary>
        /// The ports the result asks for: one result takes one port unless set.
        /// </summary>
        public int REQ_QTY { get; set; } = 1;

    }

}
