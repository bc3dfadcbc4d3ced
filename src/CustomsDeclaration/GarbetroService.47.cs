/*
 * Records warehouse-automation results and runs cross-docking and consolidation steps for a
 * customs/bonded-warehouse flow. Each of the four methods opens a database transaction, makes its
 * changes through the repository, saves the unit of work and only then commits the transaction. On
 * failure each method rolls back. WholePalletOutBoundFinish reports the failure in its SyncResult,
 * while the other three throw. InvMoveCancelAllocateAndReAllocate and CollectionAndReview run
 * their lookups and checks before the transaction is opened. CrossDockingCreateOrder saves one
 * receipt and then one or more shipping orders, and all of them are committed or rolled back
 * together.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebMvc.AuthorizeEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.MVCHtmlHelper.Models;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.Implement;
using SCM.RoleManage.Service.Security;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Basic.Client;
using SCM.WMS7.DTO.Cross;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Metadata.Outbound;
using SCM.WMS7.DTO.Modal;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintForm;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Report;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.FileParseHandler;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Kit;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.MobileRequest;
using SCM.WMS7.DTO.ReplenishmentApi;
using SCM.WMS7.DTO.HandheldTerminal.Alsavio;
using SCM.WMS7.DTO.Metadata.Receipt;
using SCM.WMS7.DTO.HandheldTerminal.Requests;
using AutoMapper;
using Quantum.WMSAppLib.QuateRa.Requests;
using SCM.WMS7.DTO.Basic.Common;
using SCM.WMS7.DTO.QuateRa;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Crafter.CraftStatus;
using SCM.WMS7.DTO.HandheldTerminal.Morder;
using SCM.WMS7.DTO.Handheldterminal;
using SCM.WMS7.DTO.HandheldTerminal.Manufacture;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// GARBETRO接口的服务
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 整托出库结果回传接口
        /// </summary>
        public SyncResult WholePalletOutBoundFinish(WcsReplenishmentConfirmDTO param)
        {
            // The transaction is opened before validation, so even a null or rejected param goes
            // through the catch block and comes back as an IS_OK "N" result instead of an
            // exception.
            var tran = _unitofWork.DataContext.Database.BeginTransaction(); //开启事务
            try
            {
                if (param == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000034"));
                }

                // Only the combination Wavedtlid "PK" with Optype "OA" is accepted. For example,
                // Optype "OB" produces an error result whose message is prefixed with the task ID.
                if (param.Wavedtlid != "PK" || param.Optype != "OA")
                {
                    throw new BusinessException(param.ID + C.R("CustomsDeclaration_000053"));
                }

                wave_pick_task task = _repo.GetByID<wave_pick_task>(param.ID);
                if (task == null)
                {
                    throw new BusinessException(param.ID + C.R("CustomsDeclaration_000054"));
                }

                // The incoming error code is written to UDF10 of the task whatever its value. Only
                // code "02" also writes an event log containing the serialized task.
                task.WAVE_PICK_TASK_UDF10 = param.Errorcode;
                _repo.Update(task);
                if (param.Errorcode == "02")
                {
                    var dto = AutoMapperTool.Map<wave_pick_task, WavePickTaskEditDTO>(task);
                    MessageTool.SaveEventLog("WMS",C.R("AS/RS整托出库异常"), JsonConvert.JsonSerializer(dto, false), LoginUser,UserSSID);
                }
                // The repository changes are saved through the unit of work before the database
                // transaction commits, and both must succeed for the "Y" result.
                _unitofWork.Commit(true);
                tran.Commit();
                
                return new SyncResult() { IS_OK = "Y", DATA_ID = param.ID };
            }
            catch (Exception ex)
            {
                tran.Rollback();
                LogEx.LogError(ex);
                
                // The null-conditional access is needed because param is null when the first check
                // fails.
                return new SyncResult() { IS_OK = "N", DATA_ID = param?.ID,ERROR_MSG = ex.Message};
            }
            finally
            {
                tran.Dispose();
            }
        }

        /// <summary>
        /// 盘点一次或两次都为非准确直接作废，先取消分配，重新进行调整移动分配
        /// </summary>
        /// <param name="moveId">移动单号</param>
        /// <param name="lpnId">托号</param>
        /// <param name="skuId">物料ID</param>
        /// <param name="loc">原目标库位赋值使用,赋完值会更新为盘点结果中指定的库位状态</param>
        /// <param name="locStatus">作废拣货明细行时更新时使用</param>
        public List<InvMovePickDetailQueryDTO> InvMoveCancelAllocateAndReAllocate(string moveId, string lpnId, string skuId, string loc, string locStatus)
        {
            InvMoveService invMoveService = this._unity.Resolve<InvMoveService>();
            // Only pick details still in New status for this move, pallet and SKU are used. If
            // none match, the method throws before any transaction exists, so nothing needs
            // rolling back.
            var invMovePickDetailList = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveId && p.TO_LPN_ID == lpnId && p.SKU_ID == skuId && p.MOVE_STATUS_SC == InvMoveStatus.New);
            if (invMovePickDetailList == null || invMovePickDetailList.Any() == false)
            {
                throw new BusinessException(C.R($"移动单[{moveId}]托盘[{lpnId}]货品[{skuId}]未查询到符合条件的数据"));
            }

            ILocationService locationService = _unity.Resolve<ILocationService>();
            // The single location returned for loc becomes the TO_LOC of every affected move line
            // and is the location marked InUse inside the loop.
            string assignLoc = GetAssignLoc(loc);
            List<InvMovePickDetailQueryDTO> invMovePickDetailQuerieDTOList = new List<InvMovePickDetailQueryDTO>();
            List<decimal> lineIds = invMovePickDetailList.Select(p => p.LINE_ID).Distinct().ToList();
            // The parent move lines are loaded for the distinct LINE_IDs so that each group below
            // can find its own line.
            var invMoveDetailList = _repo.GetByQuery<inv_move_detail>(p => p.MOVE_ID == moveId && lineIds.Contains(p.LINE_ID));
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                InvMoveProcessor invMoveProcessor = this._unity.Resolve<InvMoveProcessor>();
                // The processor is loaded with the move once, before the loop. Every
                // CancelAllocate call relies on this.
                invMoveProcessor.SetProcessData(moveId);
                //分组去重取消分配，并且调整上架库位,并根据状态赋值目标库位
                Dictionary<decimal, List<inv_move_pick_detail>> groupInvMovePickDetailDictionary = invMovePickDetailList.GroupBy(p => p.LINE_ID).ToDictionary(k => k.Key, v => v.ToList());
                var newInvMoveDetailList = new List<inv_move_pick_detail>();
                foreach (var invMovePickDetailItem in groupInvMovePickDetailDictionary)
                {
                    // 取消库存分配
                    invMoveProcessor.CancelAllocate(invMovePickDetailItem.Value);
                    // First throws if the parent line is missing. The catch turns that into a
                    // BusinessException and rolls back every group processed so far.
                    var invMoveDetail = invMoveDetailList.First(p => p.MOVE_ID == moveId && p.LINE_ID == invMovePickDetailItem.Key);
                    invMoveDetail.TO_LOC = assignLoc;
                    _repo.Update(invMoveDetail);
                    
                    // The location service takes its location and then its options before
                    // UpdateLocationStatus runs. IsLocStatusExceipion is set to false for this
                    // call.
                    locationService.SetParam(assignLoc);
                    locationService.SetParam(new LocationOptions() { IsLocStatusExceipion = false });
                    locationService.UpdateLocationStatus(LocationStatus.InUse.ToString());
                    // Changes are saved before DetailAllocate runs on the updated line and saved
                    // again afterwards. The new pick details it returns are collected for the
                    // result.
                    _unitofWork.Commit(true);
                    invMoveService.SetData(moveId);
                    newInvMoveDetailList.AddRange(invMoveService.DetailAllocate(new List<inv_move_detail> { invMoveDetail }));
                    _unitofWork.Commit(true);
                }
                //盘点不准确的原库位状态
                locationService.SetParam(loc);
                locationService.SetParam(new LocationOptions() { IsLocStatusExceipion = false });
                locationService.UpdateLocationStatus(locStatus);
                _unitofWork.Commit(true);
                tran.Commit();
                // Mapping runs only after a successful commit, so the returned DTOs describe the
                // newly allocated pick details, not the cancelled ones.
                invMovePickDetailQuerieDTOList.AddRange(WmsAutoMapper.Mapper.Map<List<inv_move_pick_detail>, List<InvMovePickDetailQueryDTO>>(newInvMoveDetailList));
            }
            catch (Exception e)
            {
                tran.Rollback();
                // Only the original message is kept in the rethrown BusinessException.
                throw new BusinessException(e.Message);
            }
            finally
            {
                tran.Dispose();
            }

            return invMovePickDetailQuerieDTOList;
        }

        /// <summary>
        /// TD-03165保税仓直接下单接口
        /// </summary>
        /// <param name="receiptEditDTO">入库单</param>
        /// <param name="shippingOrderDetailList">出库单明细</param>
        public void CrossDockingCreateOrder(ReceiptEditDTO receiptEditDTO, List<PriraTixShippingDetail> shippingOrderDetailList)
        {
            InboundInfoService inboundService = _unity.Resolve<InboundInfoService>();
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The transaction is opened on a separately resolved unit of work, and the validation
            // runs inside the try, so any failure rolls back and is rethrown.
            var tran = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                if (receiptEditDTO == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000057"));
                }

                if (receiptEditDTO.ReceiptDetailList == null || !receiptEditDTO.ReceiptDetailList.Any())
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000058"));
                }

                if (shippingOrderDetailList == null || !shippingOrderDetailList.Any())
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000059"));
                }

                List<SyncResult> syncResults = new List<SyncResult>();
                List<object> receiptObjs = new List<object>();
                // The receipt is forced to status "10" and source "YK" before saving. The shipping
                // orders below get the same status and source.
                receiptEditDTO.RECEIPT_STATUS_SC = "10";
                receiptEditDTO.RECEIPT_ORDER_SOURCE_SC = "YK";
                receiptObjs.Add(receiptEditDTO.ToConvertValue());
                // SaveReceipt returns a list of error entries. Each entry is read as a list whose
                // second element holds the message.
                List<object> receiptErrList = inboundService.SaveReceipt("", receiptObjs, _unity, null, false, syncResults);
                string errmsg = string.Empty;
                // All messages are joined with no separator. Any non-empty result aborts the call
                // before any shipping order is created.
                if (receiptErrList != null && receiptErrList.Count > 0)
                {
                    foreach (List<object> receiptErr in receiptErrList)
                    {
                        errmsg += receiptErr[1]?.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(errmsg))
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000060"),errmsg));
                }
                
                BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();
                // Lines are grouped by EXTERNAL_ORDER_ID, and each group becomes one shipping
                // order. The cast requires every PriraTixShippingDetail to be a
                // ShippingOrderDetailEditDTO at runtime.
                foreach (var shippingOrderDetailItemGroup in shippingOrderDetailList.GroupBy(p=>((ShippingOrderDetailEditDTO)p).EXTERNAL_ORDER_ID))
                {
                    List<object> orderObjs = new List<object>();
                    ShippingOrderEditDTO orderDto = new ShippingOrderEditDTO(); 
                    orderDto.OWNER_ID = receiptEditDTO.OWNER_ID;
                    orderDto.ORDER_STATUS_SC = "10";
                    // STOP of every shipping order is taken from the receipt's WAREHOUSE_REF, and
                    // OWNER_ID from the receipt's owner.
                    orderDto.STOP = receiptEditDTO.WAREHOUSE_REF;
                    orderDto.SHIPPING_ORDER_SOURCE_SC = "YK";
                    orderDto.ShippingOrderDetailList = shippingOrderDetailItemGroup.ToList<ShippingOrderDetailEditDTO>();
                    // A null or negative ORDER_QTY on any line aborts the whole call and rolls
                    // back the receipt as well. Zero is allowed, so a line with ORDER_QTY 0 passes
                    // and -1 throws.
                    if (orderDto.ShippingOrderDetailList.Any(s => s.ORDER_QTY == null || s.ORDER_QTY < 0))
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000061"));
                    }
                    
                    // ORDER_TYPE_SC and CUSTOMER_ID come from the first line of the group.
                    // Differing values on the other lines of the same EXTERNAL_ORDER_ID are
                    // ignored.
                    var header = shippingOrderDetailItemGroup.FirstOrDefault();
                    orderDto.ORDER_TYPE_SC = header.ORDER_TYPE_SC;
                    orderDto.CUSTOMER_ID = header.CUSTOMER_ID;
                    orderDto.EXTERNAL_ORDER_ID = ((ShippingOrderDetailEditDTO)header).EXTERNAL_ORDER_ID;
                    
                    orderObjs.Add(orderDto.ToConvertValue());
                    string orderJson = orderObjs.JsonSerializer();
                    // Each order is serialized as a one-element JSON array and saved under
                    // "SHIPPING_ORDER". A non-empty returned string is treated as failure.
                    string err = baseInfoService.SaveJson("SHIPPING_ORDER", orderJson);
                    if (!string.IsNullOrEmpty(err))
                    {
                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000062"), err));
                    }
                }
                
                // The receipt and every shipping order are committed together in this one
                // transaction.
                unitOfWork.Commit(true);
                tran.Commit();
            }
            catch(Exception e)
            {
                tran.Rollback();
                // The same exception object is rethrown after rollback, without wrapping.
                throw e;
            }
            finally
            {
                tran.Dispose();
            }
        }
        /// <summary>
        /// 集货验货复核操作（verifierbin）【接口可复用这个服务方法】TD-03165
        /// </summary>
        /// <param name="LOC_CONVERGE">集货位</param>
        /// <param name="LPN_NO">托盘号</param>
        /// <param name="CONTAINERIDS">箱号ID集合</param>
        /// <exception cref="BusinessException"></exception>
        public void CollectionAndReview(string LOC_CONVERGE, string LPN_NO, List<string> CONTAINERIDS)
        {
            // All parameter checks run before any query or transaction.
            if (CONTAINERIDS == null || !CONTAINERIDS.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000063"));
            }

            if (string.IsNullOrEmpty(LOC_CONVERGE))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000064"));
            }

            if (string.IsNullOrEmpty(LPN_NO))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000065"));
            }

            // The consolidation location must exist in location_converge, otherwise nothing is
            // changed.
            if (!_repo.GetByQuery<location_converge>(s => LOC_CONVERGE == s.LOC_CONVERGE).Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000066"));
            }

            var containers = _repo.GetByQuery<shipping_container>(s => CONTAINERIDS.Contains(s.SHIPPING_CONTAINER_ID));
            // Containers for more than one customer are rejected. For example, IDs belonging to
            // customers A and B throw, and a null CUSTOMER_ID counts as a separate value.
            if (containers.Select(l => l.CUSTOMER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000067"));
            }

            var loginUser = UserContext.GetLoginUser();

            // Status log rows are matched to containers by ORDER_ID, which holds the container ID.
            var StatusList = _repo.GetByQuery<shipping_container_status>(s => CONTAINERIDS.Contains(s.ORDER_ID));

            UnitOfWork<scmwmsContext> unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var tran = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // 更新集货验货区的箱号信息
                foreach (var item in CONTAINERIDS)
                {
                    // IDs that were not found in the query above are reported one by one, with the
                    // ID in the message.
                    var Outbin = containers.FirstOrDefault(l => l.SHIPPING_CONTAINER_ID == item);
                    if (Outbin == null)
                    {
                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000068"), item));
                    }
                    //检查调用该接口的检查状态为可操作状态
                    if (Outbin.STATUS != ShippingContainerStatus.Pick)
                    {
                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000069"), item));
                    }
                    //箱的状态改为复核
                    Outbin.STATUS = ShippingContainerStatus.Review;
                    // Besides moving the container to Review, the method records its
                    // inspection-complete converge status, pallet and consolidation location.
                    Outbin.LOC_CONVERGE_STATUS = ShippngContainerLocConvergeStatus.InsprctionComplete.Ordinal();
                    Outbin.LPN_NO = LPN_NO;
                    Outbin.LOC_CONVERGE = LOC_CONVERGE;
                    _repo.Update(Outbin);

                    //箱的状态日志
                    var status = StatusList.FirstOrDefault(l => l.ORDER_ID == item && l.STATUS == ShippingContainerStatus.Review);
                    status.UPDATED_BY = loginUser.UserID;
                    status.UPDATED_DATE = DateTime.Now;
                    // 出库箱状态
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    _repo.Update(status);

                    // 调用 提交集货区释放格口
                    _containerService.SetData(item);
                    _containerService.CustomerReleaseGridPort();
                }

                // All containers are committed together. One failing container rolls back the
                // whole batch, and its message is wrapped in the CustomsDeclaration_000070 text.
                unitOfWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();

                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000070"), ex.Message));
            }
            finally
            {
                tran.Dispose();
            }
        }
    }
}
