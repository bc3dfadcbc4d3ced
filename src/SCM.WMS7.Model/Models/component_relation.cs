namespace SCM.WMS7.Model.Models
{
    public class component_relation
    {
    }
}
