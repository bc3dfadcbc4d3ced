/*
 * Runs the after-save follow-up for inventory transfer orders on the shared base flow, with the
 * transfer application service supplying allocate and confirm. Unlike the owner-transfer variant,
 * it hands the base an attachment validator, so a failed attachment check can stop confirmation.
 * It also forwards the part-allocation and status-check flags to the service before Process runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv.AttachmentValidation;

namespace SCM.WMS7.Service.Inv
{
    public class InvTransferProcessAfterSaveDetail : ProcessAfterSaveDetail
    {
        private InvTransferAppService _invTransferAppService;

        protected override Module ModuleName
        {
            get
            {
                return Module.InvTransfer;
            }
        }

        protected override Func<string, List<decimal>, List<DTO.Other.SyncResult>> allocateFunc
        {
            get
            {
                return _invTransferAppService.TransferAllocateAsPossible;
            }
        }
        protected override Func<string, List<decimal>, List<string>, List<DTO.Other.SyncResult>> confirmFunc { get => _invTransferAppService.TransferConfirmAsPossible; }

        public InvTransferProcessAfterSaveDetail(IWmsWorkContext unity, InvTransferAppService invTransferAppService, InvTransferAttachmentValidation attachmentValidationService)
            : base(unity, attachmentValidationService)
        {
            _invTransferAppService = invTransferAppService;
        }

        /// <summary>
        /// Called from Init and again from the base SetOptions(options) overload, so the service
        /// gets the latest flags. Before any options are set, IsIgnoreStatusCheck comes from a
        /// default instance and is false.
        /// </summary>
        protected override void SetOptions()
        {
            _invTransferAppService.SetOptions(new InvTransferServiceOptions
            {
                IsAllowedPartAllocate = IsAllowedPartAllocate,
                IsIgnoreStatusCheck = Options.IsIgnoreStatusCheck
            });
        }

        protected override List<decimal> FilterLineId(List<decimal> LineIds)
        {


            // Only requested lines that have pick detail rows for this transfer survive, each
            // once, and only they go on to confirmation.
            return _repo.GetQueryableByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == OrderId
                   && LineIds.Contains(x.LINE_ID), false).Select(x => x.LINE_ID).Distinct().ToList();
        }
    }
}
