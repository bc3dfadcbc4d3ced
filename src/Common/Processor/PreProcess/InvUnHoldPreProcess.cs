/*
 * Prepares a one-click unhold: the hold service is switched to no auto-commit in the constructor,
 * SetInvHoldIds loads the chosen holds and turns each into an inventory row exposed through Invs,
 * and Exceute runs the batch unhold and turns the first failure into a BusinessException.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inv.Unhold;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Consumer.Service;
using SCM.WMS7.Model.Enums.Hold;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other.BackendTask;
using SCM.WMS7.DTO.Sys;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    /// <summary>
    /// 一键解冻的前置处理方法
    /// </summary>
   public class InvUnHoldPreProcess : ICommandProcessor
    {
        #region 构造函数 属性定义
        InvHoldServiceNew _invHoldservice;

        public InvUnHoldPreProcess(
            InvHoldServiceNew    invHoldservice
         )
        {
            _invHoldservice = invHoldservice;
            // Done once here, before any hold is loaded or released, so the unhold writes are left
            // for the surrounding code to commit.
            _invHoldservice.SetAutoCommit(false);

            
        }

      
       
        public void SetInvHoldIds(List<string> invHoldIds)
        {
            _invHoldservice.SetInvHolds(invHoldIds);
            // Invs is rebuilt on every call, so it always follows the most recently set ids.
            BuildHoldInventorys();
        }

        public List<vinventory> Invs { get; private set; }
        public void BuildHoldInventorys()
        {
            // With no holds loaded, Invs keeps its previous value, which is null if it was never
            // built.
            if (StringHelper.IsEmpty(_invHoldservice.InvHolds)) return;
            Invs = _invHoldservice.InvHolds.Select(x => {
                //组装修改的那条库存信息
                var holdInv= new vinventory() { AVAILABLE_QTY = x.HOLD_QTY ,
                LPN_UDF1=x.HOLD_ID
                };
                // Extend runs after the initializer, and HOLD_QTY is reset afterwards so the 0
                // wins over any value copied from the hold.
                holdInv.Extend(x);
                holdInv.HOLD_QTY = 0; //标记为不可冻结
                return holdInv;
            }).ToList();
            
        }

        #endregion

        public void Exceute()
        {
            var syncResult = _invHoldservice.BatchExecuteInvUnHold();

            // Example: results OK, N ("a"), N ("b") throw with message "a"; the later failures are
            // not reported.
            if (syncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                throw new BusinessException(syncResult.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
            }

        }
    }
}
