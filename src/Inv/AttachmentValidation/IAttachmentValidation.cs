/*
 * Two-step attachment check: Init takes an AttachmentValidationInfo, and Valid runs the check.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inv.AttachmentValidation;

public interface IAttachmentValidation
{
    void Init(AttachmentValidationInfo attachmentValidationInfo);

    /// <summary>
    /// 执行
    /// </summary>
    void Valid();
}
