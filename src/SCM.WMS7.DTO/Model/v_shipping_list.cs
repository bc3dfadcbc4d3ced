namespace SCM.WMS7.DTO.Model
{
    public class v_shipping_list
    {
    }
}
