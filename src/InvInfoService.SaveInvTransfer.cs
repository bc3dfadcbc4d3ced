/*
 * Saves an inventory transfer order, either updating an existing order that is still New or
 * inserting a new one together with its status-flow rows. SaveInvTransfer resolves its
 * repositories, number generator and unit of work from the supplied work context, and creates a
 * container when none is given, so callers can share their own context and unit of work. On
 * insert, the status steps come from the owner's matching active transfer setting when there is
 * one, and otherwise from the fields of InvTransferStatus. UDF values are saved last and then the
 * unit of work is committed. Failures come back as localized text, and an empty string means
 * success.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Contract;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFExtend;
using Quantum.FrameWorkCore.HttpClientHelper;
using Quantum.FrameWorkCore.IService;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.DTO.Select;
using SCM.Contract.Message.DTO;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 库存移动
        /// <summary>
        /// 保存库存移动单
        /// </summary>
        /// <returns></returns>
        public string SaveInvTransfer(InvTransferEditDTO InvModelDto, IWmsWorkContext unity = null, UnitOfWork<scmwmsContext> _unitofWork = null)
        {
            // Only the catch block appends to this. Validation failures return their own message
            // directly, so an empty result means the save succeeded or an earlier OMS transfer was
            // found.
            string msg = string.Empty;

            // With no work context given, a container is obtained so every repository below
            // resolves from the same source.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }

            CrudRepository<inv_transfer> invModeldata = unity.Resolve<CrudRepository<inv_transfer>>();
            CrudRepository<inv_transfer_status> ITSModledata = unity.Resolve<CrudRepository<inv_transfer_status>>();
            CrudRepository<owner_inv_setting> OISModelData = unity.Resolve<CrudRepository<owner_inv_setting>>();
            CrudRepository<owner_inv_setting_list> OISLModelData = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
            NextNumGenService nextNumService = unity.Resolve<NextNumGenService>();
            InvCommonMethod invCommonMethod = unity.Resolve<InvCommonMethod>();
            var _baseRepository = unity.Resolve<CrudRepositoryBase>();
            // A caller-supplied unit of work is reused, so the Commit at the end covers whatever
            // that caller has already staged in it.
            if (_unitofWork == null)
            {
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            }

            WHConfigQueryDTO configQueryDTO = unity.Resolve<WHConfigQueryDTO>();
            // The user and session ID are read here, outside the background tasks, which then
            // capture these values instead of reading them inside the task.
            var user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            try
            {
                // The save is idempotent per OMS transfer id. If a transfer was already created
                // from the same OMS id, its TRANSFER_ID is written back onto the DTO for the
                // caller, and nothing is saved again.
                if (!string.IsNullOrEmpty(InvModelDto.OMS_TRANSFER_ID))
                {
                    var OmsModel = invModeldata.Get(g => g.OMS_TRANSFER_ID == InvModelDto.OMS_TRANSFER_ID);
                    if (OmsModel != null)
                    {
                        InvModelDto.TRANSFER_ID = OmsModel.TRANSFER_ID;
                        return string.Empty;
                    }
                }

                // The number is generated before validation, so even the missing-owner message can
                // name the transfer.
                if (string.IsNullOrEmpty(InvModelDto.TRANSFER_ID))
                {
                    InvModelDto.TRANSFER_ID = nextNumService.GenNextNumStr("INV_TRANSFER", configQueryDTO);
                }

                // 验证
                if (string.IsNullOrEmpty(InvModelDto.OWNER_ID))
                {
                    return string.Format("{0}," + C.R("InvInfoService_000454"), InvModelDto.TRANSFER_ID);
                }
                var Owner = _baseRepository.GetByID<owner>(InvModelDto.OWNER_ID);
                if (Owner == null)
                {
                    return string.Format(C.R("InvInfoService_000455"), InvModelDto.OWNER_ID);
                }
                // The SKU owner comes from the owner record. On insert, the status-setting lookup
                // keys on the entity's SKU_OWNER_ID rather than on OWNER_ID.
                InvModelDto.SKU_OWNER_ID = Owner.SKU_OWNER_ID;
                // 验证
                inv_transfer tempModel = invModeldata.GetByID(InvModelDto.TRANSFER_ID);
                // A record with this id already existing means this is an edit. Only orders still
                // in New status may be changed; otherwise an error is returned and nothing is
                // committed.
                if (tempModel != null)
                {
                    if (tempModel.TRANSFER_STATUS_SC != InvMoveStatus.New)
                    {
                        return string.Format("{0}," + C.R("InvCountController_000002"), InvModelDto.TRANSFER_ID);
                    }

                    // The DTO is mapped onto the loaded entity, so its fields overwrite the stored
                    // values before the update.
                    WmsAutoMapper.Mapper.Map(InvModelDto, tempModel);

                    // A status of 0 is treated as unset and replaced with New.
                    if (tempModel.TRANSFER_STATUS_SC == 0)
                    {
                        tempModel.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    }

                    AutoFillModelData(tempModel, modify: true);

                    //导入的数据可以提交为null
                    CommonMethod.ConvertNULL(tempModel, true);

                    invModeldata.Update(tempModel);

                    _operationLogProcessor.Log(new OperationInfo { BussnessId = InvModelDto.TRANSFER_ID, OperationModule = OperationModule.TRANSFER, Operation = Operation.Edit });

                    // The event log is written in a background scope, using the user and session
                    // captured at the start of the method.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存转移编辑"), JsonConvert.JsonSerializer(InvModelDto), user, userssid, null, null, null, null, configQueryDTO);
                    });
                }
                else
                {
                    // This is the insert path. The mapped entity gets defaults for each code that
                    // the DTO left empty.
                    tempModel = WmsAutoMapper.Mapper.Map<inv_transfer>(InvModelDto);
                    if (tempModel.TRANSFER_STATUS_SC == 0)
                    {
                        tempModel.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    }
                    if (string.IsNullOrEmpty(tempModel.TRANSFER_MODE_SC))
                    {
                        tempModel.TRANSFER_MODE_SC = "OrderTransfer";
                    }
                    if (string.IsNullOrEmpty(tempModel.TRANSFER_TYPE_SC))
                    {
                        tempModel.TRANSFER_TYPE_SC = "Normal";
                    }
                    if (string.IsNullOrEmpty(tempModel.TRANSFER_REASON_SC))
                    {
                        tempModel.TRANSFER_REASON_SC = "Normal";
                    }
                    if (string.IsNullOrEmpty(tempModel.ORDER_FROM_SC))
                    {
                        tempModel.ORDER_FROM_SC = "FromManual";
                    }
                    // This fallback only applies if the mapping left SKU_OWNER_ID empty. In that
                    // case the order's own owner is used.
                    if (string.IsNullOrEmpty(tempModel.SKU_OWNER_ID))
                    {
                        tempModel.SKU_OWNER_ID = tempModel.OWNER_ID;
                    }
                    AutoFillModelData(tempModel, modify: true);

                    //导入的数据可以提交为null
                    CommonMethod.ConvertNULL(tempModel, true);

                    // This is set after AutoFillModelData and ConvertNULL, so the transfer date
                    // takes whatever created date those leave on the entity.
                    tempModel.TRANSFER_DATE = tempModel.CREATED_DATE;

                    #region 取得自定义 状态流
                    //取得扩展节点
                    List<inv_transfer_status> listToStatus = new List<inv_transfer_status>();
                    owner_inv_setting ownerInvSettingmodel = null;
                    // The query finds active Transfer settings for the SKU owner whose order type
                    // equals this transfer's type. Any number of rows may match.
                    List<owner_inv_setting> OINmodel = OISModelData.GetByQuery(d => d.OWNER_ID == tempModel.SKU_OWNER_ID && d.BUSINESS_TYPE_SC.Equals("Transfer") && d.ORDER_TYPE_SC == tempModel.TRANSFER_TYPE_SC && d.IS_ACTIVE.Equals("Y"), true).ToList();

                    if (OINmodel != null && OINmodel.Count > 0)
                    {
                        // When several settings match, ReturnSettngFilter chooses one. A null
                        // result sends control to the default status flow below.
                        ownerInvSettingmodel = invCommonMethod.ReturnSettngFilter(unity, tempModel, OINmodel);
                    }

                    if (ownerInvSettingmodel != null)
                    {
                        // Each setting flag set to "N" forbids one order source. For example,
                        // IS_SO "N" rejects an ORDER_FROM_SC of "FromSo". These returns skip the
                        // commit, so nothing from this call is committed.
                        if (ownerInvSettingmodel.IS_MANUL.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromManual"))
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InboundInfoService_000009");
                        }
                        else if (ownerInvSettingmodel.IS_SO.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromSo"))
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "SO";
                        }
                        else if (ownerInvSettingmodel.IS_OMS.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromOms"))
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "OMS";
                        }
                        else if (ownerInvSettingmodel.IS_EDI.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromEdi"))
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011");
                        }
                        else if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromImport"))
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InvInfoService_000458");
                        }
                        // The setting's steps, ordered by SEQ_NO, become the order's status rows
                        // in that same order.
                        List<owner_inv_setting_list> listOrderStatus = OISLModelData.GetByQuery(d => d.INV_PS_GUID == ownerInvSettingmodel.INV_PS_GUID, true).OrderBy(o => o.SEQ_NO).ToList();

                        // A matching setting with no steps is rejected rather than falling back to
                        // the default flow.
                        if (listOrderStatus.Count == 0)
                        {
                            return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.TRANSFER_TYPE_SC + C.R("InboundInfoService_000013");
                        }

                        Dictionary<string, string> _dicStatus = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);
                        foreach (owner_inv_setting_list item in listOrderStatus)
                        {
                            inv_transfer_status mod = new inv_transfer_status();
                            mod.GUID = Guid.NewGuid().ToString("N");
                            mod.ORDER_ID = InvModelDto.TRANSFER_ID;
                            mod.SEQ_NO = item.SEQ_NO;
                            mod.STATUS = item.EXECUTE_STEP_SC;
                            mod.STATUS_NAME = item.EXECUTE_STEP_DESCR;
                            // When the TransferStatus system code dictionary has this step code,
                            // its name replaces the description stored on the setting step.
                            if (_dicStatus.ContainsKey(item.EXECUTE_STEP_SC.ToString()))
                            {
                                mod.STATUS_NAME = _dicStatus[item.EXECUTE_STEP_SC.ToString()];
                            }

                            mod.WH_ID = InvModelDto.WH_ID;
                            #region 添加状态节点
                            // Steps whose code is at or below the order's current status count as
                            // already executed. For example, a new order in New status gets the
                            // current user and timestamps on every step whose code is at or below
                            // New's value.
                            if (item.EXECUTE_STEP_SC <= tempModel.TRANSFER_STATUS_SC)
                            {
                                mod.EXECUTE_BY = user.UserID;
                                mod.EXECUTE_B_DATE = DateTime.Now;
                                mod.EXECUTE_E_DATE = DateTime.Now;
                            }
                            #endregion

                            AutoFillModelData(mod, modify: true);

                            listToStatus.Add(mod);
                        }
                    }
                    else
                    {
                        // This is the default flow used when no setting applies. The public fields
                        // of InvTransferStatus are sorted by their integer value, so the rows
                        // follow status order.
                        var flist = typeof(InvTransferStatus).GetFields().OrderBy(o => Convert.ToInt32(o.GetValue(o.Name)));
                        Dictionary<string, string> _dicStatus = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);
                        int iStep = 10;
                        foreach (var item in flist)
                        {
                            // Fields whose name contains "Part" get no row of their own.
                            if (!item.Name.Contains("Part"))
                            {
                                inv_transfer_status mod = new inv_transfer_status();
                                mod.GUID = Guid.NewGuid().ToString("N");
                                mod.ORDER_ID = InvModelDto.TRANSFER_ID;
                                // Sequence numbers are assigned as 10, 20, 30 and so on, counting
                                // only the fields that were kept.
                                mod.SEQ_NO = iStep;
                                mod.STATUS = int.Parse(item.GetValue(item.Name).ToString());
                                // Unlike the setting path, this indexer has no ContainsKey check.
                                // A status code missing from the dictionary throws, and the catch
                                // block turns that into the returned error.
                                mod.STATUS_NAME = _dicStatus[item.GetValue(item.Name).ToString()];
                                mod.WH_ID = InvModelDto.WH_ID;
                                #region 添加状态节点
                                if (int.Parse(item.GetValue(item.Name).ToString()) <= tempModel.TRANSFER_STATUS_SC)
                                {
                                    mod.EXECUTE_BY = user.UserID;
                                    mod.EXECUTE_B_DATE = DateTime.Now;
                                    mod.EXECUTE_E_DATE = DateTime.Now;
                                }
                                #endregion

                                AutoFillModelData(mod, modify: true);

                                listToStatus.Add(mod);
                                iStep += 10;
                            }
                        }
                    }
                    // The batch insert only runs when at least one status row was built.
                    if (listToStatus.Any())
                    {
                        ITSModledata.BatchInsert(listToStatus.ToArray());
                    }
                    #endregion

                    // An empty string records that the default flow was used instead of an owner
                    // setting.
                    tempModel.INV_PS_GUID = ownerInvSettingmodel != null ? ownerInvSettingmodel.INV_PS_GUID : "";
                    // The operation-flow value is derived from the status rows just built, so it
                    // has to run after both flow branches.
                    tempModel.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(tempModel.TRANSFER_ID, tempModel.INV_TRANSFER_OPERATION_FLOW, listToStatus, "INVTRANSFER", true);
                    invModeldata.Insert(tempModel);

                    _operationLogProcessor.Log(new OperationInfo { BussnessId = InvModelDto.TRANSFER_ID, OperationModule = OperationModule.TRANSFER, Operation = Operation.New });


                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存转移新建"), JsonConvert.JsonSerializer(InvModelDto), user, userssid, null, null, null, null, configQueryDTO);
                    });
                }

                // UDF data is saved for both the edit and insert paths, through the unit of work's
                // data context, so it goes into the same commit.
                UdfMethod um = unity.CR(_udfmethod);

                #region 保存UDF
                um.SaveUdfData(tempModel, InvModelDto, unity.CR(_unitofWork).DataContext);
                #endregion
                // Everything staged above, including the order, its status rows and the UDF data,
                // is persisted here. Any exception skips it.
                _unitofWork.Commit(true);
            }
            catch (Exception e)
            {
                // The message names the transfer id and includes the exception text. The staged
                // changes are left uncommitted.
                msg += string.Format("{0}," + C.R("InvInfoService_000359") + "," + C.R("VAS_000274") + ":{1}", InvModelDto.TRANSFER_ID, e.Message);
            }
            return msg;
        }
        #endregion
    }
}
