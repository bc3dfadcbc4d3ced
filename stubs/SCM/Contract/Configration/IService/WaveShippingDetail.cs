// Stand-in for another system of the suite (SCM.Contract.Configration.IService), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Configration.IService
{
    public class WaveShippingDetail
    {
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
    }
}
