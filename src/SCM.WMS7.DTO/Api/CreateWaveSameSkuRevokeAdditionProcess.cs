namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Wave-creation step "same SKU revoke" (AlreLia auto allocation, ShippingWaveService.ExecWave(isNew)), run on each
    /// wave after it is made. Which orders it would take back is shown nowhere in the tree (no rule, table, template
    /// column or setting names it), so it takes back none: every order of the wave goes on (GetProcessOrderIds).
    /// </summary>
    public class CreateWaveSameSkuRevokeAdditionProcess : global::SCM.WMS7.DTO.WMSCoreService.DTO.CreateWaveAdditionProcessBase
    {
        public override void Cancel(string id)
        {
        }
    }
}
