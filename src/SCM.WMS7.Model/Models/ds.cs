namespace SCM.WMS7.Model.Models
{
    public class ds<T1, T2>
    {
    }
}
