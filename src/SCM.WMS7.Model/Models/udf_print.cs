namespace SCM.WMS7.Model.Models
{
    public class udf_print
    {
    }
}
