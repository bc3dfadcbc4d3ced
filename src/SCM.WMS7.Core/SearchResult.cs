namespace SCM.WMS7.Core
{
    public class SearchResult<T>
    {
    }
}
