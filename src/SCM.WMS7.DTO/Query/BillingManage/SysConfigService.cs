namespace SCM.WMS7.DTO.Query.BillingManage
{
    /// <summary>
    /// The configuration call that BillingService.SendMessage makes after a payable's status is saved, in a task of
    /// its own. Nothing in the tree shows what "carrier hthybrid" is or what the call updates, so it is declared for
    /// the code to build and any call refuses; the payable's own save and commit come before it and are not touched.
    /// </summary>
    public static class SysConfigService
    {
        public static void UpdateCarrierHthybrid(Quantum.Framework.IWmsWorkContext unity)
        {
            throw new System.NotSupportedException("SysConfigService.UpdateCarrierHthybrid is not in this tree.");
        }
    }
}
