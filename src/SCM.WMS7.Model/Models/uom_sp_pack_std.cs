namespace SCM.WMS7.Model.Models
{
    public class uom_sp_pack_std
    {
    }
}
