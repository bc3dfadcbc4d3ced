namespace SCM.WMS7.Model.Models
{
    public static class v_inv_light_detail
    {
    }
}
