namespace SCM.WMS7.Model.Models
{
    public class evtatro_physical_vinv
    {
    }
}
