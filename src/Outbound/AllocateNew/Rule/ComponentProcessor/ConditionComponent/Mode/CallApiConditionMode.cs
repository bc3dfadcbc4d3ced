namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public partial class CallApiConditionMode : ConditionModeBase
    {
        /// <summary>
        /// Decides the branch by calling an outside API; the API and its answer are shown nowhere in the tree.
        /// </summary>
        public override string Decide()
        {
            throw new System.NotSupportedException("CallApiConditionMode.Decide is not in this tree.");
        }
    }
}
