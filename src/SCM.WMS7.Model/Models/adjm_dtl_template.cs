namespace SCM.WMS7.Model.Models
{
    public class adjm_dtl_template
    {
    }
}
