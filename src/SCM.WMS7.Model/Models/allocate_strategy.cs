namespace SCM.WMS7.Model.Models
{
    public class allocate_strategy
    {
    }
}
