namespace SCM.WMS7.Model.Models
{
    public class person_productivity
    {
    }
}
