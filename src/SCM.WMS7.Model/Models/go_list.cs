namespace SCM.WMS7.Model.Models
{
    public class go_list
    {
    }
}
