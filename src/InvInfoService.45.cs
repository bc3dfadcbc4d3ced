/*
 * Appends a batch of detail lines to an existing inventory move and returns one result per outcome
 * instead of throwing on bad lines. The header is found from the first line's MOVE_ID. The whole
 * batch is refused with a single result if the header is missing, closed or not in New status.
 * Each line is then checked for owner, SKU owner, quantity and target location; the location is
 * checked locally, or through a web API client for the destination warehouse when the header has
 * DEST_WH_GID. Passing lines are filled with SKU and pack data, numbered, mapped to
 * inv_move_detail and added to the header totals. They are then batch-inserted and committed in
 * one step, followed by optional hold-to-location and allocation.
 */
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Utils;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.SearchFields;
using SCM.WMS7.Service.DataImport.Core;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Service.Aduit;
using Quantum.FrameWorkCore.Utility.Excel;
using SCM.WMS7.DTO.Edit;
using Quantum.Applications.Generate.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.Aop;
using Panda.DynamicWebApi;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Print;
using Quantum.FrameWorkCore.CommonModels;
using AutoMapper;
using SCM.WMS7.DTO.Validates;
using SCM.WMS7.Service.Aduit.Aop;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.HttpClientEx;
using Microsoft.Extensions.Logging;
using Quantum.FrameWorkCore.Redis;
using System.Data;
using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.DTO.Other.QueryResult;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Rejected lines yield SyncResult entries with IS_OK "N". Saved lines yield IS_OK "Y"
        /// entries, or, when allocation is "Y", whatever DetailAllocate returns for them. A
        /// header-level failure returns exactly one result with an empty DATA_LINE_ID.
        /// </summary>
        public List<SyncResult> SaveInvMoveInfo(string operation, List<InvMoveDetailEditDTO> invMoveDetailList, import_setting importsetting = null, string allocation = "N", WHConfigQueryDTO wh = null)
        {
            var ResList = new List<SyncResult>();
            #region 实体处理
            // wh is passed by ref, so this call may replace it. The same wh is later forwarded to
            // DetailAllocate, and every repository and service below is resolved from this
            // container.
            IWmsWorkContext singleUnitOfWork = UnityTool.GetUnityContainer(ref wh);
            // Stays null unless the header has a DEST_WH_GID, and it is read only in the branch
            // taken when DEST_WH_GID is non-empty.
            WMSWebApiServiceClient webApiClient = null;
            ICache Cache = CacheManager.GetCache();

            // Supplies WH_ID for every result and every saved detail; when no warehouse is found,
            // an empty string is used instead.
            var TempwhModel = CommonHelper.GetWarehouseFromSession();
            #region 一般功能实体
            var invMoveRepository = singleUnitOfWork.Resolve<CrudRepository<inv_move>>();
            var invMoveDetailRepository = singleUnitOfWork.Resolve<CrudRepository<inv_move_detail>>();
            var invMovePickDetailRepository = singleUnitOfWork.Resolve<CrudRepository<inv_move_pick_detail>>();
            var invMoveStatusRepository = singleUnitOfWork.Resolve<CrudRepository<inv_move_status>>();
            var skuRepository = singleUnitOfWork.Resolve<CrudRepository<sku>>();
            var packRepository = singleUnitOfWork.Resolve<CrudRepository<pack>>();
            var locationRepository = singleUnitOfWork.Resolve<CrudRepository<location>>();
            var packDetailList = new List<pack_detail>();
            #endregion
            // Its single Commit after the batch insert is what persists both the new details and
            // the header total updates.
            var unitOfWorkI = singleUnitOfWork.Resolve<UnitOfWork<scmwmsContext>>(); //多数据源的写法
            #region 特殊实体
            var invMoveService = singleUnitOfWork.Resolve<Inv.InvMoveServiceNew>();
            var locationService = singleUnitOfWork.Resolve<CacheLocationData>();
            var receiptLocAppointmentService = pubunity.Resolve<IReceiptLocAppointmentService>();
            #endregion
            #endregion

            // Remains 1 when the move has no existing detail rows; otherwise it is raised below to
            // the current maximum plus one.
            var detailLineId = 1;
            #region 准备数据
            locationService.IsIgoneCase = true;
            var user = UserContext.GetLoginUser();
            var owner = "";
            var skuOwnerId = "";
            // Unlike every later check, an empty or null input throws instead of returning a
            // result list.
            if (invMoveDetailList == null || invMoveDetailList.Count == 0)
            {
                throw new BusinessException(C.R("InvInfoService_000372"));
            }
            // Header lookup, status checks, line numbering and total accumulation all rely on this
            // first line's MOVE_ID.
            string moveid = invMoveDetailList[0].MOVE_ID;


            var inv_move = invMoveRepository.GetByID(moveid);
            if (inv_move != null)
            {
                if (!string.IsNullOrEmpty(inv_move.DEST_WH_GID))
                {
                    webApiClient = new WMSWebApiServiceClient(inv_move.DEST_WH_GID);
                }
                // Closed is tested before the general not-New test so a closed move gets its own
                // message rather than the generic status one.
                if (inv_move.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = moveid + "," + C.R("InvInfoService_000373") });
                    return ResList;
                }
                else if (!inv_move.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = moveid + "," + C.R("InvInfoService_000374") });
                    return ResList;
                }
            }
            else
            {
                ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = moveid + "," + C.R("VAS_000348") });
                return ResList;
            }

            // Every line's OWNER_ID and SKU_OWNER_ID is compared against these two header values.
            owner = inv_move.OWNER_ID;
            skuOwnerId = inv_move.SKU_OWNER_ID;

            //取item的最大编号
            List<inv_move_detail> details = invMoveDetailRepository.GetByQuery((m) => m.MOVE_ID == moveid).ToList();
            if (details != null && details.Count > 0)
            {
                // Example: existing line ids 1, 2 and 5 give a next line id of 6, so new lines
                // never reuse an existing number.
                detailLineId = Convert.ToInt32(details.Max((m) => m.LINE_ID)) + 1;
            }
            var settingModel = CacheMethod.GetSetting("SYS-ZC-00008", owner, singleUnitOfWork);    //SETTING_CODE:SYS-ZC-00008 盘高状况下是否控制量检查，Y-控制，N-不控制
            var locids = invMoveDetailList.Select((i) => i.TO_LOC).Distinct().ToList();
            // TO_LOC and LOC values are registered together as one distinct list, after
            // IsIgoneCase has been set to true above.
            locationService.RegisterIds(locids.Union(invMoveDetailList.Select((i) => i.LOC).Distinct()).ToList());
            var packIDs = invMoveDetailList.Select((n) => n.PACK_ID).Distinct();
            var pickList = packRepository.GetByQuery((n) => packIDs.Contains(n.PACK_ID));
            var skuIDs = invMoveDetailList.Select((n) => n.SKU_ID).Distinct();
            var skus = skuRepository.GetByQuery((n) => n.OWNER_ID == skuOwnerId && skuIDs.Contains(n.SKU_ID));
            var createList = new List<inv_move_detail>();
            //计算上架实际库位
            if(string.IsNullOrEmpty(moveOptions?.PutawayRuleId))
            {
                invMoveService.Init(moveid);
                invMoveService.CalcPhysicsActualLoc(invMoveDetailList);
            }
            #endregion
            foreach (var item in invMoveDetailList)
            {
                #region  数据验证
                // The owner test applies only when the header owner is non-empty; otherwise any
                // line owner is accepted.
                if (!string.IsNullOrEmpty(owner) && !item.OWNER_ID.Equals(owner))
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = item.MOVE_ID + ","+ item.LINE_ID.ToString() + "," + C.R("BaseInfoService_000010") + item.OWNER_ID +","+ owner + ","+C.R("InvInfoService_000375")});
                    continue;
                }
                //移仓加上实际库位判断
                if (moveOptions == null || !moveOptions.IsNotCheckFullMatch)
                {
                    if (settingModel == null || settingModel.VALUE != "N")
                    {
                        // Applies only within one warehouse, when DEST_WH_GID is empty. It rejects
                        // a line whose location, LPN, case and physical actual location all equal
                        // their targets after GetRealString. Example: LOC A1 to TO_LOC A1 with
                        // equal LPN and case is rejected, while TO_LOC A2 passes.
                        if (string.IsNullOrEmpty(inv_move.DEST_WH_GID) && item.LOC.GetRealString() == item.TO_LOC.GetRealString() && item.LPN_ID.GetRealString() == item.TO_LPN_ID.GetRealString() && item.CASE_ID.GetRealString() == item.TO_CASE_ID.GetRealString() && item.PHYSICS_ACTUAL_LOC.GetRealString() == item.PHYSICS_ACTUAL_TO_LOC.GetRealString())
                        {
                            ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000376") });
                            continue;
                        }
                    }
                }
                // A blank SKU_OWNER_ID is derived from the line's OWNER_ID and not compared with
                // the header. A supplied value must match the header exactly.
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    item.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(item.OWNER_ID, singleUnitOfWork);//单据转化过来的字段有值 为ap传过来直接写的字段
                }
                else if (skuOwnerId != item.SKU_OWNER_ID)
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = item.MOVE_ID + ","+ item.LINE_ID.ToString() + "," + C.R("BaseInfoService_000010") + item.SKU_OWNER_ID +"," + skuOwnerId + "," + C.R("InvInfoService_000377") });
                    continue;
                }
                // Zero and negative quantities are rejected before any location or SKU lookup.
                if (item.MOVE_QTY.GetDecValue() <= 0)
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format("{0},{1}," + C.R("InvInfoService_000378"), item.MOVE_ID, item.LINE_ID.ToString()) });
                    continue;
                }
                //如果库位有值  判断库位状态是否正常  是否可用 是否禁止调拨
                if (!string.IsNullOrEmpty(item.TO_LOC))
                {
                    if (string.IsNullOrEmpty(inv_move.DEST_WH_GID))
                    {
                        // The location is registered first, then read back with GetLocation as the
                        // model for this line.
                        locationService.Register(item.TO_LOC);
                        var locModel = locationService.GetLocation();
                        if (locModel == null)
                        {
                            ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000379"), C.R("TO_LOC"), item.TO_LOC) });
                            continue;
                        }
                        if (locModel.IS_ACTIVE != "Y")
                        {
                            ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000380"), C.R("TO_LOC"), item.TO_LOC) });
                            continue;
                        }

                        // The appointment check runs only when the target differs from the source.
                        // Any exception it throws becomes this line's error message, and the rest
                        // of the batch continues.
                        if (item.TO_LOC != item.LOC)
                        {
                            try
                            {
                                receiptLocAppointmentService.CheckLocIsAppointmented(item.TO_LOC);
                            }
                            catch (Exception ex)
                            {
                                ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                                continue;
                            }
                        }

                        // The input is replaced by the matched record's LOC, so the saved detail
                        // carries the stored code rather than the text supplied.
                        if (item.TO_LOC != locModel.LOC)
                        {
                            item.TO_LOC = locModel.LOC;
                        }
                    }
                    else
                    {
                        // Cross-warehouse branch: it searches the destination warehouse's
                        // locations with a single LOC condition and takes the first hit. Unlike
                        // the local branch, it also requires STATUS "OK" and skips the appointment
                        // check.
                        var locationQueryDTO = webApiClient.SearchLocations(CommonMethod.BuildSearchParameters(1, new ConditionItem[] { new ConditionItem() { Field = "LOC", Value = item.TO_LOC } })).FirstOrDefault();
                        if (locationQueryDTO == null)
                        {
							ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("{0}{1}[{2}]不存在或已删除"),C.R("DEST_WH_GID"),C.R("LOC"),item.TO_LOC) });
                            continue;
                        }

                        if (locationQueryDTO.IS_ACTIVE != "Y")
                        {
                            ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000380"), C.R("TO_LOC"), item.TO_LOC) });
                            continue;
                        }
                        if (locationQueryDTO.STATUS != "OK")
                        {
                            ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format("{0}[{1}]状态不为正常状态", C.R("LOC"), item.TO_LOC) });
                            continue;
                        }

                        item.TO_LOC = locationQueryDTO.LOC;
                    }

                }

                #endregion
                // Numbers are assigned before the SKU and length checks, so a line rejected there
                // still uses up a number. Example: starting at 6, if A passes, B fails its SKU and
                // C passes, they are saved as 6 and 8, and B's error reports 7.
                item.LINE_ID = detailLineId;
                detailLineId += 1;
                if (!string.IsNullOrEmpty(item.SKU_ID))
                {
                    sku skuModel = skus.FirstOrDefault((n) => n.SKU_ID == item.SKU_ID);

                    // A SKU id that is not among the rows fetched for the header's SKU owner
                    // rejects the line.
                    if (skuModel == null)
                    {
                        ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format("{0},{1},{2}" + C.R("VAS_000260") + "," + C.R("InvInfoService_000359"), item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_ID) });
                        continue;
                    }
                    else
                    {
                        item.SKU_NAME = skuModel.SKU_NAME;
                        if (string.IsNullOrEmpty(item.PACK_ID))
                        {
                            // An explicit PACK_ID on the line wins; the SKU's pack is used only
                            // when the line has none.
                            item.PACK_ID = skuModel.PACK_ID;
                        }
						// Totals are computed only when the supplied total is 0, with a null SKU
						// weight counted as 0. Example: GROSS_WGT 2.5 and MOVE_QTY 4 give
						// TOTAL_GROSS_WGT 10.
						item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == 0 ? skuModel.GROSS_WGT.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_GROSS_WGT;
						item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == 0 ? skuModel.NET_WGT.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_NET_WGT;
						item.TOTAL_VOLUME = item.TOTAL_VOLUME == 0 ? skuModel.VOLUME.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_VOLUME;
                    }
                }
                // An unknown pack id is not an error here; the UOM fields are simply left as
                // supplied.
                if (!string.IsNullOrEmpty(item.PACK_ID))
                {
                    var pickModel = pickList.FirstOrDefault(n => n.PACK_ID == item.PACK_ID);
                    if (pickModel != null)
                    {
                        var details2 = pickModel.pack_detail.ToList();
                        if (details2 != null)
                        {
                            // Without a UOM, the pack's first detail row is used. With a UOM, the
                            // matching row is used, and the line is left unchanged when no row
                            // matches.
                            if (string.IsNullOrEmpty(item.UOM_ID))
                            {
                                var pick_detail = details2.FirstOrDefault();
                                if (pick_detail != null)
                                {
                                    // UOM_ID and EA_UOM_ID are set to the same unit, and PACK_QTY
                                    // is taken from that same row.
                                    item.UOM_ID = pick_detail.UOM_ID;
                                    item.EA_UOM_ID = pick_detail.UOM_ID;
                                    item.PACK_QTY = pick_detail.PACK_QTY;
                                }
                            }
                            else
                            {
                                var pick_detail = details2.FirstOrDefault(f => f.UOM_ID == item.UOM_ID);
                                if (pick_detail != null)
                                {
                                    item.UOM_ID = pick_detail.UOM_ID;
                                    item.EA_UOM_ID = pick_detail.UOM_ID;
                                    item.PACK_QTY = pick_detail.PACK_QTY;
                                }
                            }
                        }
                    }
                }
                // A status of 0 defaults to New, the only status the header check above accepts.
                if (item.MOVE_STATUS_SC == 0)
                {
                    item.MOVE_STATUS_SC = InvMoveStatus.New;
                }
                #region 效验最大长度
                // Each failing field contributes its label from C.R followed by its message, and
                // all are joined with commas into one error string.
                var validator = item.ToValidate(true, 3);
                if (!validator.IsValid)
                {
                    ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Join(",", validator.Validators.Select(s => (C.R(s.Field) + s.ErrorMessage)).ToArray()) });
                    continue;
                }
                #endregion
                var detail = new inv_move_detail();
                detail = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(item);
                // WH_ID is assigned after AutoFillModelData, so the session warehouse is the value
                // that gets saved.
                AutoFillModelData(detail,true);
                #region 自动生成GUID以及版本，创建信息
                detail.WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty;
                #endregion
                #region 自动将空字符串转化为null值
                // Blank strings become null just before the entity is queued for insert.
                detail.ConvertNULL(true);

                #endregion
                createList.Add(detail);//添加至创建序列
                                       //反写实际明细数据的总重、体积至单据头
                inv_move.TOTAL_GROSS_WGT = (inv_move.TOTAL_GROSS_WGT ?? 0) + item.TOTAL_GROSS_WGT;
                inv_move.TOTAL_NET_WGT = (inv_move.TOTAL_NET_WGT ?? 0) + item.TOTAL_NET_WGT;
                inv_move.TOTAL_VOLUME = (inv_move.TOTAL_VOLUME ?? 0) + item.TOTAL_VOLUME;
                inv_move.TOTAL_MOVE_QTY = (inv_move.TOTAL_MOVE_QTY ?? 0) + item.MOVE_QTY;
                invMoveRepository.Update(inv_move);
            }
            #region 批量和事务提交
            // When every line fails, nothing is inserted or committed, header totals are not
            // saved, and the result holds only errors.
            if (createList.Count > 0)
            {
                invMoveDetailRepository.BatchInsert(createList.ToArray());
                unitOfWorkI.Commit(true);
                // Runs only after the commit, so the new detail rows already exist. With no
                // PutawayRuleId, HoldToLoc runs now; otherwise only the moveOptions flag is set.
                if (inv_move.IS_ALLOCATE_HOLD_TO_LOC == "Y")
                {
                    if (string.IsNullOrEmpty(moveOptions?.PutawayRuleId))
                    {
                        HoldToLoc(singleUnitOfWork, createList);
                    }
                    else
                    {
                        moveOptions.IsHoldToLoc = true;
                    }
                }
                if ("Y".Equals(allocation))
                {
                    // The new line ids are joined with commas, for example "6,8". DetailAllocate's
                    // results replace the per-line success entries.
                    ResList.AddRange(DetailAllocate(moveid, string.Join(",", createList.Select((n) => n.LINE_ID)), wh));
                }
                else
                {
                    // Without allocation, each saved line gets one IS_OK "Y" result that carries
                    // its newly assigned LINE_ID.
                    createList.ForEach((n) => ResList.Add(new SyncResult { WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty, DATA_ID = n.MOVE_ID, DATA_LINE_ID = n.LINE_ID.ToString(), IS_OK = "Y" }));
                }
            }

            #endregion
            return ResList;
        }
    }
}
