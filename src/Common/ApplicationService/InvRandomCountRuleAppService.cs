/*
 * Deletes random inventory-count rules one id at a time through a rule service resolved from the
 * work context, returning one SyncResult per id in input order. Each deletion is committed
 * separately, and a failing id is recorded without stopping the loop.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 随机盘点规则应用服务类.
    /// </summary>
    public class InvRandomCountRuleAppService : AppServiceBase
    {
        public InvRandomCountRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._service = unity.Resolve<IService.IInvRandomCountRuleService>();
        }

        private IService.IInvRandomCountRuleService _service; // 随机盘点规则服务类

        /// <summary>
        /// 删除IRC规则.
        /// </summary>
        /// <returns>处理结果.</returns>
        /// <param name="ruleIds">IRC规则id.</param>
        public List<DTO.Other.SyncResult> DeleteInvRandomCountRuleAsPossible(List<string> ruleIds)
        {
            List<DTO.Other.SyncResult> actionResults = new List<DTO.Other.SyncResult>();
            foreach (string ruleId in ruleIds)
            {
                try
                {
                    // ProhibitCommit and ResetCommit bracket only the service call, so the
                    // explicit Commit below runs after ResetCommit.
                    UnitOfWorkWrap.ProhibitCommit();
                    _service.Delete(ruleId);
                    UnitOfWorkWrap.ResetCommit();

                    this.Commit();
                    // Success entries carry only IS_OK and no DATA_ID, so a caller matches them to
                    // ids by position.
                    actionResults.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The failure entry is added and the loop goes on with the next id, so the
                    // caller gets this list.
                    UnitOfWorkWrap.Reset();
                    // Reset runs before ResetCommit, which also lifts a prohibition left set when
                    // Delete threw.
                    UnitOfWorkWrap.ResetCommit();
                    actionResults.Add(new DTO.Other.SyncResult() { DATA_ID = ruleId, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }

            return actionResults;
        }
    }
}
