namespace SCM.WMS7.Model.Models
{
    public class dq<T1, T2, T3>
    {
    }
}
