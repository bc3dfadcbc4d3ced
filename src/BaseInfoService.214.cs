    /*
     * Moves a replenishment's goods into a transit location by adding a line to an inventory move
     * order, allocating that line, and returning the outcome as JSON. UnShelveReplenishment
     * resolves its repositories and unit of work from a container for the given warehouse and
     * checks its inputs. It then validates the replenishment's target location and reuses an open
     * move (New or InProgress) tagged with the trimmed transit location, or creates one through
     * _invInfoService. When a unit is passed it converts the quantity through the package, then
     * numbers the new detail lines after the move's highest line, saves them and allocates. If
     * every allocation result is OK, it records the transit location and move id on the
     * replenishment. Each outcome, exceptions included, is serialized as a WebApiResult with
     * EXEC_RESULT "Y" or "N".
     */
    using SCM.WMS7.DTO.Result;
namespace SCM.WMS7.Service
{
    #region - NAMESPACES -
    using Microsoft.EntityFrameworkCore;
    using AutoMapper;
    using FluentFTP;
    using MySqlConnector;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.EFEx.Models;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Logger;
    using Quantum.FrameWorkCore.UserSession;
    using SCM.Contract.WMS7.IService.IServices;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Excute;
    using SCM.WMS7.DTO.Params;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Enums;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Scheduler;
    using SCM.WMS7.Service.Tools;
    using SCM.WMS7.Service.Tools.DynamicSearch;
    using SCM.WMS7.Service.Tools.Validate;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using SCM.WMS7.DTO.Other;
    using Dapper;
    using SCM.Contract.WebWork;
    using SCM.Contract.WMS7.IService.IServices.ContainerManagement;
    using SCM.Contract.WMS7.IService.IServices.ExtensionDataService;
    using SCM.WMS7.Service.Tools.WMSHttpRequest;
    using SCM.Contract.Configration;
    using SCM.Contract.Cloud;
    using SCM.Contract.RoleManage;
    using SCM.Contract.Log;
    using SCM.Contract.Mobile;
    using api_request.sma_wo;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.IdgEx;
    using Quantum.FrameWorkCore.EFEx.DatabaseHelper.Model;
    using Quantum.Framework.Infrastructure.Enum;
    #endregion
    /// <summary>
    /// 系统基础信息相关操作
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region - 自动补货数据处理 -
        #region - 收货 -

        /// <summary>
        /// Returns a serialized WebApiResult rather than throwing; repqty and uomid only change the
        /// replenished quantity when uomid is non-blank and repqty is above zero.
        /// </summary>
        public string UnShelveReplenishment(string replenishmentid, string TransitLoc, decimal repqty,string uomid,WHConfigQueryDTO wh)
        {
            string json = string.Empty;
            string loginuser = UserContext.GetLoginUser().UserID;

            // All repositories and the unit of work below are resolved from this
            // warehouse-specific container.
            var wctx = UnityTool.GetUnityContainer(ref wh);

            List<ReplenishmentQueryDTO> repQueryDTOList = new List<ReplenishmentQueryDTO>();

            var _repRepository = wctx.Resolve<CrudRepository<replenishment>>();

            var _invMoveRepository = wctx.Resolve<CrudRepository<inv_move>>();

            var _invMoveDetailRepository = wctx.Resolve<CrudRepository<inv_move_detail>>();

            var _uow = wctx.Resolve<UnitOfWork<scmwmsContext>>();

            var _lRespository = wctx.Resolve<CrudRepository<location>>();

            // With automatic change detection off, EF Core does not scan tracked entities on its
            // own; this method registers its changes through repository Insert and Update calls.
            _uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            try
            {

                string error = string.Empty;

                // Both checks append to the same message, so a call missing both values reports
                // both.
                if (replenishmentid == null || string.IsNullOrWhiteSpace(replenishmentid))
                {
                    error += WebUI.C.R("WebApiService_000313 ");
                }
                if (TransitLoc == null || string.IsNullOrWhiteSpace(TransitLoc))
                {
                    error += WebUI.C.R("WebApiService_000314 ");
                }
                // Stays true when a new move order has to be created; set false when an open one
                // is reused, which chooses how the detail line is saved below.
                bool isAdd = true;
                if (string.IsNullOrWhiteSpace(error))
                {
                    var replenishment = _repRepository.GetByID(replenishmentid);
                    if (replenishment != null)
                    {
                       
                        try
                        {
                            // Any failure in the location check propagates to the outer catch and
                            // becomes an "N" result.
                            var loc = _lRespository.GetByID(replenishment.TO_LOC);
                            //1-预留库存量           
                            CommonMethod.LocValidate(replenishment, "TO_LOC", _uow, loc, true, baseQty: replenishment.REP_QTY);
                        }
                        catch(Exception ex)
                        {
                            throw ex;
                        }

                        InvMoveEditDTO invMoveDTO = null;
                     
                        //在途库存修改为SKU及批次的在途库存 特殊情况：10-新建，20-执行中--并且UDF1为转运区，则直接修改转运库存，否则不添加
                        List<inv_move> transitin = wctx.CR(_invMoveRepository).GetByQuery(m => m.MOVE_UDF1 == TransitLoc.Trim()
                                            && (m.MOVE_STATUS_SC == (int)MoveStatus.New
                                            || m.MOVE_STATUS_SC == (int)MoveStatus.InProgress));
                        // If several open moves carry this transit location, only the first
                        // returned is used.
                        if (transitin != null && transitin.Count > 0)
                        {
                            var hand = transitin[0];

                            invMoveDTO = WmsAutoMapper.Mapper.Map<inv_move, InvMoveEditDTO>(hand);

                            isAdd = false;
                        }

                        //判断是否需要调整库存
                        if (invMoveDTO == null)
                        {
                            //生成库存移动单                           
                            invMoveDTO = _invInfoService.SetInvMoveInfo(replenishment, wh);
                            // Tags the new move with the transit location so later calls for the
                            // same location find it through the query above.
                            invMoveDTO.MOVE_UDF1 = TransitLoc;
                            _invInfoService.SaveInvMove(invMoveDTO, wh);
                        }

                        //生成库存移动明细
                        if (invMoveDTO != null)
                        {
                            //查询货主是否相同 不相同直接返回报错
                            if (!string.IsNullOrEmpty(replenishment.OWNER_ID) && !replenishment.OWNER_ID.Equals(invMoveDTO.OWNER_ID))
                            {
                                // A replenishment with an owner that differs from the move's owner
                                // aborts here; the outer catch returns the formatted message with
                                // EXEC_RESULT "N".
                                throw new Exception(string.Format(WebUI.C.R("WebApiService_000315!"), replenishment.REPLENISHMENT_ID, replenishment.OWNER_ID,
                                   invMoveDTO.OWNER_ID));
                            }

                            //当传入包装单位时 
                            if (uomid != null && !string.IsNullOrWhiteSpace(uomid) && repqty > 0)
                            {
                                // Converts the unit quantity into base quantity: repqty 2 with
                                // PACK_QTY 12 sets REP_QTY to 24. The change is made on the entity
                                // before the detail lines are built from it, so those lines carry
                                // the converted quantity.
                                var package = CacheMethod.GetPackDetailList(replenishment.PACK_ID, wctx).FirstOrDefault(s => s.UOM_ID == uomid);
                                if (package != null)
                                {
                                    replenishment.REP_QTY = repqty * (package.PACK_QTY);
                                }
                                else
                                {
                                    throw new Exception("包装：" + replenishment.PACK_ID + ",没有单位是：" + uomid + "的包装明细");
                                }
                            }

                            // Builds detail DTOs for this single replenishment under the chosen
                            // move id.
                            var invdetail = _invInfoService.SetInvMoveDetailInfo(new List<replenishment>() { replenishment }, invMoveDTO.MOVE_ID,wctx);

                            var moveDetailList = wctx.CR(_invMoveDetailRepository).GetByQuery(s => s.MOVE_ID == invMoveDTO.MOVE_ID);

                            decimal lId = 1;
                            if (moveDetailList != null && moveDetailList.Count > 0)
                            {
                                //取移动单详情的行号 在这基础上面加1
                                lId = moveDetailList.Max(m => m.LINE_ID) + 1;
                            }

                            List<SyncResult> lstCheckResult = new List<SyncResult>();

                            if (!isAdd)
                            {
                                //库存移动单详情
                                inv_move_detail detail = new inv_move_detail();
                                // Only the first built detail is inserted into an existing move,
                                // and it is committed before DetailAllocate is called with just
                                // the move id and line id.
                                detail = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(invdetail[0]);
                                detail.LINE_ID = lId;
                                wctx.CR(_invMoveDetailRepository).Insert(detail);
                                _uow.Commit(true);

                                lstCheckResult = _invInfoService.DetailAllocate(detail.MOVE_ID, detail.LINE_ID.ToString(), wh);
                            }
                            else
                            {
                                // Post-increment numbers the lines consecutively from lId, for
                                // example 1, 2, 3 for a new move.
                                invdetail.ForEach(s => s.LINE_ID = lId++);
                                _invInfoService.SaveInvMoveInfo("", invdetail, null, "N", wh);


                                // Allocation is requested only for the first new line.
                                lstCheckResult = _invInfoService.DetailAllocate(invMoveDTO.MOVE_ID, invdetail[0].LINE_ID.ToString(), wh);
                            }
                            if (lstCheckResult.Count > 0)
                            {
                                // Success requires that no result has IS_OK "N"; a single failed
                                // line turns the whole call into an "N" result carrying the first
                                // result's message.
                                if (lstCheckResult.FirstOrDefault(s => s.IS_OK == "N") == null)
                                {

                                    // Links the replenishment to the transit location and move so
                                    // the move can be traced from it; this update is saved by the
                                    // final commit.
                                    replenishment.TRANSIT_LOC = TransitLoc;
                                    replenishment.MOVE_ID = invMoveDTO.MOVE_ID;
                                    _repRepository.Update(replenishment);
                                    // QTY echoes repqty as passed in, not the converted REP_QTY.
                                    json = JsonConvert.JsonSerializer(new WebApiResult()
                                    {
                                        
                                        EXEC_RESULT = "Y",
                                        ID = replenishmentid,
                                        STATUS = ReplenishmentStatus.Conmplete.ToString(),
                                        CHN_STATUS = WebUI.C.R("WebApiService_000183"),
                                        QTY = repqty.ToString(),
                                    }, false);
                                }
                                else
                                {
                                    json = JsonConvert.JsonSerializer(new WebApiResult()
                                    {
                                        EXEC_RESULT = "N",
                                        ERROR_MSG = lstCheckResult[0].ERROR_MSG
                                    }, false);
                                }
                            }
                            else
                            {
                                json = JsonConvert.JsonSerializer(new WebApiResult()
                                {
                                    EXEC_RESULT = "N",
                                    ERROR_MSG = lstCheckResult[0].ERROR_MSG
                                }, false);
                            }
                        }
                    }
                }
                else
                {
                    json = JsonConvert.JsonSerializer(new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = error,
                    }, false);
                }


                // Persists the replenishment update. This commit also runs on the input-error
                // path, where nothing was changed.
                _uow.Commit(true);


            }
            catch (Exception e)
            {
                // Every exception, including the owner and package errors thrown above, is
                // reported with a localized prefix before its message.
                json = JsonConvert.JsonSerializer(new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = WebUI.C.R("WebApiService_000316") + e.Message
                }, false);
            }
            return json;
        }
        
        #endregion
        #endregion
    }
}
