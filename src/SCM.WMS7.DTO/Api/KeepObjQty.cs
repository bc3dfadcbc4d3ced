/*
 * Generic pair of any object and a nullable decimal quantity.
 */
namespace SCM.WMS7.DTO.Api
{
    public class KeepObjQty<T>
    {
        public T Obj { get; set; }
        public decimal? Qty { get; set; }
    }
}
