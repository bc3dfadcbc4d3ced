/*
 * Declares ADShippingPickDetailDTO with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.Report.SO
{
    public class ADShippingPickDetailDTO
    {
    }
}
