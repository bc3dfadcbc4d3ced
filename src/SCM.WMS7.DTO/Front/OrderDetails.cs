namespace SCM.WMS7.DTO.Front
{
    public class OrderDetails
    {
    }
}
