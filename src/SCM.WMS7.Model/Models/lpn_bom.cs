namespace SCM.WMS7.Model.Models
{
    public class lpn_bom
    {
    }
}
