namespace SCM.WMS7.DTO.Customization.DALBEDEX
{
    public class AreaUseCartonSettingEditDTO
    {
    }
}
