/*
 * Empty class in the allocation rule namespace; it carries no data.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO
{
    public class SerachMethod
    {
    }
}
