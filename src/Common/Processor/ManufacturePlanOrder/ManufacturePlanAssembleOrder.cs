/*
 * Turns a manufacture plan into a standard assembly order and submits it. CreateOrder fills an
 * AssemblyOrderEditDTO from the plan, its requirement and its production line, which the base
 * class loads after Init. It passes the DTO to IAssemblyService and returns that service's string
 * result.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// 生产组装订单
    /// </summary>
    public class ManufacturePlanAssembleOrder : ManufacturePlanOrderAbstract
    {
        /// <summary>
        /// Resolved from the work context on each access, so Init must have run first.
        /// </summary>
        IAssemblyService sevice => _unity.Resolve<IAssemblyService>();

        public override string CreateOrder()
        {
            AssemblyOrderEditDTO order = GenerateOrder();

            return sevice.AddAssemblyOrder(order, null);
        }

        /// <summary>
        /// 生固成订单
        /// </summary>
        /// <returns></returns>
        private AssemblyOrderEditDTO GenerateOrder()
        {
            // The quantity is the plan's daily quantity. The line's production location is where
            // assembly happens, and its completion location is where the result is put away.
            // OMS_LINE_ID is turned into text for this DTO.
            return new AssemblyOrderEditDTO()
            {
                WH_ID = Requirement.WH_ID,
                OWNER_ID = Requirement.OWNER_ID,
                SKU_OWNER_ID = Requirement.SKU_OWNER_ID,
                SKU_ID = Requirement.SKU_ID,
                SKU_NAME = Requirement.SKU_NAME,
                EXTERNAL_ASSEMBLY_ID = Requirement.EXTERNAL_ORDER_ID,
                REQUIRE_ASSEMBLY_DATE = Requirement.DELIVERED_DATE,
                MANUFACTURE_PLAN_ID = Plan.MANUFACTURE_PLAN_ID,
                OMS_ORDER_ID = Requirement.OMS_ORDER_ID,
                OMS_LINE_ID = Requirement.OMS_LINE_ID.ToString(),
                PRODUCTION_LINE = Plan.PRODUCTION_LINE_ID,
                ASSEMBLY_QTY = Plan.PLAN_DAY_QTY,
                ASSEMBLY_LOC = ProductionLine.PRODUCTION_LOC,
                ASSEMBLY_PUTAWAY_LOC = ProductionLine.COMPLETE_LOC,
                ASSEMBLY_MODE = AssemblyOrderMode.Standard,
                ORDER_FROM_SC = "FromManufacture"
            };
        }
    }
}
