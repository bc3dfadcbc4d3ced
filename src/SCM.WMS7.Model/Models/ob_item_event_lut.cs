namespace SCM.WMS7.Model.Models
{
    public class ob_item_event_lut
    {
    }
}
