namespace SCM.WMS7.Model.Models
{
    public static class sys_vas_sku_class
    {
    }
}
