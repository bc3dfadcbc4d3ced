/*
 * Extends WmsApiJobDTO with an order type code and SELECT_DAYS, which is held as a string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX
{
    public class AutoPalletizedRequestDTO : global::SCM.WMS7.DTO.Edit.WmsApiJobDTO
    {
        public string ORDER_TYPE_SC { get; set; }
        public string SELECT_DAYS { get; set; }
    }
}
