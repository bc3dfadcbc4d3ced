namespace SCM.WMS7.Model.Models
{
    public class ew<T1, T2>
    {
    }
}
