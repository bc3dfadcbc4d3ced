/*
 * Declares a validator that receives attachment info through Init and is then checked by a
 * parameterless Valid call.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inv.AttachmentValidation
{
    public interface IAttachmentValidation
    {
        void Init(AttachmentValidationInfo attachmentValidationInfo);
        void Valid();
    }
}
