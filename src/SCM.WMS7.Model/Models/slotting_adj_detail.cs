namespace SCM.WMS7.Model.Models
{
    public class slotting_adj_detail
    {
    }
}
