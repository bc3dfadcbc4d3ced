namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using Quantum.Framework;

    /// <summary>
    /// Uses the base passage task-limit behaviour unchanged and only passes the work context on.
    /// </summary>
    public class PassagesTaskLimitProcessMitano: PassagesTaskLimitProcessBase
    {
        public PassagesTaskLimitProcessMitano(IWmsWorkContext unity)
            : base(unity)
        {
        }
    }
}
