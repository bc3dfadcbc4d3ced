namespace SCM.WMS7.Model.Models
{
    public class label_generate_rule
    {
    }
}
