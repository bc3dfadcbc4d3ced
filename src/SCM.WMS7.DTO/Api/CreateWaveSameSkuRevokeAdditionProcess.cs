using System;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Wave-creation step "same SKU revoke" (AlreLia auto allocation, ShippingWaveService.ExecWave(isNew)).
    /// Which orders it revokes is shown nowhere in the tree, so it refuses rather than guess.
    /// </summary>
    public class CreateWaveSameSkuRevokeAdditionProcess : global::SCM.WMS7.DTO.WMSCoreService.DTO.CreateWaveAdditionProcessBase
    {
        public override void Cancel(string id)
        {
            throw new NotSupportedException("CreateWaveSameSkuRevokeAdditionProcess: the same-SKU revoke rule is not known.");
        }
    }
}
