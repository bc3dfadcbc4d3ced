/*
 * Saves an owner transfer order, updating the stored record when the order ID already exists and
 * is still in New status, and otherwise creating it. On the create path it may take a named lock
 * keyed by configured DTO fields, rejects a duplicate external number through CheckDuplicate,
 * applies owner defaults, and resolves the source and target SKU owners from one owner query. It
 * then checks that the owner's process setting allows the order source and builds the status-event
 * rows, either from that setting's steps or from the OTransferStatus system codes. Both paths save
 * user-defined field data and commit; validation failures and caught exceptions come back as a
 * message string, with an empty string meaning success.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.IService;
using Quantum.Applications.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ExportTemplate;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule.Inb;
using SCM.WMS7.Service.Common.Processor.Download;
using SCM.WMS7.Service.Common.Processor.Import;
using SCM.WMS7.Service.Common.Processor.Import.Impl;
using SCM.WMS7.Service.Common.Processor.MsgNormalization;
using SCM.WMS7.Service.Common.Processor.MsgNormalization.Internal;
using SCM.WMS7.Service.Common.WMSBase;
using SCM.WMS7.Service.Converter;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.MQ;
using SCM.WMS7.Service.MsgMgmt;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WH.CheckProcessor;
using SCM.WMS7.Service.WOProduct.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {
        #region 保存货权信息

        /// <summary>
        /// 保存货权信息
        /// OTRANSFER_ID 为空新增，否则修改
        /// </summary>
        /// <param name="InvModelDto"></param>
        /// <param name="wh">仓库</param>
        /// <param name="_unitofWork">传入对象，该方法生成对象在该方法结尾提交</param>
        /// <param name="isSetDefaultVal">true:设置默认值, false:不设置默认值   </param>
        /// <returns></returns>
        public string SaveInvOtransfer(InvOtransferEditDTO InvModelDto, WHConfigQueryDTO wh = null, UnitOfWork<scmwmsContext> _unitofWork = null, bool isSetDefaultVal = true)
        {
            var msg = string.Empty;
            // The warehouse config is passed by ref and the same wh is later given to the number
            // generator, so whatever this call leaves in it is what numbering uses.
            var unitContext = UnityTool.GetUnityContainer(ref wh);
            var crudOtransfer = unitContext.Resolve<CrudRepository<inv_otransfer>>();
            var crudOtransferStatus = unitContext.Resolve<CrudRepository<inv_otransfer_status>>();
            var crudowner_inv_setting = unitContext.Resolve<CrudRepository<owner_inv_setting>>();
            var crudowner_inv_setting_list = unitContext.Resolve<CrudRepository<owner_inv_setting_list>>();
            var nextNumGenService = unitContext.Resolve<NextNumGenService>();
            var InvCommonMethod = unitContext.Resolve<InvCommonMethod>();
            var whModel = CommonMethod.GetWh(unitContext);
            var cacheSys = unitContext.Resolve<CacheSysSetting>();
            // Whether supplied or resolved here, the unit of work is committed at the end of this
            // method, so a caller's pending changes in a passed-in unit of work are committed
            // along with this order.
            if (_unitofWork == null)
            {
                _unitofWork = unitContext.Resolve<UnitOfWork<scmwmsContext>>();
            }
            #region 记录日志
            //记录操作日志
            var user = UserContext.GetLoginUser();
            // The user and session ID are read here and captured by the background event-log tasks
            // below.
            var userssid = UserContext.GetUserSessionID();
            #endregion
            // Declared outside the try so the outer finally can dispose it; it stays null on the
            // update path, and the null-conditional Dispose then does nothing.
            QuantumLockManagerProxy quantumLockManager = null;

            try
            {
                // With automatic change detection off, changes reach the context only through the
                // explicit Update, Insert and AddRange calls below.
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                // A blank ID gets a new number, so GetByID normally finds nothing and the create
                // branch runs; a supplied ID that matches no record also goes to create and keeps
                // that ID.
                if (string.IsNullOrEmpty(InvModelDto.OTRANSFER_ID))
                {
                    //货权转移单号赋值
                    InvModelDto.OTRANSFER_ID = nextNumGenService.GenNextNumStr("INV_OTRANSFER", wh);
                }
                //货权转移单信息
                inv_otransfer tempModel = crudOtransfer.GetByID(InvModelDto.OTRANSFER_ID);
                if (tempModel != null)
                {
                    //修改
                    if (tempModel.OTRANSFER_STATUS_SC != InvOtransferStatus.New)
                    {
                        // Editing is refused once the order has left New, returning "ID,message!"
                        // before anything is committed.
                        return $"{InvModelDto.OTRANSFER_ID},{C.R("InvCountController_000002")}!";
                    }
                    // The DTO is mapped onto the loaded entity, overwriting its fields; a status
                    // that comes out as 0 is reset to New below.
                    WmsAutoMapper.Mapper.Map(InvModelDto, tempModel);
                    if (tempModel.OTRANSFER_STATUS_SC == 0)
                    {
                        tempModel.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                    }
                    AutoFillModelData(tempModel, true);
                    CommonMethod.ConvertNULL(tempModel, true);
                    crudOtransfer.Update(tempModel);

                    //记录日志
                    _operationLogProcessor.Log(new OperationLog.OperationInfo()
                    {
                        BussnessId = InvModelDto.OTRANSFER_ID,
                        OperationModule = OperationLog.OperationModule.OTRANSFER,
                        Operation = OperationLog.Operation.Edit
                    });
                    //异步记录日志
                    ScopedTask.Run(taskUnity =>
                    {
                        // Local copies of the captured user and warehouse for the background log
                        // task.
                        var _user = user;
                        var _whModel = whModel;
                        MessageTool.SaveEventLog("WMS", C.R("货权转移编辑"), InvModelDto.JsonSerializer(), _user, userssid, null, null, null, null, _whModel);
                    });
                }
                else
                {
                    //货主个性化设置，是否启用锁头单
                    cacheSys.Register(InvModelDto.OWNER_ID, new[] { "SYS-10208" });
                    // The SYS-10208 value for this owner decides locking: blank or "Y" takes no
                    // lock, "N" locks on the external number alone, and any other value is read as
                    // a comma-separated list of DTO field names; an order without an external
                    // number is never locked.
                    var ownerConfig = cacheSys.Get("SYS-10208");
                    // The manager is obtained even when no lock ends up being taken; either way
                    // the outer finally disposes it after commit or failure.
                    quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferCreate");
                    try
                    {
                        quantumLockManager.SetWhId(CommonMethod.GetWhGid(unitContext));
                        //是否锁单  启动锁单个性化设置
                        if (!string.IsNullOrWhiteSpace(InvModelDto.EXTERNAL_OTRANSFER_ID) && ownerConfig != null && !string.IsNullOrWhiteSpace(ownerConfig.VALUE) && ownerConfig.VALUE != "Y")
                        {
                            // 参与锁单的字段
                            var columnNames = new List<string>();
                            if ("N" != ownerConfig.VALUE)
                            {
                                // Distinct drops repeated names, so "OWNER_ID,OWNER_ID" yields one
                                // OWNER_ID column.
                                var list = ownerConfig.VALUE.Split(',').RemoveNull().Distinct().ToList();
                                columnNames.AddRange(list);
                            }
                            //无配置的情况，默认按外部单号锁单
                            if (columnNames.Count == 0 || !columnNames.Contains("EXTERNAL_OTRANSFER_ID"))
                            {
                                // The external number is always the first key field, e.g.
                                // "OWNER_ID,WH_ID" becomes EXTERNAL_OTRANSFER_ID, OWNER_ID, WH_ID.
                                columnNames.Insert(0, "EXTERNAL_OTRANSFER_ID");
                            }

                            // The key is built from the DTO's values for those columns, and the
                            // lock is held across the duplicate check, the insert and the commit,
                            // until the outer finally disposes it.
                            var key = CommonMethod.GenerateUniqueKey(InvModelDto, columnNames.ToArray());
                            quantumLockManager.Init(key);
                            quantumLockManager.Lock();
                        }

                        //重复处理
                        CheckDuplicate(unitContext, InvModelDto);
                        DataDefaultRuleInvOtransferProcessor dataDefaultRule;
                        //获取默认值
                        if (isSetDefaultVal)
                        {
                            // Owner defaults are written into the DTO before it is mapped to the
                            // entity, so they reach the saved record; with isSetDefaultVal false
                            // the DTO is saved as given.
                            dataDefaultRule = unitContext.Resolve<DataDefaultRuleInvOtransferProcessor>();
                            dataDefaultRule.Init(InvModelDto.OWNER_ID);
                            dataDefaultRule.SetInvOtransferData(InvModelDto);
                            CommonMethod.SetDataDefault<InvOtransferEditDTO>(InvModelDto, dataDefaultRule.GetDefaultSetting());
                        }

                        var crudOwner = unitContext.Resolve<CrudRepository<owner>>();
                        // 获取所有涉及到的货主信息，一次性读取，减少不必要的数据库操作
                        var ownerIds = new List<string>() { InvModelDto.OWNER_ID, InvModelDto.TO_OWNER_ID };
                        // Both owners are read in one query; when source and target owner are the
                        // same, the single row serves both lookups below.
                        List<owner> ownerLst = crudOwner.GetByQuery(n => ownerIds.Contains(n.OWNER_ID));

                        //货权转移单主档
                        tempModel = WmsAutoMapper.Mapper.Map<InvOtransferEditDTO, inv_otransfer>(InvModelDto);
                        //根据货主SKU货主赋值
                        var ownerModel = ownerLst.FirstOrDefault(n => n.OWNER_ID == tempModel.OWNER_ID);
                        //Sku所有者为空时，直接用传入的货主值进行保存
                        if (ownerModel == null || string.IsNullOrEmpty(ownerModel.SKU_OWNER_ID))
                        {
                            // Falls back to the order owner when that owner is not found or has no
                            // SKU owner: owner A with SKU owner B saves B, while owner A without
                            // one saves A.
                            tempModel.SKU_OWNER_ID = tempModel.OWNER_ID;
                        }
                        else
                        {
                            tempModel.SKU_OWNER_ID = ownerModel.SKU_OWNER_ID;
                        }

                        //根据目标货主SKU货主赋值
                        var toOwnerModel = ownerLst.FirstOrDefault(n => n.OWNER_ID == tempModel.TO_OWNER_ID);
                        //Sku所有者为空时，直接用传入的货主值进行保存
                        if (toOwnerModel == null || string.IsNullOrEmpty(toOwnerModel.SKU_OWNER_ID))
                        {
                            // Same fallback for the target owner, which fills TO_SKU_OWNER_ID.
                            tempModel.TO_SKU_OWNER_ID = tempModel.TO_OWNER_ID;
                        }
                        else
                        {
                            tempModel.TO_SKU_OWNER_ID = toOwnerModel.SKU_OWNER_ID;
                        }

                        if (tempModel.OTRANSFER_STATUS_SC == 0)
                        {
                            tempModel.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                        }
                        AutoFillModelData(tempModel, true);

                        CommonMethod.ConvertNULL(tempModel, true);
                        //单据日期为空时取创建时间
                        if (!tempModel.OTRANSFER_DATE.HasValue)
                        {
                            // A missing order date takes CREATED_DATE as it stands after the fill
                            // calls above.
                            tempModel.OTRANSFER_DATE = tempModel.CREATED_DATE;
                        }

                        var orderStatusLst = new List<inv_otransfer_status>();
                        owner_inv_setting ownerInvSettingmodel = null;
                        //查询货主配置流程
                        var ownerInvSettinglst = crudowner_inv_setting.GetByQuery(d => d.OWNER_ID == tempModel.SKU_OWNER_ID
                           && d.BUSINESS_TYPE_SC.Equals("OwnerTransfer") && d.ORDER_TYPE_SC == tempModel.OTRANSFER_TYPE_SC
                           && d.IS_ACTIVE.Equals("Y")).ToList();
                        // Process settings are matched on the SKU owner, not the order owner, plus
                        // business type OwnerTransfer, the order's transfer type and active flag;
                        // when several match, ReturnSettngFilter picks one.
                        if (ownerInvSettinglst != null && ownerInvSettinglst.Count > 0)
                        {
                            ownerInvSettingmodel = InvCommonMethod.ReturnSettngFilter(unitContext, tempModel, ownerInvSettinglst);
                        }

                        if (ownerInvSettingmodel != null)
                        {
                            #region 检查单据来源是否允许使用

                            // Only the first matching source rule returns; each rejection returns
                            // a message before insert and commit, e.g. a FromImport order whose
                            // setting has IS_IMPORT "N".
                            if (ownerInvSettingmodel.IS_MANUL.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromManual"))
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000009");
                            }
                            else if (ownerInvSettingmodel.IS_SO.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromSo"))
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "SO";
                            }
                            else if (ownerInvSettingmodel.IS_OMS.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromOms"))
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + "OMS";
                            }
                            else if (ownerInvSettingmodel.IS_EDI.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromEdi"))
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011");
                            }
                            else if (ownerInvSettingmodel.IS_IMPORT.Equals("N") && tempModel.ORDER_FROM_SC.Equals("FromImport"))
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InvInfoService_000458");
                            }
                            #endregion

                            #region 存储状态事件
                            // The chosen process's steps are taken in SEQ_NO order; a process with
                            // no steps rejects the order.
                            var owner_inv_setting_lst = crudowner_inv_setting_list.GetByQuery(d => d.INV_PS_GUID == ownerInvSettingmodel.INV_PS_GUID).OrderBy(o => o.SEQ_NO).ToList();
                            if (owner_inv_setting_lst.Count == 0)
                            {
                                return C.R("BaseInfoService_000010") + tempModel.OWNER_ID + "," + C.R("TRANSFER_TYPE_SC") + ":" + tempModel.OTRANSFER_TYPE_SC + C.R("InboundInfoService_000013");
                            }
                            // A system-code name replaces the step description when its key
                            // matches the step code written as a string.
                            var OTransferStatus = CommonMethod.GetSysCodeDictonary("OTransferStatus", unitContext);
                            foreach (var item in owner_inv_setting_lst)
                            {
                                //新建货权转移状态
                                inv_otransfer_status orderStatus = new inv_otransfer_status
                                {
                                    GUID =  Guid.NewGuid().ToString("N"),
                                    ORDER_ID = InvModelDto.OTRANSFER_ID,
                                    SEQ_NO = item.SEQ_NO,
                                    STATUS = item.EXECUTE_STEP_SC,
                                    STATUS_NAME = item.EXECUTE_STEP_DESCR,
                                    WH_ID = InvModelDto.WH_ID,
                                };
                                if (OTransferStatus.ContainsKey(item.EXECUTE_STEP_SC.ToString()))
                                {
                                    orderStatus.STATUS_NAME = OTransferStatus[item.EXECUTE_STEP_SC.ToString()];
                                }
                                // The step whose code equals InvTransferStatus.New is stamped as
                                // executed by the current user, with begin and end set to the same
                                // moment.
                                if (item.EXECUTE_STEP_SC == InvTransferStatus.New)
                                {
                                    orderStatus.EXECUTE_BY = user.UserID;
                                    orderStatus.EXECUTE_B_DATE = DateTime.Now;
                                    orderStatus.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData<inv_otransfer_status>(orderStatus, true);
                                orderStatusLst.Add(orderStatus);
                            }
                            #endregion
                        }
                        else
                        {
                            //(1)指令状态事件
                            var otransferStatusfieldlist = typeof(InvOtransferStatus).GetFields().ToList();
                            // Without a process setting, each system code is matched to the
                            // InvOtransferStatus field whose value, as a string, equals the code
                            // key; codes with no such field, fields named with "Part", and Voided
                            // get no row.
                            var chineseNames = CommonMethod.GetSysCodeDictonary("OTransferStatus", unitContext);
                            // Rows are numbered 10, 20, 30 and so on in the dictionary's order of
                            // the codes kept, so three kept codes get 10, 20 and 30.
                            int seq_no = 10;
                            foreach (var item in chineseNames)
                            {
                                var field = otransferStatusfieldlist.FirstOrDefault(f => f.GetValue(f.Name).ToString() == item.Key);
                                if (field != null && !field.Name.Contains("Part") && field.Name != "Voided")
                                {
                                    inv_otransfer_status orderStatus = new inv_otransfer_status
                                    {
                                        GUID = Guid.NewGuid().ToString("N"),
                                        ORDER_ID = InvModelDto.OTRANSFER_ID,
                                        SEQ_NO = seq_no,
                                        STATUS = int.Parse(field.GetValue(field.Name).ToString()),
                                        STATUS_NAME = item.Value,
                                    };
                                    orderStatus.WH_ID = InvModelDto.WH_ID;
                                    if (orderStatus.STATUS == InvOtransferStatus.New)
                                    {
                                        orderStatus.EXECUTE_BY = user.UserID;
                                        orderStatus.EXECUTE_B_DATE = DateTime.Now;
                                        orderStatus.EXECUTE_E_DATE = DateTime.Now;
                                    }
                                    AutoFillModelData<inv_otransfer_status>(orderStatus, true);
                                    orderStatusLst.Add(orderStatus);
                                    seq_no += 10;
                                }
                            }
                        }
                        // An empty string records that no owner process setting applied.
                        tempModel.INV_PS_GUID = ownerInvSettingmodel != null ? ownerInvSettingmodel.INV_PS_GUID : "";
                        // The operation flow is derived from the status rows just built, before
                        // they are added to the context.
                        tempModel.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(tempModel.OTRANSFER_ID,
                            tempModel.INV_OTRANSFER_OPERATION_FLOW, orderStatusLst, "INVOTRANSFER", true);
                        // Status rows go straight into the context set and the order is inserted;
                        // both are persisted only by the commit at the end.
                        _unitofWork.DataContext.inv_otransfer_status.AddRange(orderStatusLst);

                        crudOtransfer.Insert(tempModel);
                        //记录日志
                        _operationLogProcessor.Log(new OperationLog.OperationInfo()
                        {
                            BussnessId = InvModelDto.OTRANSFER_ID,
                            OperationModule = OperationLog.OperationModule.OTRANSFER,
                            Operation = OperationLog.Operation.New
                        });
                        //异步记录日志
                        ScopedTask.Run(taskUnity =>
                        {
                            var _user = user;
                            var _whModel = whModel;
                            MessageTool.SaveEventLog("WMS", C.R("货权转移新建"), InvModelDto.JsonSerializer(), _user, userssid, null, null, null, null, _whModel);
                        });
                    }
                    finally
                    {
                        // The lock is released after Commit, in the outer finally block.
                    }

                }

                //保存自定义字段数据
                unitContext.CR(_udfmethod).SaveUdfData(tempModel, InvModelDto, unitContext.CR(_unitofWork).DataContext);
                // User-defined field data is saved on both the update and create paths before the
                // single commit.
                _unitofWork.Commit(true);
            }
            catch (Exception e)
            {
                // Any exception, including CheckDuplicate's business error or a lock failure,
                // becomes a formatted message with the order ID and exception text; when it is
                // thrown before the commit, nothing is committed.
                msg += string.Format(C.R("InvInfoService_000544"), InvModelDto.OTRANSFER_ID, e.Message);
                return msg;
            }
            finally
            {
                //解除锁定对象，避免持续占用，影响其他人员操作。
                quantumLockManager?.Dispose();
            }
            // Reached only after a successful commit, so msg is still empty here.
            return msg;
        }
        #endregion 保存货权信息

        /// <summary>
        /// Refuses an owner transfer whose external number another owner transfer of the same owner
        /// already carries (one not voided); nothing is checked without an external number.
        /// </summary>
        private void CheckDuplicate(IWmsWorkContext unity, InvOtransferEditDTO dto)
        {
            if (string.IsNullOrWhiteSpace(dto.EXTERNAL_OTRANSFER_ID))
            {
                return;
            }
            // The order's own ID is excluded so re-saving it does not clash with itself, voided
            // orders are ignored, and another owner may reuse the same external number.
            var exists = unity.Resolve<CrudRepositoryBase>().GetByQuery<inv_otransfer>(o => o.EXTERNAL_OTRANSFER_ID == dto.EXTERNAL_OTRANSFER_ID
                && o.OWNER_ID == dto.OWNER_ID && o.OTRANSFER_ID != dto.OTRANSFER_ID && o.OTRANSFER_STATUS_SC != InvOtransferStatus.Voided);
            if (exists.Count > 0)
            {
                // The message names the first clashing order; SaveInvOtransfer catches this
                // exception and returns it as text.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("EXTERNAL_OTRANSFER_ID") + ":" + dto.EXTERNAL_OTRANSFER_ID + "," + C.R("OTRANSFER_ID") + ":" + exists[0].OTRANSFER_ID);
            }
        }
    }
}
