/*
 * Builds the order-data dimension for a saved split record. GetInstance loads the rule line that
 * placed the record, found by its rule id and line id. It picks the wave, customer or order
 * dimension by comparing the line's ASSIGN_DIMENSION with each enum member's ordinal code. The
 * dimension is returned already initialised with the record.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public class GridPortOrderDataDimensionFactory
    {

        private IWmsWorkContext wmsWorkContext;

        public GridPortOrderDataDimensionFactory(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }

        /// <summary>
        /// The dimension follows the assign dimension of the grid-port rule line the record was
        /// assigned by (wave, customer or order), initialised with the record.
        /// </summary>
        public IGridPortOrderDataDimension GetInstance(wave_pick_task_customer_split gridPortOrderData)
        {
            // When no rule line matches, rule is null, so every comparison below fails and the
            // method throws.
            var rule = wmsWorkContext.Resolve<CrudRepositoryBase>().Get<grid_port_rule_detail>(n => n.GRID_PORT_RULE_ID == gridPortOrderData.GRID_PORT_RULE_ID && n.LINE_ID == gridPortOrderData.GRID_PORT_LINE_ID, true);
            GridPortOrderDataDimensionBase dimension;
            // Only the codes of Wave, Customer and Order are accepted; any other code throws and
            // names the code it found.
            if (rule?.ASSIGN_DIMENSION == EnumExtensions.OrdinalCode(GridPortAssignDimension.Wave))
            {
                dimension = new WaveGridPortOrderDataDimension(wmsWorkContext);
            }
            else if (rule?.ASSIGN_DIMENSION == EnumExtensions.OrdinalCode(GridPortAssignDimension.Customer))
            {
                dimension = new CustomerGridPortOrderDataDimension(wmsWorkContext);
            }
            else if (rule?.ASSIGN_DIMENSION == EnumExtensions.OrdinalCode(GridPortAssignDimension.Order))
            {
                dimension = new ShippingGridPortOrderDataDimension(wmsWorkContext);
            }
            else
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"{gridPortOrderData.GRID_PORT_RULE_ID}[{gridPortOrderData.GRID_PORT_LINE_ID}] assign dimension [{rule?.ASSIGN_DIMENSION}] is not supported");
            }
            // Initialised here so the caller can read GroupData at once.
            dimension.Init(gridPortOrderData);
            return dimension;
        }

      
    }
}
