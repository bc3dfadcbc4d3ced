namespace SCM.WMS7.Model.Models
{
    public class kr<T1, T2, T3, T4, T5, T6>
    {
    }
}
