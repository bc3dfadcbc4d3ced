namespace SCM.WMS7.Model.Models
{
    public class relay_selection_rule
    {
    }
}
