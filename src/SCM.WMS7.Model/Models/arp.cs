namespace SCM.WMS7.Model.Models
{
    public class arp<T1, T2>
    {
    }
}
