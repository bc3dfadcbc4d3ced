namespace SCM.WMS7.DTO.Rule
{
    public class SkuLpnSettingImportDto
    {
    }
}
