namespace SCM.WMS7.Model.Models
{
    public class zone_shp_align
    {
    }
}
