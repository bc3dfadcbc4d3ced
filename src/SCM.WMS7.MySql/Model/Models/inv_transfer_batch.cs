namespace SCM.WMS7.MySql.Model.Models
{
    public class inv_transfer_batch
    {
    }
}
