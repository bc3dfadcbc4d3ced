namespace SCM.WMS7.Model.Models
{
    public class collaborate_share_data
    {
    }
}
