/*
 * Extends WmsApiJobDTO with only a SELECT_DAYS string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Jalvavia
{
    public class InvHistoryMatchingProveDTO : global::SCM.WMS7.DTO.Edit.WmsApiJobDTO
    {
        public string SELECT_DAYS { get; set; }
    }
}
