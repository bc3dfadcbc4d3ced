namespace SCM.WMS7.Model.Models
{
    public class assembly_status
    {
    }
}
