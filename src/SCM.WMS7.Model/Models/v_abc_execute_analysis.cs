namespace SCM.WMS7.Model.Models
{
    public class v_abc_execute_analysis
    {
    }
}
