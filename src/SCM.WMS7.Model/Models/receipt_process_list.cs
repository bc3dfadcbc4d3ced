namespace SCM.WMS7.Model.Models
{
    public class receipt_process_list
    {
    }
}
