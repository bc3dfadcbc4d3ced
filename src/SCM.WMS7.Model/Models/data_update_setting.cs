namespace SCM.WMS7.Model.Models
{
    public class data_update_setting
    {
    }
}
