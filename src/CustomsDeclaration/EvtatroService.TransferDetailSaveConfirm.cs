/*
 * Confirms the picked lines of an inventory transfer one row at a time, under a lock keyed by the
 * transfer id, and returns one result per row that reaches its transaction. Unless the caller asks
 * for line-level confirmation, each input detail is first matched to a stored New pick line by
 * transfer, SKU and location. In return mode its target location is converted first. Each row then
 * runs in its own child container, unit of work and database transaction, so a failure rolls back
 * only that row, which is reported as N while the loop goes on. Lookup and location-conversion
 * errors are thrown outside that per-row handling and end the whole call, leaving rows already
 * committed in place.
 */
using Autofac;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Form;
using SCM.WMS7.DTO.Message.ApiRequest;
using SCM.WMS7.DTO.Message.ApiResponse;
using SCM.WMS7.DTO.Message.Vms;
using SCM.WMS7.DTO.NcRule;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.Model.Migrations;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Hubs;
using SCM.WMS7.Service.Inv;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Encrypting;
using Quantum.FrameWorkCore.Http;
using SCM.Contract.Log;
using SCM.WMS7.Service.WebApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Expired;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using SCM.WMS7.Service.WebApi.Dto;
using Quantum.FrameWorkCore.Helper;
using SCM.Contract.Common.Exceptions;
using System.Threading;
using System.ServiceModel.Channels;
using Microsoft.AspNetCore.Http;
using GARROVEL.WmsWebApi.production.Params;
using Quantum.FrameWorkCore.CommonModels;
using NPOI.SS.Formula.Functions;
using RestSharp;
using System.Security.Policy;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DTO.Other;
using Panda.DynamicWebApi.Attributes;
using System.Net.Http;
using System.Xml.Serialization;
using SCM.WMS7.DTO.Expired;
using SCM.WMS7.DTO;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using Panda.DynamicWebApi.Attributes;
using System.Net.Http;
using System.Xml.Serialization;
using SCM.WMS7.DTO.DTO.Log;
using SCM.WMS7.DTO.CmsWave;
using SCM.WMS7.Service.Workflow;
using SCM.WMS7.DTO.DTO.InvModifyLog;
using SCM.WMS7.Model.Migrations; 
using SCM.WMS7.Service.WebApi;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using System.Net.Sockets;
using System.Threading;
using System.Net.Http;
using Dapper; 
using MySqlConnector;
using SCM.WMS7.Login;
using SCM.WMS7.DTO.MessageDraws;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.FormTransport;
using NPOI.SS.Formula;
using static NPOI.SS.Formula.Functions.FreeRefFunction;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.Streaming;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService: BaseService,IEvtatroService
    {
        /// <summary>
        /// Rows are handled in list order, and each result's DATA_LINE_ID comes from the input
        /// item's LINE_ID. An empty list returns an empty result after the lock is taken.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> TransferDetailSaveConfirm(string transferId, List<SCM.WMS7.Model.Models.inv_transfer_pick_detail> invTransferDetails, bool IS_LINEID_CONFIRM = false, bool IS_RETURN_CONFIRM = false)
        {
            // The lock is keyed by the name plus transferId, so confirmations of the same transfer
            // cannot overlap. The proxy is disposed when the block exits, including on an
            // exception.
            using (QuantumLockManagerProxy lockopt = QuantumLockManagerProxy.GetQuantumLockManager("InvTransferConfirm", transferId))
            {
                // The warehouse id is set on the lock before Lock() is called.
                lockopt.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity));
                lockopt.Lock();
                WHConfigQueryDTO wMSConfigQuery = unity.Resolve<WHConfigQueryDTO>();
                DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                List<SCM.WMS7.DTO.Other.SyncResult> res = new List<SCM.WMS7.DTO.Other.SyncResult>();




                foreach (var item in invTransferDetails)
                {
                    // When IS_LINEID_CONFIRM is true there is no lookup, and the caller's own item
                    // object is confirmed directly.
                    var itemDb = item;
                    // Fills a missing TRANSFER_ID from the argument, so the lookup and the result
                    // rows both carry it.
                    if (item.TRANSFER_ID.IsNullOrEmpty())
                    {
                        item.TRANSFER_ID = transferId;
                    }
                    if (IS_LINEID_CONFIRM == false)
                    {
                        // Only lines still in New status match, so a line already confirmed is not
                        // picked again. The first match returned is used.
                        itemDb = repo.GetByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == item.TRANSFER_ID
                                 && x.SKU_ID == item.SKU_ID && x.LOC == item.LOC && x.TRANSFER_STATUS_SC == InvTransferStatus.New).OrderBy(x => x.LOC).FirstOrDefault();

                        if (itemDb == null)
                        {
                            // Thrown outside the per-row try, so it aborts the remaining rows
                            // instead of adding an N result.
                            throw new BusinessException(("单号:" + item.TRANSFER_ID + ",货位:" + item.LOC + ",货品:" + item.SKU_ID + ",未查到分配明细").R());
                        }
                    }

                    if (IS_RETURN_CONFIRM)
                    {
                        try
                        {
                            // The input TO_LOC is replaced in place. Any failure is rethrown as a
                            // BusinessException with the same message and also ends the call.
                            item.TO_LOC = item.TO_LOC.CoventLoc2DbValue(unity);
                        }
                        catch (Exception ex)
                        {
                            throw new BusinessException(ex.Message);
                        }
                        // Without this, a looked-up line would keep its stored TO_LOC rather than
                        // the converted one.
                        itemDb.TO_LOC = item.TO_LOC;
                    }

                    // A fresh child container per row gives each row its own InvFunction and unit
                    // of work. wMSConfigQuery is passed by ref.
                    using (var child = UnityTool.GetCreateChildContainer(ref wMSConfigQuery))
                    {                
                        var childCon = child.WorkContext as IWmsWorkContext;
                        InvFunction invFunction = childCon.Resolve<InvFunction>();
                        var uow = childCon.Resolve<UnitOfWork<scmwmsContext>>();
                        var tran = uow.DataContext.Database.BeginTransaction();
                        try
                        {
                            // The confirmed quantity is the input item's TRANSFER_QTY, not a value
                            // read from the stored line.
                            invFunction.ExecuteTransferConfirm(childCon, uow, itemDb, loginUser.UserID, item.TRANSFER_QTY, IS_RETURN_CONFIRM);
                            uow.Commit(true);

                            // Uses the transferId argument and runs for every successful row. Both
                            // unit-of-work commits sit inside tran and become durable only at
                            // tran.Commit.
                            invFunction.UpdateInvTransferStatus(transferId, InvTransferStatus.Confirmed, false, childCon);
                            uow.Commit(true); 
                            tran.Commit();

                            res.Add(new DTO.Other.SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                        }
                        catch (Exception ex)
                        {

                            // Undoes both the confirmation and the status update for this row. The
                            // exception text becomes ERROR_MSG and the loop continues.
                            tran.Rollback();
                            res.Add(new DTO.Other.SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.TRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                        finally
                        {
                            // Runs whether the row committed or rolled back.
                            tran.Dispose();
                        }

                    }
                }
                // Returned while the lock is still held, before the using block disposes it.
                return res;
   
            }
        }


    
    }
}
