namespace SCM.WMS7.Model.Models
{
    public class next_number_gen
    {
    }
}
