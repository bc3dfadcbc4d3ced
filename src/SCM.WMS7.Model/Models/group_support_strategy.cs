namespace SCM.WMS7.Model.Models
{
    public class group_support_strategy
    {
    }
}
