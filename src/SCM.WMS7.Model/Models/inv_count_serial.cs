namespace SCM.WMS7.Model.Models
{
    public class inv_count_serial
    {
    }
}
