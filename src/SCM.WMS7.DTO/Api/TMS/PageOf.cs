/*
 * Wraps one page of items of type T with a total that is set apart from the list length.
 */
namespace SCM.WMS7.DTO.Api.TMS
{
    public class PageOf<T>
    {
        public int total { get; set; }
        public List<T> list { get; set; }
    }
}
