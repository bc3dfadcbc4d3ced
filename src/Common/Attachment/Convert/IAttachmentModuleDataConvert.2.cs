/*
 * Declares one void conversion applied to an AttachmentInfoEditDTO.
 */
using SCM.Configration.DTO.Edit;

namespace SCM.WMS7.Service.Common.Attachment.Convert
{
    public interface IAttachmentModuleDataConvert
    {
        void Convert(AttachmentInfoEditDTO attachmentInfo);
    }
}
