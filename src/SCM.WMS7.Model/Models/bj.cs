namespace SCM.WMS7.Model.Models
{
    public class bj<T1, T2, T3>
    {
    }
}
