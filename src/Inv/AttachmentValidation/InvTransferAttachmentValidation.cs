/*
 * Binds the attachment check to Module.库存移动 and sends related type "430" with the attachment
 * query; the setting's InvTransfer flag switches it on.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Inv.AttachmentValidation
{
    public class InvTransferAttachmentValidation : AttachmentValidation
    {
        protected override Module ModuleName => Module.库存移动;

        protected override string RelatedType => "430";

        public InvTransferAttachmentValidation(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
