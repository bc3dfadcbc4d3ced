namespace SCM.WMS7.DTO.Search
{
    public class QueryModel<T>
    {
    }
}
