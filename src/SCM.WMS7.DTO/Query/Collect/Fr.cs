namespace SCM.WMS7.DTO.Query.Collect
{
    public class Fr<T1, T2>
    {
    }
}
