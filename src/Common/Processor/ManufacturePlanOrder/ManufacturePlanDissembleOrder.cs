/*
 * Disassembly counterpart of the assembly plan order. CreateOrder fills a DisassemblyOrderEditDTO
 * from the plan, its requirement and its production line. It submits the DTO through
 * IDisassemblyService.AddDisassemblyOrder2 and returns that call's string result.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// 生产拆解订单
    /// </summary>
    public class ManufacturePlanDissembleOrder : ManufacturePlanOrderAbstract
    {
        /// <summary>
        /// Resolved from the work context on each access, so Init must have run first.
        /// </summary>
        IDisassemblyService sevice => _unity.Resolve<IDisassemblyService>();

        public override string CreateOrder()
        {
            DisassemblyOrderEditDTO order = GenerateOrder();

            // The null and false arguments are passed as they stand, and the returned string goes
            // straight back to the caller.
            return sevice.AddDisassemblyOrder2(order, null, false);
        }

        /// <summary>
        /// 生固成订单
        /// </summary>
        /// <returns></returns>
        private DisassemblyOrderEditDTO GenerateOrder()
        {
            // Same mapping as the assembly order, except that OMS_LINE_ID is copied without
            // conversion. PLAN_DAY_QTY is the quantity, and ORDER_FROM_SC tags the order as coming
            // from manufacture.
            return new DisassemblyOrderEditDTO()
            {
                WH_ID = Requirement.WH_ID,
                OWNER_ID = Requirement.OWNER_ID,
                SKU_OWNER_ID = Requirement.SKU_OWNER_ID,
                SKU_ID = Requirement.SKU_ID,
                SKU_NAME = Requirement.SKU_NAME,
                EXTERNAL_DISASSEMBLY_ID = Requirement.EXTERNAL_ORDER_ID,
                REQUIRE_DISASSEMBLY_DATE = Requirement.DELIVERED_DATE,
                MANUFACTURE_PLAN_ID = Plan.MANUFACTURE_PLAN_ID,
                OMS_ORDER_ID = Requirement.OMS_ORDER_ID,
                OMS_LINE_ID = Requirement.OMS_LINE_ID,
                PRODUCTION_LINE = Plan.PRODUCTION_LINE_ID,
                DISASSEMBLY_QTY = Plan.PLAN_DAY_QTY,
                DISASSEMBLY_LOC = ProductionLine.PRODUCTION_LOC,
                DISASSEMBLY_PUTAWAY_LOC = ProductionLine.COMPLETE_LOC,
                DISASSEMBLY_MODE = DisassemblyOrderMode.Standard,
                ORDER_FROM_SC = "FromManufacture"
            };
        }
    }
}
