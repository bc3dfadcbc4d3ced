namespace SCM.WMS7.Model.Models
{
    public class pda_sort_rule
    {
    }
}
