namespace SCM.WMS7.Model.Models
{
    public class ny<T1, T2>
    {
    }
}
