/*
 * Holds a packing carton's owner, order, type and number for building one consumables history row.
 */
namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    public class CartonSelfInfo
    {
        public string OWNER_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string CARTON_TYPE { get; set; }
        public string CARTON_NO { get; set; }
    }
}
