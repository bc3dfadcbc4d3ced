using System;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Makes the follow-up processor of saved detail lines for a module.
    /// </summary>
    public class ProcessAfterSaveDetailFactory
    {
        /// <summary>
        /// The processor of the module, Init(info) done: an inventory transfer (Module.InvTransfer, which the transfer save
        /// passes as Module.Outbound) gets InvTransferProcessAfterSaveDetail, an owner transfer (Module.OTransfer, passed as
        /// Module.InventoryMoveOrder) InvOtransferProcessAfterSaveDetail; no other module has one.
        /// </summary>
        public static IProcessAfterSaveDetail Create(IWmsWorkContext unity, Module module, ProcessAfterSaveDetailInfo info)
        {
            IProcessAfterSaveDetail processor;
            switch (module)
            {
                case Module.InvTransfer:
                case Module.Outbound:
                    processor = unity.Resolve<InvTransferProcessAfterSaveDetail>();
                    break;
                case Module.OTransfer:
                case Module.InventoryMoveOrder:
                    processor = unity.Resolve<InvOtransferProcessAfterSaveDetail>();
                    break;
                default:
                    throw new NotSupportedException(module.ToString());
            }
            processor.Init(info);
            return processor;
        }
    }
}
