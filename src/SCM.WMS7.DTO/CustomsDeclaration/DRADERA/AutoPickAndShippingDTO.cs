/*
 * Extends WmsApiJobDTO with an order type code and an owner id.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    public class AutoPickAndShippingDTO : global::SCM.WMS7.DTO.Edit.WmsApiJobDTO
    {
        public string ORDER_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
    }
}
