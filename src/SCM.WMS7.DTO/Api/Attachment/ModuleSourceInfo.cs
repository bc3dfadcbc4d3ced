namespace SCM.WMS7.DTO.Api.Attachment
{
    public class ModuleSourceInfo
    {
    }
}
