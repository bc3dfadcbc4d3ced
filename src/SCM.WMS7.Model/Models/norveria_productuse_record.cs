namespace SCM.WMS7.Model.Models
{
    public class norveria_productuse_record
    {
    }
}
