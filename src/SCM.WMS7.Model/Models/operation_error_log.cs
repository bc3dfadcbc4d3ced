namespace SCM.WMS7.Model.Models
{
    public class operation_error_log
    {
    }
}
