/*
 * Turns the current plan and its requirement into a VAS order with one detail line and returns the
 * order's id. CreateOrder must run GenerateOrder and CreateVasOrder before GenerateDetail, because
 * the detail copies VAS_ORDER_ID from the order object, which GenerateOrder leaves unset. Header
 * fields come from the requirement, the plan and the production line's locations.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Configration.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    public class ManufacturePlanVASOrder : ManufacturePlanOrderAbstract
    {
        /// <summary>
        /// Resolved from the work context on every read rather than cached.
        /// </summary>
        IVasOrderService sevice => _unity.Resolve<IVasOrderService>();

        public override string CreateOrder()
        {
            VasOrderEditDTO order = this.GenerateOrder();
            this.sevice.CreateVasOrder(order);

            VasOrderDetailEditDTO detail = this.GenerateDetail(order);
            this.sevice.SaveVasOrderDetail2(detail);

            // The id is read only after CreateVasOrder has run on this order object.
            return order.VAS_ORDER_ID;
        }

        protected VasOrderEditDTO GenerateOrder()
        {
            // The order is marked FromManufacture whatever the requirement's source. Its process
            // list is the plan's MANUFACTURE_PROCESSES, and its locations are the production
            // line's production and completion locations.
            VasOrderEditDTO order = new VasOrderEditDTO()
            {
                WH_ID = this.Requirement.WH_ID,
                OWNER_ID = this.Requirement.OWNER_ID,
                SKU_OWNER_ID = this.Requirement.SKU_OWNER_ID,
                EXTERNAL_VAS_ID = this.Requirement.EXTERNAL_ORDER_ID,
                REQUIRE_VAS_DATE = this.Requirement.DELIVERED_DATE,
                MANUFACTURE_PLAN_ID = this.Plan.MANUFACTURE_PLAN_ID,
                OMS_VAS_ID = this.Requirement.OMS_ORDER_ID,
                SHIPPING_ORDER_ID = this.Requirement.SHIPPING_ORDER_ID,
                PRODUCTION_LINE = this.Plan.PRODUCTION_LINE_ID,
                VAS_LOC = this.ProductionLine.PRODUCTION_LOC,
                VAS_PUTAWAY_LOC = this.ProductionLine.COMPLETE_LOC,
                VAS_CLASS_TYPE = this.Plan.MANUFACTURE_PROCESSES,
                ORDER_FROM_SC = ManufactureRequiredFromType.FromManufacture
            };
            return order;
        }

        protected VasOrderDetailEditDTO GenerateDetail(VasOrderEditDTO order)
        {
            // VAS_QTY is the plan's PLAN_DAY_QTY, not the requirement's quantity. OMS_LINE_ID
            // keeps a null as null and otherwise casts to int.
            VasOrderDetailEditDTO detail = new VasOrderDetailEditDTO()
            {
                VAS_ORDER_ID = order.VAS_ORDER_ID,
                WH_ID = this.Requirement.WH_ID,
                OWNER_ID = this.Requirement.OWNER_ID,
                SKU_OWNER_ID = this.Requirement.SKU_OWNER_ID,
                SKU_ID = this.Requirement.SKU_ID,
                SKU_NAME = this.Requirement.SKU_NAME,
                VAS_QTY = this.Plan.PLAN_DAY_QTY,
                OMS_VAS_ID = this.Requirement.OMS_ORDER_ID,
                OMS_LINE_ID = this.Requirement.OMS_LINE_ID==null?null:(int?)this.Requirement.OMS_LINE_ID,
                SHIPPING_ORDER_ID = this.Requirement.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = this.Requirement.ORDER_LINE_ID
            };

            return detail;
        }
    }
}
