namespace SCM.WMS7.DTO.UserProfile
{
    public class SkuLpnSettingDto
    {
    }
}
