namespace SCM.WMS7.Model.Models
{
    public class custom_data_source
    {
    }
}
