/*
 * Declares a single void Convert step that takes an attachment info edit object.
 */
using SCM.Configration.DTO.Edit;
using System;

namespace SCM.WMS7.Service.Common.Attachment.Convert
{
    public interface IAttachmentModuleDataConvert
    {
        void Convert(AttachmentInfoEditDTO attachmentInfo);
    }
}
