namespace SCM.WMS7.Model.Models
{
    public class tt_brinezo_call_message
    {
    }
}
