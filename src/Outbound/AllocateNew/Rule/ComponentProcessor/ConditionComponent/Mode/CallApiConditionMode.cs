namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public partial class CallApiConditionMode : ConditionModeBase
    {
    }
}
