/*
 * Carries a batch of Ids as a string array, null until a caller sets it.
 */
namespace SCM.WMS7.Proxy.ApiDataDTO
{
    public class BatchArgs
    {
        public string[] Ids { get; set; }
    }
}
