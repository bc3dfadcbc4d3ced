namespace SCM.WMS7.Model.Models
{
    public class uo<T1, T2>
    {
    }
}
