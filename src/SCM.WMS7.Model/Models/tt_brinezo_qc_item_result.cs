namespace SCM.WMS7.Model.Models
{
    public class tt_brinezo_qc_item_result
    {
    }
}
