namespace SCM.WMS7.Model.Models
{
    public class evtatro_engineer_vinv
    {
    }
}
