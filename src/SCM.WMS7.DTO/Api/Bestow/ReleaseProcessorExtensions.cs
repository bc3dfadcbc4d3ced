using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.DTO.Api.Bestow
{
    public static class ReleaseProcessorExtensions
    {
        /// <summary>The bill type under which an allocated pick line is released to the outside system; the tree
        /// shows no such bill-type code list, so it is refused here.</summary>
        public static string GetReleaseType(ShippingPickDetailQueryDTO pickDetail)
        {
            throw new NotSupportedException("ReleaseProcessorExtensions.GetReleaseType is not in this tree.");
        }
    }
}
