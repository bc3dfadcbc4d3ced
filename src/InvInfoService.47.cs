/*
 * Saves detail lines onto an existing inventory move order and deletes move orders.
 * SaveInvMoveComplated uses the first line's MOVE_ID to load the order, then checks each line's
 * owner, SKU owner, quantity, destination location and SKU. It inserts the detail and, unless only
 * the order is to be created, also a pick detail, an inventory deduction and a move transaction,
 * committing after each line. Once all lines are saved, it recomputes the order's totals from
 * every detail, old and new. The save method reports a failure as a returned message and returns
 * "" on success, while DeleteInvMove throws a BusinessException.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 保存并分配确认
        /// </summary>
        /// <param name="invMoveDetailList"></param>
        /// <param name="unity">容器上下文</param>
        /// <param name="_unitofWork"></param>
        /// <param name="IsOnlyCreateOrder">是否仅创建单据</param>
        /// <param name="IsSaveSerial">是否保存序列号</param>
        /// <param name="picks">返回分配明细</param>
        /// <returns></returns>
        public string SaveInvMoveComplated(List<InvMoveDetailEditDTO> invMoveDetailList,
        IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork,
            string IsOnlyCreateOrder = DataBaseConstData.Value_N,
             string IsSaveSerial = DataBaseConstData.Value_Y,
             List<inv_move_pick_detail> picks = null)
        {
            CacheManager.GetCache(); //清空缓存
            var spWare = CommonHelper.GetWarehouseFromSession();
            var invFunction = unity.Resolve<InvFunction>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var operationLogProcessor = unity.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>();
            DTO_LOGIN_USER_INFO user = UserSession.UserContext.GetLoginUser();
            // New lines continue numbering after the order's existing lines: if the stored details
            // have LINE_ID 1 to 3, the new lines get 4, 5 and so on; an order with no details
            // starts at 1.
            int lineId = 1;
            string spOwner = "";
            string spSkuOwner = "";
            string moveid = "";
            List<inv_move_detail> invMoveDetailDB = new List<inv_move_detail>();
            inv_move sp = null;
            // With an empty list no order is looked up, sp stays null, the loop runs zero times
            // and the method returns "".
            if (invMoveDetailList.Count > 0)
            {
                moveid = invMoveDetailList[0].MOVE_ID;
                // Only the first line's MOVE_ID selects the order; that order's owner, SKU owner,
                // serial control and totals are applied to the whole batch.
                sp = crudRepository.GetByQuery<inv_move>(c => c.MOVE_ID.Equals(moveid)).FirstOrDefault();
                if (sp != null)
                {
                    if (sp.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                    {
                        return moveid + "," + C.R("InvInfoService_000373"); //关闭的不能修改
                    }
                }
                else
                {
                    return moveid + "," + C.R("VAS_000348");//单据不存在 VAS_000348
                }
                spOwner = sp.OWNER_ID;
                spSkuOwner = sp.SKU_OWNER_ID;
                invMoveDetailDB = crudRepository.GetByQuery<inv_move_detail>(q => q.MOVE_ID == moveid).ToList();
                if (invMoveDetailDB != null && invMoveDetailDB.Count > 0)
                {
                    lineId = Convert.ToInt32((invMoveDetailDB.Max(m => m.LINE_ID))) + 1;
                }

            }
            List<string> locIds = invMoveDetailList.Select(i => i.TO_LOC).Distinct().ToList();
            var locList = crudRepository.GetByQuery<location>(l => locIds.Contains(l.LOC)).ToList();

            // Serial details are saved before any line is checked, so they are written even when a
            // later check returns an error.
            if (IsSaveSerial == DataBaseConstData.Value_Y)

            {
                SaveInvMoveSerialDetal(invMoveDetailList, unity, _unitofWork);
            }

            foreach (var item in invMoveDetailList)
            {
                // The owner check is skipped when the order has no owner.
                if (!string.IsNullOrEmpty(spOwner))
                {
                    if (!(item.OWNER_ID.Equals(spOwner)))
                    {
                        return string.Format("{0},{1}," + C.R("BaseInfoService_000010") + "{2},{3}," + C.R("InvInfoService_000375"), item.MOVE_ID, item.LINE_ID.ToString(), item.OWNER_ID, spOwner);
                    }
                }

                // A blank SKU owner is derived from the line's owner. A supplied value must match
                // the order's SKU owner exactly, so any non-empty value fails against an order
                // whose SKU owner is empty.
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    item.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(item.OWNER_ID, unity);
                }
                else
                {
                    if (spSkuOwner != item.SKU_OWNER_ID)
                    {
                        return string.Format("{0},{1}," + C.R("BaseInfoService_000010") + "{2},{3}," + C.R("InvInfoService_000377"), item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_OWNER_ID, spSkuOwner);
                    }
                }
                // Zero and negative quantities are rejected.
                if (CommonMethod.GetDecValue(item.MOVE_QTY) <= 0)
                {
                    return string.Format("{0},{1}," + C.R("InvInfoService_000378"), item.MOVE_ID, item.LINE_ID.ToString());
                }


                // A line without TO_LOC skips the location checks. Otherwise the location must
                // exist and have IS_ACTIVE set to Y.
                if (!string.IsNullOrEmpty(item.TO_LOC))
                {
                    var loc = locList?.FirstOrDefault(l => l.LOC.ToUpper() == item.TO_LOC.ToUpper());

                    if (loc == null)
                    {
                        return string.Format(C.R("InvInfoService_000384"), C.R("TO_LOC"), item.TO_LOC);
                    }
                    else if (loc.IS_ACTIVE != DataBaseConstData.Value_Y)
                    {
                        return string.Format(C.R("InvInfoService_000385"), C.R("TO_LOC"), item.TO_LOC);
                    }

                    // The stored location spelling replaces the caller's casing.
                    if (item.TO_LOC != loc.LOC)
                    {
                        item.TO_LOC = loc.LOC; //修正大小写
                    }
                }
                item.LINE_ID = lineId;
                lineId++;
                if (!string.IsNullOrEmpty(item.SKU_ID))
                {
                    var skuInfo = crudRepository.GetByQuery<sku>(c => c.OWNER_ID.Equals(item.SKU_OWNER_ID) && c.SKU_ID.Equals(item.SKU_ID)).FirstOrDefault();
                    if (skuInfo != null)
                    {
                        item.SKU_NAME = skuInfo.SKU_NAME;
                    }
                    else
                    {
                        return string.Format("{0},{1},{2}" + C.R("VAS_000260") + "," + C.R("InvInfoService_000359"), item.MOVE_ID, item.LINE_ID.ToString(), item.SKU_ID);
                    }

                    // A total is filled only when the caller left it at 0, as the unit value times
                    // the quantity. For example, a gross weight of 2.5 and a MOVE_QTY of 4 give
                    // 10; a nonzero total from the caller is kept.
                    item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == 0 ? skuInfo.GROSS_WGT.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_GROSS_WGT;
                    item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == 0 ? skuInfo.NET_WGT.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_NET_WGT;
                    item.TOTAL_VOLUME = item.TOTAL_VOLUME == 0 ? skuInfo.VOLUME.GetValueOrDefault() * item.MOVE_QTY.GetValueOrDefault() : item.TOTAL_VOLUME;
                }
                // 验证信息
                ValidatorResult result = item.ToValidate(true);
                // Validation runs after SKU_NAME and the totals are filled, so it checks the
                // derived values, and the first failing line stops the batch.
                if (!result.IsValid)
                {
                    return string.Join(",", result.Validators.Select(s => C.R(s.Field) + s.ErrorMessage).ToArray());
                }

                inv_move_detail invMove = new inv_move_detail();
                invMove = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(item);
                AutoFillModelData(invMove);
                // The warehouse comes from the session; without one the detail gets an empty
                // WH_ID.
                invMove.WH_ID = spWare != null ? spWare.WH_GID : String.Empty;
                //直接保存分配确认=新增库存事务 
                invMove.MOVE_STATUS_SC = (IsOnlyCreateOrder == DataBaseConstData.Value_N) ? InvMoveStatus.Confirmed : InvMoveStatus.New;

                CommonMethod.ConvertNULL(invMove);//默认值封装

                crudRepository.Insert(invMove);

                invMoveDetailDB.Add(invMove);
                // The full path with IsOnlyCreateOrder = N also allocates and confirms: the pick
                // detail is mapped from the saved detail and checked against the order's
                // SERIAL_CONTROL.
                if (IsOnlyCreateOrder == DataBaseConstData.Value_N)
                {
                    //插入一笔挑选明细
                    inv_move_pick_detail invMovePickDetail = WmsAutoMapper.Mapper.Map<inv_move_detail, inv_move_pick_detail>(invMove);

                    invFunction.CheckInvMoveSerialControl(unity, invMovePickDetail, sp.SERIAL_CONTROL);

                    // Each pick detail gets a fresh GUID in the 32-hex-digit "N" format.
                    invMovePickDetail.GUID = Guid.NewGuid().ToString("N");

                    CommonMethod.ConvertNULL(invMovePickDetail);//默认值封装

                    AutoFillModelData(invMovePickDetail);
                    crudRepository.Insert(invMovePickDetail);

                    invMove.MOVE_CONFIRM_QTY = invMovePickDetail.MOVE_QTY;
                    //生成扣减库存数据
                    if (string.IsNullOrEmpty(item.WH_ID))
                    {
                        // The DTO, not the entity, is passed to ExecuteSpInventory, so the
                        // warehouse is copied onto it when the caller left it blank.
                        item.WH_ID = invMove.WH_ID;
                    }

                    // This deducts inventory for the line as a Move operation sourced from
                    // inv_move_detail, using the line's MOVE_QTY.
                    invTransRecord.ExecuteSpInventory(_unitofWork,
                                                       item,
                                                       "inv_move_detail",
                                                       DataBaseConstData.Value_Y,
                                                         InvOperationType.Move,
                                                          CommonMethod.GetDecValue(item.MOVE_QTY));

                    // The move transaction is recorded from the pick detail with its quantity.
                    invTransRecord.SaveMoveInvTrans(unity, _unitofWork, invMovePickDetail, invMovePickDetail.MOVE_QTY.GetValueOrDefault());

                    if (IsSaveSerial == DataBaseConstData.Value_Y)
                    {
                        invFunction.UpdateInvSerial(invMovePickDetail, unity, _unitofWork);
                    }
                    // When the caller passes a list, each created pick detail is handed back
                    // through it.
                    if (picks != null)
                    {
                        picks.Add(invMovePickDetail);
                    }
                }
                // Each line is committed on its own. If a later line returns an error, the earlier
                // lines stay saved and the order totals below are not recomputed.
                _unitofWork.Commit(true);
            }

            // sp is non-null whenever the list had at least one line, because a missing order
            // returns early.
            if (sp != null)
            {
                sp.TOTAL_GROSS_WGT = invMoveDetailDB.Sum(s => s.TOTAL_GROSS_WGT);
                sp.TOTAL_NET_WGT = invMoveDetailDB.Sum(s => s.TOTAL_NET_WGT);
                sp.TOTAL_VOLUME = invMoveDetailDB.Sum(s => s.TOTAL_VOLUME);
                sp.TOTAL_MOVE_QTY = invMoveDetailDB.Sum(s => s.MOVE_QTY);

                if (IsOnlyCreateOrder == DataBaseConstData.Value_N)
                {
                    sp.MOVE_ASSIGN_BY = user.UserID;
                    sp.MOVE_ASSIGN_DATE = DateTime.Now;

                    sp.MOVE_CONFIRM_BY = user.UserID;
                    sp.MOVE_CONFIRM_DATE = DateTime.Now;

                    // TOTAL_CONFIRM_QTY sums every detail of the order, including lines saved by
                    // earlier calls.
                    sp.TOTAL_CONFIRM_QTY = invMoveDetailDB.Sum(s => s.MOVE_CONFIRM_QTY);
                }
                crudRepository.Update(sp); //最后赋值再更改

                operationLogProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo()
                {
                    BussnessId = sp.MOVE_ID,
                    OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.MOVE,
                    OperationLog = "#明细##保存并分配确认#",
                    Status = SCM.WMS7.Service.OperationLog.OperationStatus.Success
                });

                // A second commit saves the header totals after all the lines.
                _unitofWork.Commit(true);
            }
            return "";
        }

         /// <summary>
         /// Each keyValues entry is the primary key of a move order; its first element is also used
         /// as the MOVE_ID.
         /// </summary>
         public void DeleteInvMove(List<object[]> keyValues, WHConfigQueryDTO wh = null)
        {
            // wh is passed by reference to obtain the container for the selected warehouse
            // configuration.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);

            CrudRepository<inv_move> repository = unity.Resolve<CrudRepository<inv_move>>();
            CrudRepository<inv_move_detail> detailrepository = unity.Resolve<CrudRepository<inv_move_detail>>();
            CrudRepository<inv_move_serial_detail> serialrepository = unity.Resolve<CrudRepository<inv_move_serial_detail>>();
            CrudRepository<inv_move_pick_detail> inv_move_pick_detailrepository = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            CrudRepository<inv_move_status> statusrepository = unity.Resolve<CrudRepository<inv_move_status>>();
            CrudRepository<inv_trans> inv_trans_repository = unity.Resolve<CrudRepository<inv_trans>>();


            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> uw = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();

            // result collects one failure per rejected key; ids collects the move IDs that passed
            // every check.
            List<SyncResult> result = new List<SyncResult>();
            List<string> ids = new List<string>();

            DTO_LOGIN_USER_INFO user = UserSession.UserContext.GetLoginUser();
            string userssid = UserSession.UserContext.GetUserSessionID();
            foreach (var item in keyValues)
            {
                var entity = repository.GetByID(item);
                if (entity != null)
                {
                    // Only orders in New status can be deleted.
                    if (entity.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
                    {
                        // An order is kept if move transactions of type MV with source MoveSub or
                        // MoveAdd from INV_MOVE_PICK_DETAIL already exist for it.
                        if (inv_trans_repository.GetByQuery(d => d.ORDER_ID == entity.MOVE_ID && TransType.MV == d.TRANS_TYPE
                        && new string[] { "MoveSub", "MoveAdd" }.Contains(d.SOURCE_TRANS_TYPE)
                        && "INV_MOVE_PICK_DETAIL" == d.FROM_TABLE).Count > 0)
                        {
                            result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = entity.MOVE_ID + "," + C.R("InvInfoService_000386") });
                        }
                        else
                        {
                            List<inv_move_pick_detail> pickdetails = inv_move_pick_detailrepository.GetByQuery(d => d.MOVE_ID == entity.MOVE_ID, true, true);
                            // Any pick detail also blocks deletion.
                            if (pickdetails != null && pickdetails.Any())
                            {
                                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("OutboundInfoService_000062"), C.R("分配")) });
                            }
                            else
                            {
                                // An event log with a snapshot of the order, mapped to
                                // InvMoveEditDTO, is written in a separate scoped task before the
                                // delete is committed.
                                ScopedTask.Run(taskUnity => SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", C.R("库存移动删除"), JsonConvert.JsonSerializer(CommonMethod.MapData(entity, new InvMoveEditDTO()), false), user, userssid, wh: wh));
                                // The first key element is recorded as the MOVE_ID to delete.
                                ids.Add(item[0].ToString());
                            }
                        }
                    }
                    else
                    {
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = entity.MOVE_ID + "," + C.R("InboundInfoService_000028") });  //业务执行错误,{0}状态不是新建
                    }


                }
                else
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = item[0].ToString() + "," + C.R("VAS_000007") }); //{0}数据不存在
                }
            }

            // Child rows go first (serials, picks, details, then status rows keyed by ORDER_ID),
            // then the headers, all in one commit.
            if (ids.Count > 0)
            {
                serialrepository.Delete(d => ids.Contains(d.MOVE_ID));
                inv_move_pick_detailrepository.Delete(d => ids.Contains(d.MOVE_ID));
                detailrepository.Delete(d => ids.Contains(d.MOVE_ID));
                statusrepository.Delete(d => ids.Contains(d.ORDER_ID));
                repository.Delete(d => ids.Contains(d.MOVE_ID));
                uw.Commit(true);
            }
            // Keys that passed are already deleted when this throws; only the first error is
            // reported, serialized as a JSON string.
            if (result.Count > 0)
            {
                throw new BusinessException(JsonConvert.JsonSerializer(result.FirstOrDefault().ERROR_MSG, false));
            }
        }
    }
}
