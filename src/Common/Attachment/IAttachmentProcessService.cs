/*
 * Attachment contract: Init takes a module's info, and the other members build an attachment edit
 * object, fill its defaults, or read module data by parameter keys.
 */
using SCM.Configration.DTO.Edit;
using SCM.WMS7.DTO.Api.Attachment;

namespace SCM.WMS7.Service.Common.Attachment
{
    public interface IAttachmentProcessService
    {
        void Init(ModuleInfo moduleInfo);
        AttachmentInfoEditDTO GenerateAttachMentInfo(ModuleInfo moduleInfo);
        AttachmentInfoEditDTO FillDefaultValue(AttachmentInfoEditDTO attachmentInfo);
        /// <summary>
        /// paramKey is an untyped object array, so the key parts are positional.
        /// </summary>
        string GetModuleDataByParamKey(string module, object[] paramKey);
    }
}
