/*
 * Reverses billing for inventory moves and serves paged queries over move detail views. The
 * reversal loads the moves by id and handles each one separately. For each move it checks that the
 * move is billed, deletes its billing invoice through BillingService, clears IS_BILLING, logs the
 * cancellation, commits and then sends a notification. The two query methods read a page of a view
 * and map its rows to DTOs with WmsAutoMapper.
 */
using Dapper;
using MySqlConnector;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.EF;
using Quantum.Framework.Exceptions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WMS_Granite;
using Quantum.Framework.Web;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.MovementLite;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.QueryFilter;
using SCM.WMS7.Service.FormNumber;
using SCM.WMS7.Service.Impl;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Movement;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Quantum.Framework.Cross.C2WMS.Service;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.DTO.WCall;
using SCM.WMS7.DTO.WCom;
using SCM.WMS7.Model.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework.Client;
using Quantum.Framework.WebApp;
using SCM.Contract.WebWork.Model;
using SCM.Contract.WebWork.Service;
using SCM.WMS7.DTO.Client;
using SCM.WMS7.DTO.File;
using SCM.WMS7.Service.Client;
using Quantum.Framework.WebService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Organization;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    { 
        #region 以指定参数红冲参数

        /// <summary>
        /// Each loaded move runs in its own transaction, so a failed move does not undo moves
        /// already reversed. Ids that match no row get no result entry. Results follow the order
        /// the query returns, not the order of moveIds.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> moveIds)
        {
            List<SyncResult> result = new List<SyncResult>();

            List<inv_move> list = _repo.GetByQuery<inv_move>(x => moveIds.Contains(x.MOVE_ID));
            BillingService billingService = _unity.Resolve<BillingService>();

            foreach (var inv_Move in list)
            {
                using IDbContextTransaction? tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // A move whose IS_BILLING is not "Y" throws here, so it skips deletion and
                    // ends up in the catch as an "N" result.
                    CheckSyncBillingMove(inv_Move);
                    billingService.DeleteBillingInvoice(inv_Move.MOVE_ID, DTO.Enum.BillBusinessType.Movement);
                    // This changes the tracked entity only, and the next commit saves it together
                    // with the invoice deletion.
                    inv_Move.IS_BILLING = "N";

                    operationLog.Log(new OperationInfo()
                    {
                        BussnessId = inv_Move.MOVE_ID,
                        Operation = Operation.CancelInvoice,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success,
                    });

                    // The unit of work saves the flag change and the log first, and only then does
                    // the database transaction commit them.
                    _unitofWork.Commit();
                    tran.Commit();

                    result.Add(new SyncResult() { IS_OK = "Y" });
                    
                    // This runs only after both commits, so the message goes out after the
                    // deletion is stored.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception oException)
                {
                    tran.Rollback();
                    // The failure result carries the move entity so the caller can see which move
                    // failed. Success results carry only IS_OK.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = oException.Message, DATA = inv_Move });
                }
                finally
                {
                    tran.Dispose();
                }
              
            }

            return result;
        }

        /// <summary>
        /// Sets the precondition for reversal: only moves currently marked as billed ("Y") may be
        /// reversed, and the message includes the move id.
        /// </summary>
        private void CheckSyncBillingMove(inv_move move)
        {
            if ("Y" != move.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000176"), move.MOVE_ID));
            }
        }

        #endregion
        #region 库存移动明细
        /// <summary>
        /// 库存移动明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvMoveDetailQueryDTO> GetInvMoveDetailList(SearchParameters searchParameters)
        {
            // Page rows of the move detail view are loaded into memory, then each row is mapped to
            // one DTO.
            var result = _repo.GetByPage<v_inv_move_detail>(searchParameters,"", false).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_inv_move_detail>, List<InvMoveDetailQueryDTO>>(result);
        }
        #endregion
        #region 库存移动归集明细
        /// <summary>
        /// 库存移动归集明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvMovePickDetailQueryDTO> GetInvMovePickDetailList(SearchParameters searchParameters)
        {
            // This works like the detail query but reads the pick-detail view, mapping each row to
            // one DTO.
            var result = _repo.GetByPage<v_inv_move_pick_detail>(searchParameters, "", false).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_inv_move_pick_detail>, List<InvMovePickDetailQueryDTO>>(result);
        }
        #endregion

    }
}
