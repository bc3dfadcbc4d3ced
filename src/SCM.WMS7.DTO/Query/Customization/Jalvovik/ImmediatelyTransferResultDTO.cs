/*
 * A class with no members, so its instances carry no data.
 */
namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public class ImmediatelyTransferResultDTO
    {
    }
}
