namespace SCM.WMS7.Model.Models
{
    public static class mh_uom
    {
    }
}
