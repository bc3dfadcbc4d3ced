namespace SCM.WMS7.Model.Models
{
    public class early_warning_result_inv
    {
    }
}
