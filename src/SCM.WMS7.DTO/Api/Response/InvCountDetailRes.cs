/*
 * Returns a detail count as an int, which reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Api.Response
{
    public class InvCountDetailRes
    {
        public int DetailCount { get; set; }
    }
}
