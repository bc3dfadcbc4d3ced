/*
 * Adds a whole-pallet rule to the one-click move check. Init stores the source inventory key, then
 * the inherited Exceute calls Validation, which runs the base checks and then compares the moved
 * rows with every stocked row of that LPN read through the work context's repository; Init must
 * come first, or the LPN check is skipped.
 */
using Quantum.Framework;
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.PDA.Processing;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    public partial class LpnInvMoveOneClickConfirmPreProcessor: DefaultInvMoveOneClickConfirmPreProcessor
    {
        #region 构造函数 属性定义
        IWmsWorkContext workContext;
        InvKey fromInvInfo;
        public LpnInvMoveOneClickConfirmPreProcessor(
            IWmsWorkContext workContext
            )
        {
            this.workContext = workContext; 
        }

        #endregion

        public void Init(InvKey fromInvInfo)
        {
            this.fromInvInfo = fromInvInfo;
        }
        protected override void Validation(List<vinventory> invs)
        {
            base.Validation(invs);
            CheckWholeLpn(invs);

        }

        /// <summary>
        /// An LPN move takes the whole pallet: every stock row of the source LPN (at the source location when given) must be among the
        /// rows moved.
        /// </summary>
        private void CheckWholeLpn(List<vinventory> invs)
        {
            var lpnId = fromInvInfo?.LPN_ID;
            // Without a source LPN there is no pallet to keep whole, so the rule does not apply.
            if (string.IsNullOrEmpty(lpnId))
            {
                return;
            }
            var loc = fromInvInfo.LOC;
            // Only rows with INV_QTY > 0 count; with no source LOC, rows of the LPN at any
            // location are required.
            var lpnInvs = workContext.Resolve<CrudRepositoryBase>().GetByQuery<vinventory>(n => n.LPN_ID == lpnId && n.INV_QTY > 0 && (string.IsNullOrEmpty(loc) || n.LOC == loc));
            // A stock row is covered when some moved row has the same LOT, LOC, LPN_ID and
            // CASE_ID; quantities are not compared. Example: LPN P1 at A holds lots L1 and L2;
            // moving only L1 leaves L2 uncovered and the move is refused.
            var missing = System.Linq.Enumerable.FirstOrDefault(lpnInvs, n => !System.Linq.Enumerable.Any(invs, m => m.LOT == n.LOT && m.LOC == n.LOC && m.LPN_ID == n.LPN_ID && m.CASE_ID == n.CASE_ID));
            if (missing != null)
            {
                // Message names the LPN so the user knows which pallet must move in full.
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须整托移动"), C.R("LPN_ID"), lpnId));
            }
        }


    }
}
