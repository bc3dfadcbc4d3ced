namespace SCM.WMS7.Model.Models
{
    public class pm<T1, T2, T3>
    {
    }
}
