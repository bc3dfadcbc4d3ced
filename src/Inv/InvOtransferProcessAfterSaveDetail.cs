/*
 * Runs the after-save follow-up for owner transfer orders on the shared base flow, with the
 * owner-transfer application service supplying the allocate and confirm delegates. It also gives
 * the module key that selects the level setting and the line filter. It passes no attachment
 * validator to the base, so the confirm step is never stopped by an attachment check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.Inv
{
    public class InvOtransferProcessAfterSaveDetail: ProcessAfterSaveDetail
    {
        private InvOtransferAppService _invOtransferAppService;
        public InvOtransferProcessAfterSaveDetail(IWmsWorkContext unity, InvOtransferAppService invOtransferAppService)
            : base(unity, null)
        {
            _invOtransferAppService = invOtransferAppService;

        }

        protected override Module ModuleName
        {
            get
            {
                return Module.OTransfer;
            }
        }

        protected override Func<string, List<decimal>, List<DTO.Other.SyncResult>> allocateFunc
        {
            get
            {
                return _invOtransferAppService.AutoAllocateAsPossible;
            }
        }
        protected override Func<string, List<decimal>, List<string>, List<DTO.Other.SyncResult>> confirmFunc { get => _invOtransferAppService.AutoConfirmAsPossible; }

        protected override List<decimal> FilterLineId(List<decimal> LineIds)
        {


            // Keeps only the requested lines that have pick detail rows under this order, each
            // line once. The base confirms only these lines.
            return  _repo.GetQueryableByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == OrderId
                   && LineIds.Contains(x.LINE_ID), false).Select(x => x.LINE_ID).Distinct().ToList();
        }
    }
}
