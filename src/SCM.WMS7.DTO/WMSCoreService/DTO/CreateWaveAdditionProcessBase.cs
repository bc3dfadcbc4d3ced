namespace SCM.WMS7.DTO.WMSCoreService.DTO
{
    public class CreateWaveAdditionProcessBase
    {
    }
}
