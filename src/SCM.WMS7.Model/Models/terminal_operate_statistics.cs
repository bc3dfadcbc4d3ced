namespace SCM.WMS7.Model.Models
{
    public class terminal_operate_statistics
    {
    }
}
