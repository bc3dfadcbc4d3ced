namespace SCM.WMS7.Model.Models
{
    public static class tk_task_sku_info
    {
    }
}
