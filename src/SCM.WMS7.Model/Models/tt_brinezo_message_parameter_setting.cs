namespace SCM.WMS7.Model.Models
{
    public class tt_brinezo_message_parameter_setting
    {
    }
}
