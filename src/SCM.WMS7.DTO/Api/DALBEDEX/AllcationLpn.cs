/*
 * Wraps a single LPN id string in lpnid.
 */
namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    public class AllcationLpn
    {
        public string lpnid { get; set; }
    }
}
