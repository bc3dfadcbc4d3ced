namespace SCM.WMS7.Model.Models
{
    public class fp<T1, T2, T3>
    {
    }
}
