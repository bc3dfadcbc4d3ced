/*
 * Bundles one InvCountQueryDTO header with its InvCountDetailQueryDTO rows as a single feedback
 * payload.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Api
{
    public class InvCountFeedbackDTO
    {
        public InvCountQueryDTO invCount { get; set; }
        public List<global::SCM.WMS7.DTO.Query.InvCountDetailQueryDTO> invCountDetail { get; set; }
    }
}
