using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction
    {
        /// <summary>
        /// The stock records that the whole-order allocation of a move (InvInfoService.94's Allocate) books onto its
        /// lines: per query (one SKU of a move), one record of the quantity the warehouse can give, the SKU's
        /// available stock (vinventory) of its owner (the query's, else the move lines') up to the quantity asked
        /// (allocate_result); none when nothing is available. TRANS_NO is the move, OPERATION "MOVE", and the
        /// package, lot, equipment and location are "*": which stock rows a line takes is the move allocation's own
        /// choice (UpdateInvMove).
        /// </summary>
        public List<dynamic> GetInvDataPicKType(List<SCM.WMS7.DTO.CustomClass.CoreModal.InvMoveAllocateQuery> allocateQuery)
        {
            var records = new List<dynamic>();
            // The whole-order allocation asks from its worker threads: the stock is read in a child scope of its own,
            // as each line is booked (UpdateInvMove), not on the request's context.
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null;
            using var scope = UnityTool.GetCreateChildContainer(ref wh);
            var workContext = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
            var invRepository = workContext.Resolve<CrudRepository<vinventory>>();
            var moveDetailRepository = workContext.Resolve<CrudRepository<inv_move_detail>>();
            foreach (var query in allocateQuery)
            {
                var owner = query.owner;
                if (string.IsNullOrEmpty(owner))
                {
                    owner = moveDetailRepository.GetByQuery(q => q.MOVE_ID == query.mo_move_id && q.SKU_ID == query.sku_id).Select(s => s.SKU_OWNER_ID).FirstOrDefault();
                }
                var available = invRepository.GetByQuery(q => q.SKU_OWNER_ID == owner && q.SKU_ID == query.sku_id && q.AVAILABLE_QTY > 0)
                    .Sum(s => s.AVAILABLE_QTY.GetValueOrDefault());
                var qty = Math.Min(available, query.allocate_result.GetValueOrDefault());
                if (qty <= decimal.Zero)
                {
                    continue;
                }
                dynamic record = new ExpandoObject();
                record.TRANS_NO = query.mo_move_id;
                record.OPERATION = "MOVE";
                record.PACKAGE_ID = query.package;
                record.LOT_NUM = "*";
                record.QTY = (decimal?)qty;
                record.EQP_ID = "*";
                record.LOC_ID = "*";
                records.Add(record);
            }
            return records;
        }

        /// <summary>
        /// Books a stock record onto one move line (MOVE_ID BussinessId, LINE_ID PassLineId): the line's
        /// outstanding quantity is allocated as a line allocation does (ExecuteMoveAllocate, in a child container
        /// and transaction of its own). isAllocate tells whether the line was allocated; a line with nothing
        /// outstanding counts as allocated, a failure is logged and rolled back.
        /// </summary>
        public void UpdateInvMove(SCM.WMS7.DTO.CustomClass.CoreModal.MoveBeAllocated beAllocated, out bool isAllocate)
        {
            if (beAllocated.AllocateQty.GetValueOrDefault() <= decimal.Zero)
            {
                isAllocate = true;
                return;
            }
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null;
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var workContext = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
                var line = workContext.Resolve<CrudRepository<inv_move_detail>>().GetByID(beAllocated.BussinessId, beAllocated.PassLineId);
                if (line == null)
                {
                    isAllocate = false;
                    return;
                }
                var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    // The stock each line takes is logged under its transaction, as a line allocation logs it.
                    var dicLogBusinessList = new Dictionary<string, List<string>>();
                    var transactionId = string.IsNullOrEmpty(line.TRANSACTION_ID) ? $"{LogEx.GetTransactionId()}-{line.LINE_ID}" : line.TRANSACTION_ID;
                    workContext.Resolve<InvFunction>().ExecuteMoveAllocate(workContext, unitOfWork, line, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID, wh, dicLogBusinessList, transactionId);
                    unitOfWork.Commit(true);
                    trans.Commit();
                    isAllocate = true;
                    var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                    var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                    SCM.WMS7.Service.Common.MultiTaskFactory.RunTask(() => SCM.WMS7.Service.Common.CommonMethod.LogBusiness(dicLogBusinessList, loginUser, sessionId));
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    LogEx.LogError(ex);
                    isAllocate = false;
                }
                finally
                {
                    trans.Dispose();
                }
            }
        }
    }
}
