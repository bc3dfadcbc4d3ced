namespace SCM.WMS7.Model.Models
{
    public class mm<T1, T2>
    {
    }
}
