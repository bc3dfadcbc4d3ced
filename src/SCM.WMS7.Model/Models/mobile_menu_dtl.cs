namespace SCM.WMS7.Model.Models
{
    public class mobile_menu_dtl
    {
    }
}
