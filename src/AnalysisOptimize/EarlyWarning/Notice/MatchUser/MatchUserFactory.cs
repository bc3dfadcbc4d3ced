using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    /// <summary>
    /// Gives the user matcher of a notice object kind, resolved from the work context.
    /// </summary>
    public class MatchUserFactory
    {
        private IWmsWorkContext context;

        public MatchUserFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The users to notify are matched by the kind of object the result belongs to.
        /// </summary>
        public IMatchUser Create(SCM.WMS7.DTO.Enum.EarlyWarning.EarlyWarningNoticeObject noticeObject)
        {
            switch (noticeObject)
            {
                case SCM.WMS7.DTO.Enum.EarlyWarning.EarlyWarningNoticeObject.Owner: return context.Resolve<MatchUserOwner>();
                case SCM.WMS7.DTO.Enum.EarlyWarning.EarlyWarningNoticeObject.Customer: return context.Resolve<MatchUserCustomer>();
                case SCM.WMS7.DTO.Enum.EarlyWarning.EarlyWarningNoticeObject.Carrier: return context.Resolve<MatchUserCarrier>();
                default: return context.Resolve<MatchUserVendor>();
            }
        }
    }
}
