namespace SCM.WMS7.Model.Models
{
    public class sys_code_detail
    {
    }
}
