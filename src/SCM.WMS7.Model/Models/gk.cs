namespace SCM.WMS7.Model.Models
{
    public class gk<T1, T2, T3>
    {
    }
}
