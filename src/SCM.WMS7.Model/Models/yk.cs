namespace SCM.WMS7.Model.Models
{
    public class yk<T1, T2, T3, T4>
    {
    }
}
