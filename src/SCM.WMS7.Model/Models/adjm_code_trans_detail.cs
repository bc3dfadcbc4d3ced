namespace SCM.WMS7.Model.Models
{
    public class adjm_code_trans_detail
    {
    }
}
