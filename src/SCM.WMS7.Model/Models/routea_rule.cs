namespace SCM.WMS7.Model.Models
{
    public class routea_rule
    {
    }
}
