namespace SCM.WMS7.Model.Models
{
    public class exit_assign_rule
    {
    }
}
