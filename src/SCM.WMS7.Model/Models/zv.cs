namespace SCM.WMS7.Model.Models
{
    public class zv<T1, T2>
    {
    }
}
