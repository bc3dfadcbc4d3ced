/*
 * Saves inventory move orders in three ways: a plain save that creates or edits the header, a save
 * that inserts a header and marks its status timeline up to a given step, and an import check for
 * move detail lines before they go to SaveInvMoveInfo. Both header saves map InvMoveEditDTO onto
 * an inv_move entity and fill the SKU owner from the owner table when it is absent. They then
 * rebuild the inv_move_status timeline from the InvMoveStatus fields and save user-defined field
 * data before one UnitOfWork commit. SaveInvMove resolves its own container and reports failures
 * as a returned string. SaveInvMoveComfirm uses the caller's container and unit of work and lets
 * exceptions propagate.
 */
using SCM.WMS7.DTO;
using AutoMapper;

using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS8602

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region Save

        /// <summary>
        ///  保存库存移动单 非公共调用
        /// </summary>
        /// <param name="InvModelDto">模型</param>
        public string SaveInvMove(InvMoveEditDTO InvModelDto, WHConfigQueryDTO wh = null)
        {
            // An empty result means success; a non-empty result names the MOVE_ID and the reason.
            var r = string.Empty;
            // wh is passed by ref, so the container lookup may replace it, and the number
            // generation and event logs below use the value it leaves.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudInvModelRepository = unity.Resolve<CrudRepository<inv_move>>();
            var crudInvModelStatusRepository = unity.Resolve<CrudRepository<inv_move_status>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            unity.Resolve<InvCommonMethod>();
            var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();

            var UnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            #region 枚举限制

            // These checks run outside the try block, so their BusinessExceptions reach the caller
            // instead of becoming the returned message. A move that generates a device task cannot
            // be a replenishment move.
            if (InvModelDto.IS_GENERATE_DEVICE_TASK == "Y" && InvModelDto.MOVE_TYPE_SC == SCM.WMS7.DTO.Enum.InvMoveType.Replenishment)
            {
                throw new BusinessException(C.R("InvMoveOrderService_00001"));
            }

            // Any source warehouse value is rejected here.
            if (!string.IsNullOrEmpty(InvModelDto.SOURCE_WH_GID))
            {
                throw new BusinessException(C.R("InvMoveOrderService_00002").FormatStr(C.R("SOURCE_WH_GID")));
            }

            // A destination warehouse, when given, must differ from the warehouse resolved through
            // the container.
            if (!string.IsNullOrEmpty(InvModelDto.DEST_WH_GID) && CommonMethod.GetWhGid(unity) == InvModelDto.DEST_WH_GID)
            {
                throw new BusinessException(C.R("InvMoveOrderService_00003").FormatStr(C.R("DEST_WH_GID")));
            }

            #endregion

            try
            {
                #region 数据准备

                // A blank MOVE_ID gets a number from the INV_MOVE sequence before the lookup
                // below. A caller-supplied ID either matches an existing order or creates a new
                // one under that ID.
                if (string.IsNullOrEmpty(InvModelDto.MOVE_ID))
                {
                    InvModelDto.MOVE_ID = nextNumGenService.GenNextNumStr("INV_MOVE", wh);
                }

                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();

                #endregion

                #region 库存移动单头业务逻辑

                var inbound = crudInvModelRepository.GetByID(InvModelDto.MOVE_ID);
                if (inbound != null)
                {
                    //只有新建状态下才允许编辑
                    if (inbound.MOVE_STATUS_SC != SCM.WMS7.DTO.Enum.InvMoveStatus.New)
                    {
                        // Returned as "ID,message" before any update, logging or commit, so an
                        // order past New is left unchanged.
                        return $"{InvModelDto.MOVE_ID},{C.R("InvCountController_000002")}";
                    }
                    // Maps onto the loaded entity in place, so columns the mapping does not touch
                    // keep their stored values.
                    _ = WmsAutoMapper.Mapper.Map<InvMoveEditDTO, inv_move>(InvModelDto, inbound);
                    // A zero status coming from the DTO is treated as unset and becomes New.
                    if (inbound.MOVE_STATUS_SC == 0)
                    {
                        inbound.MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New;
                    }
                    AutoFillModelData(inbound, true);
                    inbound.ConvertNULL(true);
                    crudInvModelRepository.Update(inbound);

                    // The event log is written in a separate scoped task with the user and session
                    // captured above, outside this unit of work.
                    ScopedTask.Run(taskUnity => {
                        MessageTool.SaveEventLog(
                            "WMS", C.R("库存移动编辑"),
                            InvModelDto.JsonSerializer(), user, userssid,
                            wh: wh
                        );
                    });

                    operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = InvModelDto.MOVE_ID,
                        Operation = Operation.Edit,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });
                }
                else
                {
                    //如果传入的货主KEY未空 就号货主编码
                    if (string.IsNullOrEmpty(InvModelDto.SKU_OWNER_ID))
                    {
                        // Without a SKU owner key, the owner's SKU_OWNER_ID is used. It falls back
                        // to OWNER_ID itself if the owner is missing or has none.
                        var owner = unity.Resolve<CrudRepository<owner>>()
                            .Get(n => n.OWNER_ID == InvModelDto.OWNER_ID);
                        if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                        {
                            InvModelDto.SKU_OWNER_ID = InvModelDto.OWNER_ID;
                        }
                        else
                        {
                            InvModelDto.SKU_OWNER_ID = owner.SKU_OWNER_ID;
                        }
                    }

                    inbound = WmsAutoMapper.Mapper.Map<InvMoveEditDTO, inv_move>(InvModelDto);
                    if (inbound.MOVE_STATUS_SC == 0)
                    {
                        inbound.MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New;
                    }
                    AutoFillModelData(inbound, true);
                    inbound.ConvertNULL(true);
                    // MOVE_DATE takes CREATED_DATE as it stands after AutoFillModelData, so this
                    // line must follow that call.
                    inbound.MOVE_DATE = inbound.CREATED_DATE;
                    crudInvModelRepository.Insert(inbound);

                    ScopedTask.Run(taskUnity => {
                        MessageTool.SaveEventLog(
                            "WMS", C.R("库存移动新建"),
                            InvModelDto.JsonSerializer(), user, userssid,
                            wh: wh
                        );
                    });

                    operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = InvModelDto.MOVE_ID,
                        Operation = Operation.New,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });
                }

                #endregion

                #region 删除原有日志
                // Existing timeline rows are deleted first, so a re-save rebuilds them instead of
                // duplicating them; this also drops executor stamps from earlier saves.
                crudInvModelStatusRepository.Delete(d => d.ORDER_ID == InvModelDto.MOVE_ID);
                #endregion

                #region 创建时间日志

                // One timeline row is built per public field of InvMoveStatus, in reflection
                // order, skipping every field whose name contains Part.
                var statusFields = typeof(SCM.WMS7.DTO.Enum.InvMoveStatus).GetFields();

                var nameDic = CommonMethod.GetSysCodeDictonary("MoveStatus", unity);
                // SEQ_NO grows by 10 for each kept row, giving 10, 20, 30 and so on.
                var orderNum = 10;
                foreach (var f in statusFields)
                {
                    if (!f.Name.Contains("Part"))
                    {
                        // STATUS_NAME needs the status value as a key in the MoveStatus system
                        // codes. A missing key throws, and the catch block below turns that into
                        // the returned message.
                        var status = new inv_move_status()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            ORDER_ID = InvModelDto.MOVE_ID,
                            SEQ_NO = orderNum,
                            STATUS = int.Parse(f.GetValue(f.Name).ToString()),
                            STATUS_NAME = nameDic[f.GetValue(f.Name).ToString()],
                            WH_ID = InvModelDto.WH_ID

                        };
                        // Only the New row gets the current user and time; the other status rows
                        // are left without executor data.
                        if (int.Parse(f.GetValue(f.Name).ToString())  == SCM.WMS7.DTO.Enum.InvMoveStatus.New)
                        {
                            status.EXECUTE_BY = user.UserID;
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;

                        }
                        AutoFillModelData(status, true);
                        crudInvModelStatusRepository.Insert(status);
                        orderNum += 10;
                    }
                }

                #endregion

                // User-defined field data is saved against the header entity on the same data
                // context, so it is committed together with the header.
                unity.CR(_udfmethod).SaveUdfData(inbound, InvModelDto, unity.CR(UnitOfWork).DataContext);

                // Nothing is committed before this point, so an exception anywhere above leaves
                // the order unsaved.
                UnitOfWork.Commit();
            }
            catch (Exception ex)
            {
                // The message has the form "MOVE_ID,text,text:exception message".
                r += string.Format("{0}," + C.R("InvInfoService_000359") + "," + C.R("BaseInfoService_000011") + ":{1}", InvModelDto.MOVE_ID, ex.Message);
                
                // The failure is logged with IsCommit set, unlike the success logs above.
                operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = InvModelDto.MOVE_ID,
                    Status = OperationStatus.Failure,
                    OperationModule = OperationModule.MOVE,
                    OperationLog = $"#保存失败#:#异常信息#:【{ex.Message}】",
	                IsCommit = true
                });
            }
            return r;
        }
        #endregion

        #region SaveConfirm
        /// <summary>
        ///  保存库存移动单并且确认
        /// </summary>
        /// <param name="InvModelDto">模型</param>
        public void SaveInvMoveComfirm(InvMoveEditDTO InvModelDto, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, int processStep = 10, bool isSaveUdf = true)
        {
            unity.Resolve<InvCommonMethod>();
            var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            var CrudRepo = unity.Resolve<CrudRepositoryBase>();

            var inbound = CrudRepo.GetByQuery<inv_move>(c => c.MOVE_ID.Equals(InvModelDto.MOVE_ID), true, false).FirstOrDefault();
            if (string.IsNullOrEmpty(InvModelDto.SKU_OWNER_ID))
            {
                var owner = unity.Resolve<CrudRepository<owner>>()
                    .Get(n => n.OWNER_ID == InvModelDto.OWNER_ID);
                if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                {
                    InvModelDto.SKU_OWNER_ID = InvModelDto.OWNER_ID;
                }
                else
                {
                    InvModelDto.SKU_OWNER_ID = owner.SKU_OWNER_ID;
                }
            }
            // The header is always freshly mapped from the DTO and inserted, never updated, so
            // this path is for orders not yet stored. Unlike SaveInvMove, a zero status is not
            // replaced with New.
            inbound = WmsAutoMapper.Mapper.Map<InvMoveEditDTO, inv_move>(InvModelDto);

            AutoFillModelData(inbound, true);
            inbound.ConvertNULL(true);
            inbound.MOVE_DATE = inbound.CREATED_DATE;
            CrudRepo.Insert(inbound);

            var user = UserContext.GetLoginUser();

            #region 创建时间日志
            var statusFields = typeof(SCM.WMS7.DTO.Enum.InvMoveStatus).GetFields();

            var nameDic = CommonMethod.GetSysCodeDictonary("MoveStatus", unity);
            var orderNum = 10;
            // A processStep outside New..Confirmed falls back to New, so the New row is stamped in
            // every case.
            if (processStep < SCM.WMS7.DTO.Enum.InvMoveStatus.New || processStep > SCM.WMS7.DTO.Enum.InvMoveStatus.Confirmed)
            {
                processStep = SCM.WMS7.DTO.Enum.InvMoveStatus.New;
            }
            // Unlike SaveInvMove, no earlier timeline rows are deleted before these inserts.
            foreach (var f in statusFields)
            {
                if (!f.Name.Contains("Part"))
                {
                    var status = new inv_move_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        ORDER_ID = InvModelDto.MOVE_ID,
                        SEQ_NO = orderNum,
                        STATUS = int.Parse(f.GetValue(f.Name).ToString()),
                        STATUS_NAME = nameDic[f.GetValue(f.Name).ToString()],
                        WH_ID = InvModelDto.WH_ID
                    };
                    // Every kept status whose value does not exceed processStep is stamped as
                    // done. For example, with processStep set to Confirmed, the New row and each
                    // other kept status up to Confirmed get the current user and time.
                    if (status.STATUS <= processStep)
                    {
                        status.EXECUTE_BY = user.UserID;
                        status.EXECUTE_B_DATE = DateTime.Now;
                        status.EXECUTE_E_DATE = DateTime.Now;

                    }
                    orderNum += 10;
                    AutoFillModelData(status, true);
                    CrudRepo.Insert(status);
                }

            }
            #endregion

            // UDF data goes through the caller's unit of work, the same one committed below.
            if (isSaveUdf)
                unity.CR(_udfmethod).SaveUdfData(inbound, InvModelDto, unity.CR(_unitofWork).DataContext);

            operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = InvModelDto.MOVE_ID,
                Operation = Operation.New,
                OperationModule = OperationModule.MOVE,
                Status = OperationStatus.Success
            });

            // The commit uses the caller's unit of work, so any changes the caller queued on it
            // are committed too. There is no catch here, so failures reach the caller.
            _unitofWork.Commit();

        }
        #endregion
        #region 导入保存库存移动单明细
        /// <summary>
        /// 导入保存库存移动单明细
        /// </summary>
        public List<object>SaveImportInvMoveInfo(string id, string operation, List<object> invMoveDetailList)
        {
            // The target order ID is required before any lookup.
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("MOVE_ID") + C.R("VAS_000357"));
            }

            var unity = UnityTool.GetUnityContainer();
            var crudeInvMoveHeadRepo = unity.Resolve<CrudRepository<inv_move>>();
            var crudVendorRepo = unity.Resolve<CrudRepository<vendor>>();
            var crudInvMoveDetailRepo = unity.Resolve<CrudRepository<inv_move_detail>>();

            unity.Resolve<InvCommonMethod>();

            var inbound = crudeInvMoveHeadRepo.GetByID(id);
            // Details can only be imported into a header still in New status that has no detail
            // rows yet.
            if (inbound.MOVE_STATUS_SC != SCM.WMS7.DTO.Enum.CommonStatus.New)
            {
                throw new BusinessException(C.R("InboundInfoService_000048"));
            }

            var existingDetails = crudInvMoveDetailRepo.GetByQuery(q => q.MOVE_ID == id);
            if (existingDetails!=null && existingDetails.Count > 0)
            {
                throw new BusinessException(C.R("InvInfoService_000360"));
            }

            var listModel = new List<InvMoveDetailEditDTO>();

            // Each item is cast to InvMoveDetailEditDTO. Validation stops at the first bad item
            // and returns a two-element list of that item and its message, with nothing saved.
            foreach (var inboundDetail in invMoveDetailList)
            {
                var entity = inboundDetail as InvMoveDetailEditDTO;

                // A detail may leave MOVE_ID blank, but a value that is given must equal the
                // target order ID.
                if (!string.IsNullOrEmpty(entity!.MOVE_ID) && id != entity.MOVE_ID)
                {
                    var invalidDetail = new List<object>();
                    invalidDetail.Add(entity);
                    invalidDetail.Add(C.R("MOVE_ID") + ":" + entity.MOVE_ID + "," + id + C.R("InvInfoService_000361"));
                    return invalidDetail;
                }

                if (!string.IsNullOrEmpty(entity.VENDOR_ID) && crudVendorRepo.GetByID(entity.VENDOR_ID) == null)
                {
                    var invalidDetail = new List<object>();
                    invalidDetail.Add(entity);
                    invalidDetail.Add(C.R("VENDOR_ID") + ":" + entity.VENDOR_ID + "," + id + C.R("供应商不存在！"));
                    return invalidDetail;
                }

                // This assignment changes the same objects held in invMoveDetailList, so the list
                // passed on at the end carries the order ID.
                entity.MOVE_ID = id;
                listModel.Add(entity);

            }

            // All details must share exactly one owner. An empty import yields zero owners and is
            // rejected here too.
            var ownerGroupItem = listModel.Select(n => n.OWNER_ID).Distinct().ToList();
            if (ownerGroupItem.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000362"), string.Join(",", ownerGroupItem.ToList())));
            }
            var tempOwnerID = ownerGroupItem[0];

            var skuIds = listModel.Select(n => n.SKU_ID).Distinct();
            var crudRuleRepo = unity.Resolve<CrudRepository<sku_rule>>();
            // SKUs that have a serial-number rule for that owner cannot be imported, and the error
            // lists their distinct SKU IDs.
            var skuSerialRules = crudRuleRepo.GetByQuery(n => skuIds.Contains(n.SKU_ID) && n.OWNER_ID.Equals(tempOwnerID) && "Y".Equals(n.IS_SERIAL));
            if (skuSerialRules.Any())
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000363"), string.Join(",", skuSerialRules.Select(n => n.SKU_ID).Distinct().ToList())));
            }

            // Saving is handed to SaveInvMoveInfo with the original list, and its result is
            // returned as is.
            return this.SaveInvMoveInfo(operation, invMoveDetailList);
        }
        #endregion

    }
}
#pragma warning restore CS8602
