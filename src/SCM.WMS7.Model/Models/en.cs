namespace SCM.WMS7.Model.Models
{
    public class en<T1, T2, T3>
    {
    }
}
