/*
 * Pairs an inventory field name string with a unique key string.
 */
namespace SCM.WMS7.DTO.Api
{
    public class InvUniqueDTO
    {
        public string InvField { get; set; }
        public string UniqueKey { get; set; }
    }
}
