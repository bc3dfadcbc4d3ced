namespace SCM.WMS7.Model.Models
{
    public class copy_data_config
    {
    }
}
