/*
 * Query parameters made of an order type and a production id, both strings.
 */
namespace SCM.WMS7.DTO.Common.QueryParaDto
{
    public class ProductionPickDetailsApiQueryParaDTO
    {
        public string ORDER_TYPE { get; set; }
        public string PRODUCTION_ID { get; set; }
    }
}
