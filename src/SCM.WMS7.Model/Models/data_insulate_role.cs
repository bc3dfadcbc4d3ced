namespace SCM.WMS7.Model.Models
{
    public class data_insulate_role
    {
    }
}
