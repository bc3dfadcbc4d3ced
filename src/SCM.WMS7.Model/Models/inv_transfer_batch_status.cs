namespace SCM.WMS7.Model.Models
{
    public class inv_transfer_batch_status
    {
    }
}
