namespace SCM.WMS7.Model.Models
{
    public class print_record_history
    {
    }
}
