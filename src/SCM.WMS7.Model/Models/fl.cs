namespace SCM.WMS7.Model.Models
{
    public class fl<T1, T2>
    {
    }
}
