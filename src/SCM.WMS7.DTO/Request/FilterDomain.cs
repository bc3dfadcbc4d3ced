namespace SCM.WMS7.DTO.Request
{
    public class FilterDomain<T>
    {
    }
}
