using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public partial class CallApiFilterMode : FilterModeBase
    {
    }
}
