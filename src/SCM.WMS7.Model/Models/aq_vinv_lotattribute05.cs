namespace SCM.WMS7.Model.Models
{
    public class aq_vinv_lotattribute05
    {
    }
}
