namespace SCM.WMS7.Model.Models
{
    public class owner_work_setting
    {
    }
}
