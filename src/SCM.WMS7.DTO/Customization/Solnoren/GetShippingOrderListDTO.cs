/*
 * Requests one page of shipping orders, filtered by zone, a list of areas and a step.
 */
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class GetShippingOrderListDTO
    {
        public List<string> AreaidList { get; set; }
        public string Execstep { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string ZONE_ID { get; set; }
    }
}
