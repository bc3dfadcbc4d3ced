namespace SCM.WMS7.Model.Models
{
    public class em<T1, T2, T3>
    {
    }
}
