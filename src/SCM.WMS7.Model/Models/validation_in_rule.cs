namespace SCM.WMS7.Model.Models
{
    public class validation_in_rule
    {
    }
}
