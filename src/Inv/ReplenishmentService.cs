/*
 * Checks and deletes replenishment headers. Each public method first loads the header by id into a
 * shared field, which Replenishment exposes, so the instance holds the header last loaded and the
 * later checks in the same call read it. All dependencies are resolved from the work context given
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv
{
    public partial class ReplenishmentService
    {
        #region Field

        private IWmsWorkContext _unity;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        private CacheOwnerInfo _ownerInfo;

        #endregion Field

        #region Data

        private replenishment _replenishment;

        #endregion Data

        public ReplenishmentService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this.InitUnity();
        }
        private void Init(string replenishmentId)
        {
            this._replenishment = _crud.GetByID<replenishment>(replenishmentId);
        }
        #region Property

        public replenishment Replenishment { get { return _replenishment; } }
        #endregion Property
        /// <summary>
        /// Returns (true, false) when the quantity is below the header's task quantity, (false,
        /// true) when above, and (false, false) when equal. Example: with task quantity 10 and 12
        /// available, 6 gives (true, false), 10 gives (false, false), 12 gives (false, true), and
        /// 13 throws.
        /// </summary>
        public Tuple<bool, bool> CheckIsSplitReplenishment(string replenishmentId, string fromLpnId, decimal repQty)
        {
            this.Init(replenishmentId);
            this.Replenishment.CheckExists(Tips.REPLENISHMENT_ID);
            List<vinventory> vinventoryList = _crud.GetByQuery<vinventory>(p => p.LOC == this.Replenishment.FROM_LOC && p.LPN_ID == fromLpnId);
            vinventoryList.CheckListExists(Tips.LPN_ID);

            // Available quantity is summed over every inventory row at the header's from-location
            // with the given LPN; having no such rows already threw above.
            var invQty = vinventoryList.Sum(p => p.AVAILABLE_QTY);
            this.CheckRepQty(invQty.GetValueOrDefault(), repQty);
            return new Tuple<bool, bool>(repQty < this.Replenishment.REP_TASK_QTY, repQty > this.Replenishment.REP_TASK_QTY);
        }
        private void CheckRepQty(decimal invQty, decimal repQty)
        {
            // The check is strict, so a quantity equal to what is available passes.
            if (repQty > invQty)
                throw new BusinessException(C.R("RepTaskService_00005").FormatStr(repQty, invQty));
        }


        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="replenishmentId">补货WaveID</param>
        public void Delete(string replenishmentId)
        {
            this.Init(replenishmentId);
            this.Replenishment.CheckExists(default(Tips), string.Format("{0}:[{1}]不存在或已删除", C.R(Tips.REPLENISHMENT_ID.GetDescription()), replenishmentId));

                // Only a header still in New status can be deleted; any other status throws a
                // BusinessException before the delete call.
                CheckStatus(replenishmentId, "开放", new string[] { ReplenishmentStatus.New.ToString() }); 
            _crud.Delete(this.Replenishment);            
        }

        /// <summary>
        /// 检验单头状态
        /// </summary>
        /// <param name="replenishmentId"></param>
        /// <param name="statusDescription"></param>
        /// <param name="status"></param>
        private void CheckStatus(string replenishmentId, string statusDescription,params string[] status)
        {
            // The status list is checked against the header loaded by the caller, not reloaded by
            // the id argument; the id is used only in the message.
            if (this.Replenishment.REPLENISHMENT_STATUS_SC.IsNotIn(status))
                throw new BusinessException(string.Format(C.R("Setting_000744"), C.R("REPLENISHMENT_ID"), replenishmentId, C.R(statusDescription)));
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }
    }
}
