namespace SCM.WMS7.Model.Models
{
    public class yi<T1, T2, T3>
    {
    }
}
