namespace SCM.WMS7.Model.Models
{
    public class validation_ot_rule
    {
    }
}
