namespace SCM.WMS7.Model.Models
{
    public class dr<T1, T2>
    {
    }
}
