// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: the domain a
// query runs for (shown in place of @DISPLAY_DOMAIN_NAME@).
namespace Quantum.FrameWorkCore.CommonModels
{
    public class DTOQueryDomain
    {
        public string DomainName { get; set; }
    }
}
