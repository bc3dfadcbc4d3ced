namespace SCM.WMS7.Model.Models
{
    public class yj<T1, T2, T3, T4>
    {
    }
}
