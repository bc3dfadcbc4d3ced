namespace SCM.WMS7.Model.Models
{
    public class tt_sony_machining_condition
    {
    }
}
