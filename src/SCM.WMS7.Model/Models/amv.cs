namespace SCM.WMS7.Model.Models
{
    public class amv<T1, T2>
    {
    }
}
