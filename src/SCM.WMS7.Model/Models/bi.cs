namespace SCM.WMS7.Model.Models
{
    public class bi<T1, T2>
    {
    }
}
