/*
 * Binds the attachment check to Module.入库调整 and sends related type "420" with the attachment
 * query.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Inv.AttachmentValidation
{
    public class InvAdjAttachmentValidation : AttachmentValidation
    {
        protected override Module ModuleName => Module.入库调整;

        protected override string RelatedType => "420";

        public InvAdjAttachmentValidation(IWmsWorkContext unity) : base(unity)
        {
        }
    }
}
