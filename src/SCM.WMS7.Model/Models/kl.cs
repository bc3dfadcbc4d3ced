namespace SCM.WMS7.Model.Models
{
    public class kl<T1, T2, T3>
    {
    }
}
