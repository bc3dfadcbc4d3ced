namespace SCM.WMS7.Model.Models
{
    public class pv<T1, T2>
    {
    }
}
