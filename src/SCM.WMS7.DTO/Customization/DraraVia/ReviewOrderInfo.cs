namespace SCM.WMS7.DTO.Customization.DraraVia
{
    public class ReviewOrderInfo
    {
    }
}
