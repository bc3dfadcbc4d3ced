namespace SCM.WMS7.Model.Models
{
    public class customized_function
    {
    }
}
