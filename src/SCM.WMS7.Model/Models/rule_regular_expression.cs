namespace SCM.WMS7.Model.Models
{
    public class rule_regular_expression
    {
    }
}
