namespace SCM.WMS7.Model.Models
{
    public class qj<T1, T2>
    {
    }
}
