namespace SCM.WMS7.DTO.Feedback
{
    public class OneClickShippingImportDTO
    {
    }
}
