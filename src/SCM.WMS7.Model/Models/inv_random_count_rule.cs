namespace SCM.WMS7.Model.Models
{
    public class inv_random_count_rule
    {
    }
}
