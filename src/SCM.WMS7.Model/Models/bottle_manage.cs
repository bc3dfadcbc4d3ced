namespace SCM.WMS7.Model.Models
{
    public class bottle_manage
    {
    }
}
