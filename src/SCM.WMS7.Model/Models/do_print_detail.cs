namespace SCM.WMS7.Model.Models
{
    public class do_print_detail
    {
    }
}
