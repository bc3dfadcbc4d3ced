namespace SCM.WMS7.Model.Models
{
    public class gq<T1, T2>
    {
    }
}
