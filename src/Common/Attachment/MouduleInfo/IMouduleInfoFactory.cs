/*
 * Factory that picks an IMouduleInfo provider from a module source description.
 */
namespace SCM.WMS7.Service.Common.Attachment.MouduleInfo
{
    public interface IMouduleInfoFactory
    {
        IMouduleInfo CreateMouduleInfoProvide(SCM.WMS7.DTO.Api.Attachment.ModuleSourceInfo moduleSourceInfo);
    }
}
