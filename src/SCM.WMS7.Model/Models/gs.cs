namespace SCM.WMS7.Model.Models
{
    public class gs<T1, T2, T3>
    {
    }
}
