namespace SCM.WMS7.DTO.Api
{
    public class CreateWaveSameSkuRevokeAdditionProcess : global::SCM.WMS7.DTO.WMSCoreService.DTO.CreateWaveAdditionProcessBase
    {
    }
}
