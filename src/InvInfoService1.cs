namespace SCM.WMS7.Service
{
    using AutoMapper;
    using Dapper;
    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFExtensions;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Extensions;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Cloud.Message;
    using SCM.WMS7.DTO.Configuration;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Invs;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Reports;
    using SCM.WMS7.Model.Common;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Inv;
    using SCM.WMS7.Service.OperationLog;
    using SCM.WMS7.Service.Tools;
    using SCM.WMS7.Service.Utils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;

    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        /// <summary>
        /// Fills only the blank values on a count line from the scan. Values already on the line
        /// always win over the scan.
        /// </summary>
        private void FillInvCountDetailLotAttribute(SCM.WMS7.Model.Models.inv_count_detail invCountDetail, InvCountScanPara scanInfo)
        {
            invCountDetail.LPN_ID = string.IsNullOrWhiteSpace(invCountDetail.LPN_ID) ? scanInfo.lpnId : invCountDetail.LPN_ID;

            invCountDetail.LOT = string.IsNullOrWhiteSpace(invCountDetail.LOT) ? scanInfo.lot : invCountDetail.LOT;

            invCountDetail.CASE_ID = string.IsNullOrWhiteSpace(invCountDetail.CASE_ID) ? scanInfo.caseid : invCountDetail.CASE_ID;

            invCountDetail.EXTERNAL_LOT = string.IsNullOrWhiteSpace(invCountDetail.EXTERNAL_LOT) ? scanInfo.externallot : invCountDetail.EXTERNAL_LOT;

            // Dates and attributes 26–30 are checked against null only, unlike the string fields,
            // which treat whitespace as blank.
            invCountDetail.PRODUCE_DATE = invCountDetail.PRODUCE_DATE == null ? scanInfo.producedate : invCountDetail.PRODUCE_DATE;

            invCountDetail.EXPIRE_DATE = invCountDetail.EXPIRE_DATE == null ? scanInfo.expiredate : invCountDetail.EXPIRE_DATE;

            invCountDetail.LOT_ATTR01 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR01) ? scanInfo.lotattr01 : invCountDetail.LOT_ATTR01;

            invCountDetail.LOT_ATTR02 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR02) ? scanInfo.lotattr02 : invCountDetail.LOT_ATTR02;

            invCountDetail.LOT_ATTR03 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR03) ? scanInfo.lotattr03 : invCountDetail.LOT_ATTR03;

            invCountDetail.LOT_ATTR04 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR04) ? scanInfo.lotattr04 : invCountDetail.LOT_ATTR04;

            invCountDetail.LOT_ATTR05 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR05) ? scanInfo.lotattr05 : invCountDetail.LOT_ATTR05;

            invCountDetail.LOT_ATTR06 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR06) ? scanInfo.lotattr06 : invCountDetail.LOT_ATTR06;

            invCountDetail.LOT_ATTR07 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR07) ? scanInfo.lotattr07 : invCountDetail.LOT_ATTR07;

            invCountDetail.LOT_ATTR08 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR08) ? scanInfo.lotattr08 : invCountDetail.LOT_ATTR08;

            invCountDetail.LOT_ATTR09 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR09) ? scanInfo.lotattr09 : invCountDetail.LOT_ATTR09;

            invCountDetail.LOT_ATTR10 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR10) ? scanInfo.lotattr10 : invCountDetail.LOT_ATTR10;

            invCountDetail.LOT_ATTR11 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR11) ? scanInfo.lotattr11 : invCountDetail.LOT_ATTR11;

            invCountDetail.LOT_ATTR12 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR12) ? scanInfo.lotattr12 : invCountDetail.LOT_ATTR12;

            invCountDetail.LOT_ATTR13 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR13) ? scanInfo.lotattr13 : invCountDetail.LOT_ATTR13;

            invCountDetail.LOT_ATTR14 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR14) ? scanInfo.lotattr14 : invCountDetail.LOT_ATTR14;

            invCountDetail.LOT_ATTR15 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR15) ? scanInfo.lotattr15 : invCountDetail.LOT_ATTR15;

            invCountDetail.LOT_ATTR16 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR16) ? scanInfo.lotattr16 : invCountDetail.LOT_ATTR16;

            invCountDetail.LOT_ATTR17 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR17) ? scanInfo.lotattr17 : invCountDetail.LOT_ATTR17;

            invCountDetail.LOT_ATTR18 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR18) ? scanInfo.lotattr18 : invCountDetail.LOT_ATTR18;

            invCountDetail.LOT_ATTR19 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR19) ? scanInfo.lotattr19 : invCountDetail.LOT_ATTR19;

            invCountDetail.LOT_ATTR20 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR20) ? scanInfo.lotattr20 : invCountDetail.LOT_ATTR20;

            invCountDetail.LOT_ATTR21 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR21) ? scanInfo.lotattr21 : invCountDetail.LOT_ATTR21;

            invCountDetail.LOT_ATTR22 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR22) ? scanInfo.lotattr22 : invCountDetail.LOT_ATTR22;

            invCountDetail.LOT_ATTR23 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR23) ? scanInfo.lotattr23 : invCountDetail.LOT_ATTR23;

            invCountDetail.LOT_ATTR24 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR24) ? scanInfo.lotattr24 : invCountDetail.LOT_ATTR24;

            invCountDetail.LOT_ATTR25 = string.IsNullOrWhiteSpace(invCountDetail.LOT_ATTR25) ? scanInfo.lotattr25 : invCountDetail.LOT_ATTR25;

            invCountDetail.LOT_ATTR26 = invCountDetail.LOT_ATTR26 == null ? scanInfo.lotattr26 : invCountDetail.LOT_ATTR26;

            invCountDetail.LOT_ATTR27 = invCountDetail.LOT_ATTR27 == null ? scanInfo.lotattr27 : invCountDetail.LOT_ATTR27;

            invCountDetail.LOT_ATTR28 = invCountDetail.LOT_ATTR28 == null ? scanInfo.lotattr28 : invCountDetail.LOT_ATTR28;

            invCountDetail.LOT_ATTR29 = invCountDetail.LOT_ATTR29 == null ? scanInfo.lotattr29 : invCountDetail.LOT_ATTR29;

            invCountDetail.LOT_ATTR30 = invCountDetail.LOT_ATTR30 == null ? scanInfo.lotattr30 : invCountDetail.LOT_ATTR30;

            invCountDetail.FACTORY_CODE = string.IsNullOrWhiteSpace(invCountDetail.FACTORY_CODE) ? scanInfo.factorycode : invCountDetail.FACTORY_CODE;
            invCountDetail.STORAGE_LOCATION = string.IsNullOrWhiteSpace(invCountDetail.STORAGE_LOCATION) ? scanInfo.storagelocation : invCountDetail.STORAGE_LOCATION;
            invCountDetail.KEY_LOT = string.IsNullOrWhiteSpace(invCountDetail.KEY_LOT) ? scanInfo.keylot : invCountDetail.KEY_LOT;

            // SKU_PROPERTY defaults to "OK" when both the line and the scan leave it blank.
            invCountDetail.SKU_PROPERTY = string.IsNullOrWhiteSpace(invCountDetail.SKU_PROPERTY) ? string.IsNullOrWhiteSpace(scanInfo.skuproperty) ? "OK" : scanInfo.skuproperty : invCountDetail.SKU_PROPERTY;

            invCountDetail.RECEIPT_ID = string.IsNullOrWhiteSpace(invCountDetail.RECEIPT_ID) ? scanInfo.receiptid : invCountDetail.RECEIPT_ID;
        }

        /// <summary>
        /// Returns the constraints ordered by LINE_ID, or an empty list if none exist.
        /// </summary>
        public List<ConstraintsDetailEditDTO> GetInvCountConstraintDetais(string invCountId)
        {
            List<inv_count_constraint_detail> symResult = _repo.GetByQuery<inv_count_constraint_detail>(c => c.INVCOUNT_ID == invCountId);

            if (symResult.Count == 0)
            {
                return new List<ConstraintsDetailEditDTO>();
            }
            // LINE_ID.Value throws when a stored constraint row has a null LINE_ID.
            return symResult.Select(c => new ConstraintsDetailEditDTO()
            {
                WH_ID = c.WH_ID,
                LINE_ID = c.LINE_ID.Value,
                TABLE_NAME_SC = c.FILTER_TABLE,
                TABLE_FIELD = c.FILTER_FIELD,
                GROUP = c.FILTER_GROUP,
                OPERATOR = c.OPERATOR,
                VALUE = c.FILTER_VALUE,
                CONDITIONS = c.LOGIC
            }).OrderBy(c => c.LINE_ID).ToList();
        }

        /// <summary>
        /// The first call with no saved query records the current countSql as the original. Every
        /// later call resets countSql back to that saved text.
        /// </summary>
        public void RestoreInvSql()
        {
            if (!string.IsNullOrWhiteSpace(originalInvSql))
            {
                countSql = originalInvSql;
            }
            else
            {
                originalInvSql = countSql;
            }
            
        }

        /// <summary>
        /// The adjustment is serialized and the user and session are captured before the background
        /// task starts, so the task does not depend on the caller's request context.
        /// </summary>
        private void SendInvAdjConfirmMessage(inv_adj invAdj)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            InvAdjEditDTO invAdjDetail = WmsAutoMapper.Mapper.Map<InvAdjEditDTO>(invAdj);
            string data = JsonConvert.JsonSerializer(invAdjDetail, false);
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog("WMS", C.R("库存调整确认"), data, user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
            });
        }

        public string SaveInvMove(InvMoveEditDTO InvModelDto, WHConfigQueryDTO wh = null)
        {
            string sResult = string.Empty;
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);

            var invMve = unity.Resolve<CrudRepository<inv_move>>();
            var invMoverStatus = unity.Resolve<CrudRepository<inv_move_status>>();

            NextNumGenService sequence = unity.Resolve<NextNumGenService>();

            InvCommonMethod invcommon = unity.Resolve<InvCommonMethod>();

            IOperationLogProcessor operLogger = unity.Resolve<IOperationLogProcessor>();

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Replenishment moves cannot generate device tasks, and the request is rejected before
            // any number is drawn or data touched.
            if (InvModelDto.IS_GENERATE_DEVICE_TASK == "Y" && InvModelDto.MOVE_TYPE_SC == InvMoveType.Replenishment)
            {
                throw new BusinessException(C.R("InvMoveOrderService_00001"));
            }

            // Any non-empty SOURCE_WH_GID is rejected, so cross-warehouse moves cannot originate
            // here.
            if (!string.IsNullOrEmpty(InvModelDto.SOURCE_WH_GID))
            {
                throw new BusinessException(C.R("InvMoveOrderService_00002").FormatStr(C.R("SOURCE_WH_GID")));
            }

            // A destination warehouse equal to the current warehouse is rejected, since the move
            // would not be cross-warehouse at all.
            if (!string.IsNullOrEmpty(InvModelDto.DEST_WH_GID) && CommonMethod.GetWhGid(unity) == InvModelDto.DEST_WH_GID)
            {
                throw new BusinessException(C.R("InvMoveOrderService_00003").FormatStr(C.R("DEST_WH_GID")));
            }

            try
            {
                if (string.IsNullOrEmpty(InvModelDto.MOVE_ID))
                {
                    // A new number is drawn only when the caller sent no MOVE_ID. A supplied id
                    // that does not exist yet falls through to the insert branch under that id.
                    InvModelDto.MOVE_ID = sequence.GenNextNumStr("INV_MOVE", wh);
                }

                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();

                inv_move invMoveInfo = invMve.GetByID(InvModelDto.MOVE_ID);
                if (invMoveInfo != null)
                {
                    // Orders that have left the New status cannot be edited. The caller receives
                    // "MOVE_ID,message" as the result instead of an exception, and nothing is
                    // written.
                    if (invMoveInfo.MOVE_STATUS_SC != InvMoveStatus.New)
                    {
                        return string.Format("{0},{1}", InvModelDto.MOVE_ID, C.R("InvCountController_000002"));
                    }

                    WmsAutoMapper.Mapper.Map(InvModelDto, invMoveInfo);
                    // A status of 0 means the mapped DTO carried no status, so the order is forced
                    // back to New rather than stored with an undefined value.
                    if (invMoveInfo.MOVE_STATUS_SC == 0)
                    {
                        invMoveInfo.MOVE_STATUS_SC = InvMoveStatus.New;
                    }
                    AutoFillModelData(invMoveInfo);
                    invMoveInfo.ConvertNULL(true);
                    invMve.Update(invMoveInfo);

                    //发送消息及入日志
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动编辑"), JsonConvert.JsonSerializer(InvModelDto, false), user, userssid, null, null, null, null, wh);
                    });

                    //写操作日志
                    operLogger.Log(new OperationInfo()
                    {
                        BussnessId = InvModelDto.MOVE_ID,
                        Operation = Operation.Edit,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });
                }
                else
                {
                    // When no SKU owner is given, the owner's configured SKU owner is used. If the
                    // owner is missing or has none, the owner id itself serves as the SKU owner.
                    if (string.IsNullOrEmpty(InvModelDto.SKU_OWNER_ID))
                    {
                        owner ownerInfo = unity.Resolve<CrudRepository<owner>>().Get(n => n.OWNER_ID == InvModelDto.OWNER_ID, false);
                        if (ownerInfo == null || string.IsNullOrEmpty(ownerInfo.SKU_OWNER_ID))
                        {
                            InvModelDto.SKU_OWNER_ID = InvModelDto.OWNER_ID;
                        }
                        else
                        {
                            InvModelDto.SKU_OWNER_ID = ownerInfo.SKU_OWNER_ID;
                        }
                    }

                    invMoveInfo = WmsAutoMapper.Mapper.Map<InvMoveEditDTO, inv_move>(InvModelDto);
                    if (invMoveInfo.MOVE_STATUS_SC == 0)
                    {
                        invMoveInfo.MOVE_STATUS_SC = InvMoveStatus.New;
                    }
                    AutoFillModelData(invMoveInfo);
                    invMoveInfo.ConvertNULL(true);
                    // MOVE_DATE copies CREATED_DATE, so it must be set after AutoFillModelData has
                    // filled the creation fields.
                    invMoveInfo.MOVE_DATE = invMoveInfo.CREATED_DATE;

                    invMve.Insert(invMoveInfo);

                    //发送消息及入日志
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(InvModelDto, false), user, userssid, null, null, null, null, wh);
                    });

                    //写操作日志
                    operLogger.Log(new OperationInfo()
                    {
                        BussnessId = InvModelDto.MOVE_ID,
                        Operation = Operation.New,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });
                }

                // Status rows are rebuilt from scratch on every save, new or edit, so an edited
                // order never keeps duplicate or stale steps. The delete runs inside the same unit
                // of work as the inserts, so a failure before Commit leaves the old rows in place.
                invMoverStatus.Delete(d => d.ORDER_ID == InvModelDto.MOVE_ID);
                // Each public field of InvMoveStatus becomes one status step, in the order
                // reflection returns them. Adding a constant to InvMoveStatus adds a step here,
                // and it needs a matching "MoveStatus" system code or the dictionary lookup below
                // throws.
                FieldInfo[] fileds = typeof(InvMoveStatus).GetFields();
                Dictionary<string, string> syscodesDic = CommonMethod.GetSysCodeDictonary("MoveStatus", unity);

                // Steps are numbered 10, 20, 30 and so on, one per included field. For example,
                // four included fields give SEQ_NO values 10, 20, 30 and 40.
                decimal seq = 10;
                foreach (FieldInfo filed in fileds)
                {
                    // Fields whose name contains "Part" are left out of the step list, so no
                    // status row is written for them.
                    if (!filed.Name.Contains("Part"))
                    {
                        inv_move_status invMoveStatue = new inv_move_status();
                        invMoveStatue.GUID = Guid.NewGuid().ToString("N");
                        invMoveStatue.ORDER_ID = InvModelDto.MOVE_ID;
                        invMoveStatue.SEQ_NO = seq;
                        // The field's constant value must parse as an int and must exist as a key
                        // in syscodesDic. If either fails, the exception is caught below and the
                        // whole save is reported as failed without a commit.
                        invMoveStatue.STATUS = int.Parse(filed.GetValue(filed.Name).ToString());
                        invMoveStatue.STATUS_NAME = syscodesDic[filed.GetValue(filed.Name).ToString()];
                        invMoveStatue.WH_ID = InvModelDto.WH_ID;

                        // Only the New step is stamped with the current user and time, because the
                        // order has just reached it. Later steps stay unexecuted until their own
                        // transitions happen.
                        if (int.Parse(filed.GetValue(filed.Name).ToString()) == InvMoveStatus.New)
                        {
                            invMoveStatue.EXECUTE_BY = user.UserID;
                            invMoveStatue.EXECUTE_B_DATE = DateTime.Now;
                            invMoveStatue.EXECUTE_E_DATE = DateTime.Now;
                        }
                        AutoFillModelData(invMoveStatue);

                        invMoverStatus.Insert(invMoveStatue);
                        seq += 10;
                    }
                }

                //保存自定义字段
                unity.CR<UdfMethod>(_udfmethod).SaveUdfData<inv_move, InvMoveEditDTO>(invMoveInfo, InvModelDto, unity.CR<UnitOfWork<scmwmsContext>>(uow).DataContext);
                // Everything saved above becomes persistent only here. Event logs run as separate
                // scoped tasks, so they may be written even if this commit fails.
                uow.Commit(true);
            }
            catch (Exception e)
            {
                // On failure the method returns a non-empty message and does not rethrow. An empty
                // return string means success.
                sResult += string.Format("{0}," + C.R("InvInfoService_000359") + "," + C.R("BaseInfoService_000011") + ":{1}", InvModelDto.MOVE_ID, e.Message);

                //写操作日志
                operLogger.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = InvModelDto.MOVE_ID,
                    Status = OperationStatus.Failure,
                    OperationModule = OperationModule.MOVE,
                    OperationLog = "#保存失败#:#异常信息#:【" + e.Message + "】",
                    IsCommit = true
                });
            }
            // The result is empty on success, "MOVE_ID,message" when the order is not New, or an
            // error text when an exception occurred.
            return sResult;
        }
    }
}
