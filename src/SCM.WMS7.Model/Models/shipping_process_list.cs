namespace SCM.WMS7.Model.Models
{
    public class shipping_process_list
    {
    }
}
