namespace SCM.WMS7.Model.Models
{
    public class abc_analysis
    {
    }
}
