namespace SCM.WMS7.Model.Models
{
    public class area_use_carton_setting
    {
    }
}
