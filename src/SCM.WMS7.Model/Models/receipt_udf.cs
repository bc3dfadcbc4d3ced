namespace SCM.WMS7.Model.Models
{
    public class receipt_udf
    {
    }
}
