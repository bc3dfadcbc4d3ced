using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateSort
{
    public static class SCMReturnDocModelTypes
    {
        /// <summary>
        /// The entity types of the shipping order's own tables (TableKind's order tables) that a wave template
        /// sorts on, in the order their fields are looked up: shipping_order first, then shipping_process and
        /// the order's trade partner, transport and UDF tables.
        /// </summary>
        public static System.Type[] GetWMSReturnDocModelTypes()
        {
            return new[]
            {
                typeof(shipping_order),
                typeof(shipping_process),
                typeof(shipping_trade_partner),
                typeof(shipping_transport),
                typeof(shipping_udf)
            };
        }
    }
}
