using MySqlConnector;
using Quantum.FrameWorkCore.Cache;
using Quantum.Framework;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.QuantumCoreExtension;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extension;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Storage;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WinForm;
using Quantum.WindowsService;
using SCM.WMS7.Service.Common.Processor.Base;
using SCM.WMS7.Service.Common.Processor.Outbound.Release;
using MySqlConnector.Utilities;
using System.Threading;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common;
using System.Collections.Concurrent;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.Processor.Outbound.ReleaseModel;
using static SCM.WMS7.Service.Common.Processor.Outbound.CreateWaveProcessor;
using SCM.WMS7.Service.Common.Processor.Outbound.Repair;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Application service for inbound receipts. Most operations follow the same order: take a
    /// lock, call ProhibitCommit, do the work through the processors, then commit through
    /// AppServiceCommon with a callback that sends messages. The "AsPossible" methods catch errors
    /// per receipt and return SyncResult entries. The other methods let exceptions propagate.
    /// </summary>
    public class ReceiptAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private readonly UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>本批入库单公用入库时处理函数集合</summary>       
        private List<Action<CacheReceiptRelatedData>> _additionalCommitBeforeProcess = null;
        /// <summary>
        /// Actions that CreateReceiptAsPossible runs after its first commit. The list above runs
        /// before that commit.
        /// </summary>
        private List<Action<CacheReceiptRelatedData>> _additionalCommitAfterProcess = null;

        public ReceiptAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork { get => unitOfWork; }
        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap { get => unitOfWorkWrap; }

        #region 入库单重排接口
        /// <summary>
        /// 设置入库单为AF状态：能否取消账目操作判断
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        public List<SyncResult> ReceiptAfterFlag(List<string> receiptIds)
        {
            // Each receipt is committed on its own. A failure is recorded with its message, and
            // the loop continues.
            var result = new List<SyncResult>();
            var service = unity.Resolve<Processor.ReceivingProcessor>();
            foreach (var receiptId in receiptIds)
            {
                try
                {
                    AppServiceCommon.Commit(() =>
                    {
                        service.ExceuteAfterFlag(receiptId);
                    }, this);               
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.Y.ToString(),
                        DATA_ID = receiptId,
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        DATA_ID = receiptId,
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }
        #endregion

        #region 入库单创建编辑接口
        /// <summary>
        /// 创建入库单
        /// </summary>
        /// <param name="editDTOs"></param>
        /// <returns></returns>
        public List<SyncResult> CreateReceiptAsPossible(List<ReceiptEditDTO> editDTOs, string operation = "new")
        {
            var result = new List<SyncResult>();
            if (editDTOs.Count == 0)
            {
                return result;
            }
            bool isAdd = false;
            var udfMethod = unity.Resolve<UdfMethod>();
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            var service = unity.Resolve<IReceiptProcessService>();
            var processor = unity.Resolve<CreateReceiptProcessor>();
            // Data for all DTOs is prepared once, before the loop. Each receipt is then created
            // and committed on its own.
            processor.PrepareData(editDTOs);
            // Receipts are processed in owner order. A failure is caught per receipt, and the
            // remaining receipts still run.
            foreach (var editDTO in editDTOs.OrderBy(n => n.OWNER_ID))
            {
                // Holds the current step so a failure can be labelled. Once the extra actions run
                // it holds an action's method name, which GetError maps to a label.
                var sect = "Create";
                try
                {
                    using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt"))
                    {
                        qlock.SetWhId(CommonMethod.GetWhGid(unity));
                        string uniqueKey = this.GetReceiptUniqueKey(editDTO);
                        // Without a unique key no lock is taken, so receipts without an external
                        // id are created without mutual exclusion.
                        if (!string.IsNullOrEmpty(uniqueKey))
                        {
                            qlock.Init(uniqueKey);
                            qlock.Lock();
                        }
                        // ProhibitCommit is set before any processing, so the create and the
                        // before-actions are saved together by the commit below.
                        UnitOfWorkWrap.ProhibitCommit();
                        processor.Create(editDTO, operation);
                        if (_additionalCommitBeforeProcess != null)
                        {
                            foreach (var action in _additionalCommitBeforeProcess)
                            {
                                sect = action.Method.Name;
                                action(relatedData);
                            }
                        }
                        // The UDF save and CompleteFunc run inside the commit callback. Their
                        // failures are only logged at debug level and do not fail the receipt. The
                        // message goes out on a separate task context.
                        AppServiceCommon.Commit(this, () =>
                         {
                             try
                             {
                                 udfMethod.SaveUdfData(relatedData.GetOrder(), editDTO, UnitOfWork.DataContext);
                             }
                             catch (Exception ex)
                             {
                                 LogEx.LogDebug(ex.Message);
                             }
                             try
                             {
                                 if (service.CompleteFunc != null)
                                 {
                                     service.CompleteFunc();
                                 }
                             }
                             catch (Exception ex)
                             {
                                 LogEx.LogDebug(ex.Message);
                             }
                             new TaskContextWithWh(this.unity).RunAsync(taskUnity=>
                             {
                                 taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                             });
                         });
                        // These actions run after the first commit and are saved by a second
                        // commit. If one throws, the receipt is already saved but is reported as
                        // N, labelled with that action's name as the step.
                        if (_additionalCommitAfterProcess != null)
                        {
                            foreach (var action in _additionalCommitAfterProcess)
                            {
                                sect = action.Method.Name;
                                action(relatedData);
                            }
                            AppServiceCommon.Commit(this, (Action)null);
                        }

                        // Only the first successful receipt gets a Y entry, carrying its id. Later
                        // successes are not listed, while every failure gets its own N entry with
                        // the DTO and step label.
                        if (!isAdd)
                        {
                            result.Add(new SyncResult
                            {
                                IS_OK = YORN.Y.ToString(),
                                DATA_ID = editDTO.RECEIPT_ID
                            });
                            isAdd = true;
                        }
                    }                   
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        DATA_ID = editDTO.RECEIPT_ID,
                        ERROR_MSG = ex.Message,
                        DATA = editDTO,
                        OTHER_INFO = GetError(sect)
                    });
                    LogEx.LogInfo("创建入库单失败,Request:" + JsonConvert.JsonSerializer(editDTO));//写日志
                    LogEx.LogInfo("创建入库单失败:" + JsonConvert.JsonSerializer(ex));//写日志
                }
            }
            return result;
        }

        /// <summary>
        /// 批量创建入库单并提交
        /// </summary>
        /// <param name="editDTOs"></param>
        public void CreateReceiptsAndBatchCommit(List<ReceiptEditDTO> editDTOs,string operation)
        {
            // All unique keys are locked up front, and everything is saved by one commit. A failed
            // create throws and saves none of the batch. DTOs without a key add no lock.
            var uniqueKeys = this.GetReceiptUniqueKeys(editDTOs);

            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt"))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var uniqueKey in uniqueKeys)
                {
                    qlock.Init(uniqueKey);
                    qlock.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();                
                var processor = unity.Resolve<CreateReceiptProcessor>();
                processor.PrepareData(editDTOs);
                foreach (var editor in editDTOs)
                {
                    processor.Create(editor,operation);
                }
                AppServiceCommon.Commit(this, (Action)null);
            }          
        }

        /// <summary>
        /// 获取配置定义的唯一性键
        /// </summary>
        /// <param name="editDTOs"></param>
        /// <returns></returns>
        private List<string> GetReceiptUniqueKeys(List<ReceiptEditDTO> editDTOs)
        {
            var uniqueKeys = new List<string>();
            foreach (var editDTO in editDTOs)
            {
                var uniqueKey = GetReceiptUniqueKey(editDTO);
                if (!string.IsNullOrEmpty(uniqueKey))
                {
                    uniqueKeys.Add(uniqueKey);
                }
            }
            return uniqueKeys;
        }

        /// <summary>
        /// 获取单据唯一性键(配置)
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        private string GetReceiptUniqueKey(ReceiptEditDTO editDTO)
        {
            // No external receipt id means no uniqueness key and no lock.
            if (string.IsNullOrWhiteSpace(editDTO.EXTERNAL_RECEIPT_ID))
            {
                return null;
            }
            var cacheSysSetting = unity.Resolve<CacheSysSetting>();
            // Settings are registered for the receipt's owner, so the rule below can differ by
            // owner.
            cacheSysSetting.Register(editDTO.OWNER_ID, "SYS-10001", 
                "SYS-10111");
            var limitEXTERNAL_RECEIPT_ID = cacheSysSetting.Get("SYS-10001");
            // A missing, blank or Y setting turns the uniqueness key off.
            if (string.IsNullOrWhiteSpace(limitEXTERNAL_RECEIPT_ID?.VALUE) || limitEXTERNAL_RECEIPT_ID.VALUE == YORN.Y.ToString())
            {
                return null;
            }
            List<string> fieldNames = new List<string>();
            // A value of N means the key is the external id alone. Any other value is read as a
            // comma-separated list of DTO field names.
            if (YORN.N.ToString() != limitEXTERNAL_RECEIPT_ID.VALUE)
            {
                var u = limitEXTERNAL_RECEIPT_ID.VALUE.Split(',').RemoveNull().Distinct().ToList();
                fieldNames.AddRange(u);
            }
            // EXTERNAL_RECEIPT_ID is put first when it is not listed. For example, the setting
            // "PO_ID,OWNER_ID" gives the fields EXTERNAL_RECEIPT_ID, PO_ID, OWNER_ID. If it is
            // already listed, it keeps its position.
            if (fieldNames.Count == 0 || !fieldNames.Contains(nameof(editDTO.EXTERNAL_RECEIPT_ID)))
            {
                fieldNames.Insert(0, nameof(editDTO.EXTERNAL_RECEIPT_ID));
            }
            return CommonMethod.GenerateUniqueKey(editDTO,fieldNames.ToArray());
        }

        /// <summary>
        /// Maps a step or action method name to the label shown with a failure. Unknown names,
        /// "Create" included, get the creation label.
        /// </summary>
        private string GetError(string stepName)
        {
            switch (stepName)
            {
                case "Arrival":
                    return "到货";
                case "Palletized":
                    return "码盘";
                case "Receiving":
                    return "收货";
                case "CreatePutawayTask":
                case "PutawayConfirm":
                    return "上架";
                default:
                    return "创建";
            }
        }

        /// <summary>
        /// Writes a failed-operation log entry. Any error while logging is written at debug level
        /// and swallowed, so it cannot replace the original failure.
        /// </summary>
        private void ReceiptFailedOperation(string receiptId, string name, string log, string operationpar)
        {
            try
            {
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                inboundCommonMethod.ReceiptOperationNew(receiptId, "BaseInfoService_000216",
                    name, log, operationpar, unity, UnitOfWork);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
        }


        /// <summary>
        /// 编辑入库单
        /// </summary>
        /// <param name="editDTOs"></param>
        public List<SyncResult> EditReceiptAsPossible(List<ReceiptEditDTO> editDTOs)
        {
            var result = new List<SyncResult>();
            if (editDTOs.Count == 0)
            {
                return result;
            }
            bool isAdd = false;
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var cacheParterData = unity.Resolve<CacheParterData>();
            var cacheSysSetting = unity.Resolve<CacheSysSetting>();
            var SettingService = unity.Resolve<InboundInfoService>();
            var owners = editDTOs.Where(n => !string.IsNullOrEmpty(n.OWNER_ID))
                .Select(s => s.OWNER_ID)
                .Distinct()
                .ToArray();

            var customerCodes = editDTOs.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID))
                .Select(r => r.CUSTOMER_ID)
                .Distinct()
                .ToArray();

            var vendorCodes = editDTOs.Where(n => !string.IsNullOrEmpty(n.VENDOR_ID))
                .Select(r => r.VENDOR_ID)
                .Distinct()
                .ToArray();

            var CarrierCodes = editDTOs.Where(n => !string.IsNullOrEmpty(n.CARRIER_ID))
                .Select(r => r.CARRIER_ID)
                .Distinct()
                .ToArray();

            var TransportModes = editDTOs.Where(n => !string.IsNullOrEmpty(n.TRANSPORT_MODE_GID))
                .Select(r => r.TRANSPORT_MODE_GID)
                .Distinct()
                .ToArray();

            // Owners and partner codes of all DTOs are registered in the caches in one pass, and
            // all receipts are loaded into relatedData before the loop.
            cacheOwnerInfo.AddOwners(owners, true);
            cacheParterData.RegisterCustomer(customerCodes);
            cacheParterData.RegisterVendor(vendorCodes);
            cacheParterData.RegisterCarrier(CarrierCodes);
            cacheParterData.RegisterTransport(TransportModes);

            relatedData.Fill(editDTOs.Select(n => n.RECEIPT_ID).ToList(), new List<receipt>(), new List<receipt_arrival>(),
                new List<receipt_trade_partner>(), new List<receipt_transport>(), new List<receipt_udf>());
            var service = unity.Resolve<IReceiptProcessService>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var udfMethod = unity.Resolve<UdfMethod>();
            service.SetRelatedData(relatedData);
         
            foreach (var editDTO in editDTOs.OrderBy(n => n.OWNER_ID))
            {
                try
                {
                    // Only header fields can be edited here. A DTO carrying any detail, equipment,
                    // serial or appointment lines is rejected.
                    if (editDTO.ReceiptDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check1"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.EquipmentDetailList != null && editDTO.EquipmentDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check2"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.SerialDetailList != null && editDTO.SerialDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check3"), editDTO.RECEIPT_ID));
                    }
                    if (editDTO.ReceiptAppointmentDetailList != null && editDTO.ReceiptAppointmentDetailList.Count > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptAppService_Check4"), editDTO.RECEIPT_ID));
                    }
                    // Edit, delete, close and cancel share the ReceiptProcessing lock name keyed
                    // by receipt id.
                    using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", editDTO.RECEIPT_ID))
                    {
                        qlock.SetWhId(CommonMethod.GetWhGid(unity));
                        qlock.Lock();
                        UnitOfWorkWrap.ProhibitCommit();
                        relatedData.Register(editDTO.RECEIPT_ID);
                        service.Init(editDTO.RECEIPT_ID);
                        service.Edit(editDTO);
                        // Read after Edit, so it holds the values the edit applied.
                        var originalOrder = relatedData.GetOrder();
                        service.UpdateReceipt();
                        inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, "InboundInfoService_000333", string.Empty, "InboundInfoService_000015", unity, this.UnitOfWork);

                        // When the caller's original external id or PO differs from the order's
                        // current one, the order's PO_ID and EXTERNAL_RECEIPT_ID are copied to
                        // every detail line of the receipt in one batch update.
                        if (editDTO.ORIGINAL_EXTERNAL_RECEIPT_ID != originalOrder.EXTERNAL_RECEIPT_ID ||
                            editDTO.ORIGINAL_PO_ID != originalOrder.PO_ID)
                        {
                            var query = new QueryModel();
                            query.Items.Add(new ConditionItem
                            {
                                Field = nameof(receipt_detail.RECEIPT_ID),
                                Value = originalOrder.RECEIPT_ID,
                            });
                            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
                            this.UnitOfWorkWrap.BatchUpdate<receipt_detail>(query, n => new receipt_detail
                            {
                                PO_ID = originalOrder.PO_ID,
                                EXTERNAL_RECEIPT_ID = originalOrder.EXTERNAL_RECEIPT_ID,
                                UPDATED_DATE = DateTime.Now,
                                UPDATED_BY = userId
                            });
                        }                        
                        AppServiceCommon.Commit(this, () =>
                        {
                            try
                            {
                                udfMethod.SaveUdfData(relatedData.GetOrder(), editDTO, UnitOfWork.DataContext);
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                            try
                            {
                                if (service.CompleteFunc != null)
                                {
                                    service.CompleteFunc();
                                }
                            }
                            catch(Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }
                            new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                            {
                                taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                            });              
                        });
                        // Success is reported once per call, without an id. Failures are listed
                        // per DTO.
                        if (!isAdd)
                        {
                            isAdd = true;
                            result.Add(new SyncResult
                            {
                                IS_OK = YORN.Y.ToString()
                            });
                        }
                    }                   
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        ERROR_MSG = ex.Message,
                        DATA = editDTO
                    });
                    LogEx.LogInfo("编译入库单失败,Request:" + JsonConvert.JsonSerializer(editDTO));//写日志
                    LogEx.LogInfo("编译入库单失败:" + JsonConvert.JsonSerializer(ex));//写日志
                }
            }
            return result;
        }
        #endregion

        #region 入库单删除接口
        /// <summary>
        /// 批量删除入库单
        /// </summary>
        /// <param name="receiptIds"></param> 
        /// <returns></returns>
        public List<SyncResult> BatchDeleteReceipt(List<string> receiptIds, BatchDeleteReceiptOptions options)
        {
            var results = new List<SyncResult>();
            if (receiptIds.Count == 0)
            {
                return results;
            }
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            relatedData.Fill(receiptIds, new List<receipt>());
            var service = unity.Resolve<IReceiptProcessService>();
            service.SetRelatedData(relatedData);
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            UnitOfWorkWrap.ProhibitCommit();
            // Every id is locked before any work, so the whole list is deleted under one lock and
            // saved by at most one commit.
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing"))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var receiptId in receiptIds)
                {
                    qlock.Init(receiptId);
                    qlock.Lock();
                }
                foreach (var receiptId in receiptIds)
                {
                    var syncResult =  new SyncResult
                    {
                        DATA_ID = receiptId,
                        IS_OK = YORN.Y.ToString(),
                    };
                    try
                    {
                        relatedData.Register(receiptId);
                        service.Init(receiptId);
                        service.WholeDelete();
                        relatedData.GetOrder();
                        inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty,
                            "InboundInfoService_000333", "{1} {2}", "InboundInfoService_000333,BaseInfoService_000310", unity, this.UnitOfWork, this.UnitOfWorkWrap);
                    }
                    catch (Exception ex)
                    {
                        syncResult.IS_OK = YORN.N.ToString();
                        syncResult.ERROR_MSG = ex.Message;
                        if (ex is BusinessException bex)
                        {
                            syncResult.ERROR_MSG_CODE = bex.MesssageCode;
                        }                       
                    }
                    // With SkipNotExistOrder, a failure carrying code IN000005 counts as success,
                    // so a missing receipt does not block the commit rule below.
                    if (options.SkipNotExistOrder && syncResult.IS_OK == YORN.N.ToString() && syncResult.ERROR_MSG_CODE == "IN000005")
                    {
                        syncResult.IS_OK = YORN.Y.ToString();
                    }

                    results.Add(syncResult);
                }
                // Nothing is committed when every delete failed.
                if (results.All(x => x.IS_OK == YORN.N.ToString()))
                {
                    return results;
                }
                // A commit needs every delete to succeed, unless AllowPartialDelete is set; then
                // one success is enough. Without that option, a mix of outcomes commits nothing,
                // yet the Y entries stay in the returned list.
                if (results.All(x => x.IS_OK == YORN.Y.ToString()) ||
                    (options.AllowPartialDelete && results.Any(x => x.IS_OK == YORN.Y.ToString())))
                {
                    AppServiceCommon.Commit(this, () =>
                    {
                        new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                        });
                    });
                }
            }
            return results;
        }


        /// <summary>
        /// 批量删除入库单
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteReceipt(List<string> receiptIds)
        {
            var results = new List<SyncResult>();
            if (receiptIds.Count == 0)
            {
                return results;
            }
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            var service = unity.Resolve<IReceiptProcessService>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            relatedData.Fill(receiptIds, new List<receipt>());
            bool isAdd = false;
            service.SetRelatedData(relatedData);
            UnitOfWorkWrap.ProhibitCommit();
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing"))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var receiptId in receiptIds)
                {
                    qlock.Init(receiptId);
                    qlock.Lock();
                }
                foreach (var receiptId in receiptIds)
                {
                    try
                    {
                        relatedData.Register(receiptId);
                        service.Init(receiptId);
                        service.WholeDelete();
                        relatedData.GetOrder();
                        inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, "InboundInfoService_000333", "{1} {2}", "InboundInfoService_000333,BaseInfoService_000310", unity, this.UnitOfWork, this.UnitOfWorkWrap);
                        if (!isAdd)
                        {
                            isAdd = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        results.Add(new SyncResult
                        {
                            IS_OK = YORN.N.ToString(),
                            ERROR_MSG = ex.Message
                        });
                    }
                }
                // Commits when at least one delete went through. Each failed receipt gets an N
                // entry without an id, and a single Y entry is added after the commit.
                if (isAdd)
                {
                    AppServiceCommon.Commit(this, () =>
                    {
                        new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                        });
                    });
                    results.Add(new SyncResult
                    {
                        IS_OK = YORN.Y.ToString()
                    });
                }
            }
            return results;
        }
        #endregion

        #region 入库单关闭接口
        /// <summary>
        /// 入库单整体关闭
        /// </summary>
        public void CloseReceipt(List<string> receiptIds, string closeReason = null, string remark = null)
        {
            // Every id is locked before any work, all closes share one commit, and there is no
            // per-receipt catch. One failure throws, and nothing is saved.
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing"))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var receiptId in receiptIds)
                {
                    qlock.Init(receiptId);
                    qlock.Lock();
                }
                var service = unity.Resolve<IReceiptProcessService>();
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                var relatedData = unity.Resolve<CacheReceiptRelatedData>();
                relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, null, new List<receipt_process_list>());
                UnitOfWorkWrap.ProhibitCommit();
                service.SetRelatedData(relatedData);
                foreach (var receiptId in receiptIds)
                {
                    relatedData.Register(receiptId);
                    service.Init(receiptId);
                    service.Close(closeReason, remark);
                    inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, "InboundInfoService_000333", "{1} {2}", "InboundInfoService_000333,BaseInfoService_000065", unity, this.UnitOfWork);
                }
                AppServiceCommon.Commit(this, () =>
                  {
                      unity.Resolve<IReceiptProcessService>();
                      new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                      {
                          taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                      });
                  });
            }           
        }

        /// <summary>
        /// 尽力批量关闭入库单
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        public List<SyncResult> CloseReceiptAsPossible(List<string> receiptIds)
        {
            var result = new List<SyncResult>();
            if (receiptIds.Count == 0)
            {
                return result;
            }
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, null, new List<receipt_process_list>());
            bool isAdd = false;
            foreach (var receiptId in receiptIds)
            {
                try
                {
                    // Calling the single-receipt overload with no line ids closes each receipt
                    // whole, under its own lock and commit. One failure does not undo the others.
                    this.CloseReceipt(receiptId, null);
                    if (!isAdd)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = YORN.Y.ToString(),
                        });
                        isAdd = true;
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 入库单明细关闭(部分)
        /// </summary>
        public void CloseReceipt(string receiptId, List<decimal> lineIds)
        {
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", receiptId))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                qlock.Lock();
                var relatedData = unity.Resolve<CacheReceiptRelatedData>();
                var service = unity.Resolve<IReceiptProcessService>();
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                service.SetRelatedData(relatedData);
                UnitOfWorkWrap.ProhibitCommit();
                relatedData.Register(receiptId);
                service.Init(receiptId);
                bool isWhole = true;
                // Null or empty line ids close the whole receipt. Otherwise the receipt is closed
                // whole when IsAllClosed reports true for these lines, and line by line when it
                // does not.
                if (lineIds != null && lineIds.Count > 0 && service != null)
                {
                    isWhole = service.CloseProcessor.IsAllClosed(receiptId, lineIds); //如果前面操作已经关闭了，则按单关闭
                }
                if (isWhole)
                {
                    service.Close(null, null);
                }
                else
                {
                    service.CloseDetail(lineIds);
                }
                // The log entry names a whole close or a line close, matching what ran.
                var res = isWhole ? "InboundInfoService_000333" : "InboundInfoService_000052";
                inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, res, "{1} {2}", res + ",BaseInfoService_000065", unity, this.UnitOfWork);
                AppServiceCommon.Commit(this, () =>
                {
                    new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                    });
                });
            }
        }
        #endregion

        #region 入库单取消接口
        public void CancelReceipt(List<string> receiptIds, ReceiptOptions options = null)
        {
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing"))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var receiptId in receiptIds)
                {
                    qlock.Init(receiptId);
                    qlock.Lock();
                }
                var service = unity.Resolve<IReceiptProcessService>();
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                var relatedData = unity.Resolve<CacheReceiptRelatedData>();
                relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, null, new List<receipt_process_list>());
                UnitOfWorkWrap.ProhibitCommit();
                service.SetRelatedData(relatedData);
                foreach (var receiptId in receiptIds)
                {
                    relatedData.Register(receiptId);
                    service.Init(receiptId);
                    service.Cancel(options);
                    inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, "InboundInfoService_000333", "{1} {2}", "InboundInfoService_000333,BaseInfoService_000066", unity, this.UnitOfWork);
                }
                // Commits directly rather than through AppServiceCommon, so the sends below run
                // only after the cancellations are saved.
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
                // Appointment cancellation and messages go out synchronously, after the commit and
                // still under the lock. The service is initialised again for each receipt. A
                // failure here throws even though the cancellations are already saved.
                foreach (var receiptId in receiptIds)
                {
                    service.Init(receiptId);
                    service.SendCancelAMSAppointment();
                    service.SendMessage();
                }
            }
        }

        /// <summary>
        /// 尽力批量取消入库单
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<SyncResult> CancelReceiptAsPossible(List<string> receiptIds, ReceiptOptions options = null)
        {
            var result = new List<SyncResult>();
            if (receiptIds.Count == 0)
            {
                return result;
            }
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            var service = unity.Resolve<IReceiptProcessService>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, null, new List<receipt_process_list>());
            bool isAdd = false;
            service.SetRelatedData(relatedData);
            foreach (var receiptId in receiptIds)
            {
                try
                {
                    // Each receipt takes its own lock and commit, so one failed cancel leaves the
                    // others saved.
                    using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", receiptId))
                    {
                        qlock.SetWhId(CommonMethod.GetWhGid(unity));
                        qlock.Lock();
                        UnitOfWorkWrap.ProhibitCommit();
                        relatedData.Register(receiptId);
                        service.Init(receiptId);
                        service.Cancel(options);
                        var order = relatedData.GetOrder();
                        var res = "InboundInfoService_000333";
                        inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, res, "{1} {2}", res + ",BaseInfoService_000066", unity, this.UnitOfWork);
                        AppServiceCommon.Commit(this, () =>
                        {
                            new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                            {
                                taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                            });
                        });
                    }
                    if (!isAdd)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = YORN.Y.ToString(),
                        });
                        isAdd = true;
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }

        #endregion

        #region 删除入库单明细
        /// <summary>
        /// 删除入库单明细
        /// </summary>
        /// <param name="receiptId"></param>
        public void DeleteReceiptDetail(string receiptId, List<decimal> lineIds)
        {
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", receiptId))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                qlock.Lock();
                var service = unity.Resolve<IReceiptProcessService>();
                var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                UnitOfWorkWrap.ProhibitCommit();
                var relatedData = unity.Resolve<CacheReceiptRelatedData>();
                relatedData.Register(receiptId);
                var details = relatedData.GetDetails(lineIds);
                var lots = relatedData.GetDetailLots(lineIds);
                var udfs = relatedData.GetDetailUdfs(lineIds);
                service.SetRelatedData(relatedData);
                service.Init(receiptId);
                // Lines are deleted one at a time from the details returned for the given ids.
                foreach (var detail in details)
                {
                    service.DeleteDetail(detail.LINE_ID);
                }
                // The header is updated after all line deletes, before the log entry and the
                // commit.
                service.UpdateReceipt();
                inboundCommonMethod.ReceiptOperationNew(service.ReceiptId, string.Empty, "InboundInfoService_000052", string.Empty, "InboundInfoService_000088", unity, this.UnitOfWork);
                AppServiceCommon.Commit(this, () =>
                  {
                      new TaskContextWithWh(this.unity).RunAsync(taskUnity =>
                      {
                          taskUnity.Resolve<IReceiptProcessService>().SendMessage();
                      });
                  });
            }
        }
        #endregion

        #region 入库单收货接口
        /// <summary>
        /// 尽量批量收货
        /// </summary>
        /// <param name="data"></param>
        /// <param name="skuLot"></param>
        /// <param name="lotInfos"></param>
        /// <param name="convertPackQuantity"></param>
        public void ReceivingAsPossible(
            List<ReceiptDetailHistoryEditDTO> data,
            LotAttributeDTO skuLot = null,
            Dictionary<decimal, LotAttributeInfo> lotInfos = null,
            bool convertPackQuantity = false,
            bool autoCommit = true)
        {
            var groupedReceipt = data.GroupBy(x => x.RECEIPT_ID);
            var orders = groupedReceipt
                .Select(x => new OrderDetailAction()
                {
                    OrderId = x.Key,
                    LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList()
                }).ToList();
            // One lock covers every receipt and line id in the call. It uses the Receiving name,
            // not ReceiptProcessing.
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", orders))
            {
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                qlock.Lock();
                var service = unity.Resolve<Processor.OrderProcessor.ReceivingProcessor>();
                var putawayProcessor = unity.Resolve<PutawayProcessor>();//批量收货时,集中处理上架
                service.SetIsAutoCommit(false);
                // A single lot attribute applies as a partial lot to all lines and takes
                // precedence over per-line lotInfos.
                if (skuLot != null)
                {
                    service.SetLotAttributeInfo(new LotAttributeInfo()
                    {
                        Lot = WmsAutoMapper.Mapper.Map<LotAttributeDTO, LotAttributeEditDTO>(skuLot),
                        OnlyPartLot = true,
                    });
                }
                else if (lotInfos != null && lotInfos.Any())
                {
                    service.SetLotAttributeInfo(lotInfos);
                }
                Dictionary<string, List<putaway_detail>> putaways = new Dictionary<string, List<putaway_detail>>();
                foreach (var group in groupedReceipt)
                {
                    // Options are set again for each receipt before its lines are processed.
                    service.SetOptions(new ReceiptOptions()
                    {
                        ConvertPackQuantity = convertPackQuantity
                    });
                    service.SetProcessData(group.ToList());
                    service.Exceute(group.Key);
                    putawayProcessor.SetProcessData(group.Key, false);
                    // Putaway details are built per receipt during processing. Their tasks are
                    // generated only after the commit below.
                    if (putawayProcessor.IsAutoCreatePutawayDetail)
                    {
                        var putaway = putawayProcessor.CreatePutaway(service.Data);
                        putaways.Add(group.Key, putaway);
                    }
                }
                // With autoCommit off, the caller commits. Putaway tasks are still generated here,
                // before that commit.
                if (autoCommit)
                {
                    AppServiceCommon.Commit(this, (Action)null);
                }
                foreach (var putaway in putaways)
                {
                    putawayProcessor.SetProcessData(putaway.Key, false);
                    putawayProcessor.AutoGeneratePutawayTask(putaway.Value);
                }
            }
        }
        #endregion 

        /// <summary>
        /// 设置公用的入库附加落库的处理
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(List<Action<CacheReceiptRelatedData>> additionalProcess)
        {
            // Replaces the list. It stays on this instance and runs for every receipt in later
            // CreateReceiptAsPossible calls.
            _additionalCommitBeforeProcess = additionalProcess;
        }
        public void SetAdditionalAfterProcess(List<Action<CacheReceiptRelatedData>> additionalProcess)
        {
            _additionalCommitAfterProcess = additionalProcess;
        }


        #region 入库单库区货位推荐(重排)接口
        /// <summary>
        /// 入库单库区货位重排
        /// 一般是先计算推荐货位，查看数据，再保存推荐结果
        /// 该代码会先保存，该方法的使用需考虑与AF状态的协调
        /// </summary>
        /// <param name="receiptId"></param>
        public void LocAppointment(string receiptId, List<ReceiptLocAppointmentQueryDTO> locAppointments)
        {
            try
            {
                var pdaOutLocmannaService = unity.Resolve<IReceiptLocAppointmentService>();
                // Locked under the LocAppointment name, separate from the ReceiptProcessing lock.
                using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("LocAppointment", receiptId))
                {
                    qlock.SetWhId(CommonMethod.GetWhGid(unity));
                    qlock.Lock();
                    UnitOfWorkWrap.ProhibitCommit();
                    pdaOutLocmannaService.Init(receiptId);
                    pdaOutLocmannaService.Appointment(locAppointments);
                    AppServiceCommon.Commit(this, (Action)null);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the receipt id and rethrown unchanged.
                LogExExt.LogFullException(receiptId + "货位预约失败:", ex);
                throw;
            }
        }
        #endregion

        #region Protected Function

        /// <summary>
        /// Defaults for batch inbound processing: no order sync during processing, with serial
        /// receiving and detail tracking on.
        /// </summary>
        protected ReceiptOptions InitOptions()
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var options = new ReceiptOptions
            {
                SyncUpdateOrder = false,
                IsSerialReceiving = true,
                TrackDetail = true
            };
            return options;
        }

        protected void InitProcess(InboundFlowAbstratorProcessor processor)
        {
            InitProcess(processor, InitOptions());
        }

        protected void InitProcess(InboundFlowAbstratorProcessor processor, ReceiptOptions options)
        {
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            processor.SetRelatedData(relatedData);
            processor.SetOptions(options);
            processor.SetIsAutoCommit(false);
            processor.SetIsUpdateOrder(false);
        }

        /// <summary>
        /// 入库异步处理尽可能执行
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="receiptId"></param>
        /// <param name="processDescr"></param>
        /// <param name="getProcessLineIdFunc"></param>
        /// <param name="processGroupFunc"></param>
        /// <param name="batchProcessFillAction"></param>
        /// <param name="batchProcessFunc"></param>
        /// <param name="processor"></param>
        /// <param name="isWholeOrderProcess"></param>
        /// <param name="isDetached"></param>
        /// <returns></returns>
        public List<SyncResult> ReceiptProcessAsPossible<T, T2>(string receiptId, string processDescr,
            Func<List<T2>> getProcessLineIdFunc,
            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction,
            Func<List<T>, decimal> batchProcessFunc,
            InboundFlowAbstratorProcessor processor,
            bool isWholeOrderProcess = false,
            bool isDetached = false)
        {
            var result = new List<SyncResult>();
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", receiptId))
            {
                // This expiry is read back as ExpireSecondTime. It is reused for the cached
                // description and as the time budget of the batch loops, so the loops stop once
                // that time has passed.
                qlock.SetExpireTime(1800000);
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                qlock.Lock();
                var cacheManager = unity.Resolve<CacheManagerEx>();
                // Records what is running on this receipt, keyed by the receipt id, for as long as
                // the lock lasts.
                cacheManager.Set(new string[] { "ReceiptProcessingDescr", receiptId }, processDescr, qlock.ExpireSecondTime);
                var processLineIds = getProcessLineIdFunc();
                // When no lines match, a single N entry is returned and nothing is processed. The
                // using block releases the lock.
                if (!processLineIds.Any())
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = YORN.N.ToString(),
                        DATA_ID = receiptId,
                        ERROR_MSG = C.R("ReceiptAppService_Check5")
                    });
                    return result;
                }
                // The processor is set to neither commit nor update the order itself. The order is
                // updated once at the end through UpdateReceipt, using the summed quantity.
                InitProcess(processor);
                dynamic processRes;
                if (isWholeOrderProcess)
                {
                    // Detached commit follows the caller's flag here. It is not reset after the
                    // whole-order run, unlike in the branch below.
                    UnitOfWorkWrap.SetDetachedCommitted(isDetached);//整单操作,先处理,处理为MODIFIED,如果有先前的操作需要手动先保存
                    processRes = BatchProcessWholeOrder<T, T2>(receiptId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, qlock.ExpireSecondTime);
                    result.AddRange(processRes.ProcessResult);
                }
                else
                {
                    // Detached commit turns on only above 200 lines: 200 lines keeps the normal
                    // mode, 201 switches it on. It is reset right after the batches.
                    UnitOfWorkWrap.SetDetachedCommitted(processLineIds.Count > 200);//掉包执行,按尽力,采用DETACHED状态(当数量大时出现超时?)
                    processRes = BatchProcess<T, T2>(receiptId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, qlock.ExpireSecondTime);
                    result.AddRange(processRes.ProcessResult);
                    UnitOfWorkWrap.ResetDetachedCommitted();
                }
                //批量处理整单完成,状态更新
                if (processRes.TotalQty > 0)
                {
                    // The header is updated only when some quantity was processed. With a zero
                    // total, no Y entry is added and the order is left as it was.
                    var orderResult = new SyncResult
                    {
                        IS_OK = YORN.Y.ToString(),
                        DATA_ID = receiptId,
                    };
                    result.Add(orderResult);
                    // If the header update fails, the Y entry above is turned into an N entry.
                    if (!UpdateReceipt(receiptId, processRes.TotalQty, processor))
                    {
                        orderResult.IS_OK = YORN.N.ToString();
                        orderResult.ERROR_MSG = "更新主单[" + receiptId + "]失败";
                        return result;
                    }
                }
                return result;
            }
        }

        //更新主单
        protected bool UpdateReceipt(string receiptId, decimal totalQty, InboundFlowAbstratorProcessor processor)
        {
            // Updates the header and saves it with its own commit. Any failure is logged as an
            // error and reported as false instead of being thrown.
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                processor.ResetToUpdateOrder(totalQty, true);
                processor.UpdateOrder(totalQty);
                AppServiceCommon.Commit(this, (Action)null);
            }
            catch (Exception e)
            {
                LogEx.LogError("更新主单[" + receiptId + "]失败:" + JsonConvert.JsonSerializer(e));//写日志
                return false;
            }
            return true;
        }

        #region 入库单转交管理


        /// <summary>
        /// Message passed to each batch commit. Falls back to the fixed manual-operation label when
        /// no description is cached for the receipt.
        /// </summary>
        protected static string GetConcurrencyMsg(string receiptId, CacheManagerEx cacheManager)
        {
            return C.R(string.Format(C.R("ReceiptAppService_Check6"), receiptId, C.R(cacheManager.Get<string>(new string[] { "ReceiptManualProcessingDescr", receiptId }) ?? "手工操作")));
        }

        #endregion

        //批量操作,数量过大可能会导致操作较慢,加大批操作数量与加快批操作速度会导出超出处理时间上限,此处要求每批操作数500,执行接口中10分钟时限
        protected dynamic BatchProcess<T, T2>(string receiptId, List<T2> processLineIds,
       Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
       Action<List<T>> batchProcessFillAction,
       Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            var result = new List<SyncResult>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;
            var checkConcurrencyMsg = GetConcurrencyMsg(receiptId, cacheManager);
            DateTime startTime = DateTime.Now;
            int maxProcessSize = 100;
            var groupedData = processGroupFunc(processLineIds);
            foreach (var group in groupedData)
            {
                bool isEnd = false;
                var lst = group.ToList();
                batchProcessFillAction(lst);
                BatchProcess<T> batchTool = new BatchProcess<T>(lst, maxProcessSize);//按具体情况控制每次事务提交量           
                while (!batchTool.IsProcessEnd)
                {
                    try
                    {
                        var processData = batchTool.GetProcessData();
                        using (var lockManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReceiptOperationDesc>("ReceiptManualProcessingDescr", receiptId))
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                            lockManager.SetOperatorDescr(cacheManager.Get<string>(new string[] { "ReceiptManualProcessingDescr", receiptId }));
                            // Before each batch this checks that no manual operation holds the
                            // receipt's manual-processing entry. The using block closes before the
                            // batch runs, so the check does not cover the batch itself.
                            lockManager.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);//在循环中,引用计数增加
                        }
                        UnitOfWorkWrap.ProhibitCommit();
                        var total = batchProcessFunc(processData);//业务分组处理                
                        AppServiceCommon.Commit(this, checkConcurrencyMsg);
                        totalQty += total;
                        // The time limit is checked only after a batch commits. Once the elapsed
                        // time passes the lock expiry, the remaining batches and groups are
                        // skipped, and the work done so far stays committed.
                        if (startTime.IsExpiredSecond(DateTime.Now, expireSecondTime))//失效限制,此处只能取消
                        {
                            isEnd = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // The failed batch's pending changes are dropped and the loop moves on to
                        // the next batch. Batches committed earlier stay saved, so one receipt can
                        // end up partly processed, with one N entry for each failed batch.
                        UnitOfWorkWrap.Reset();
                        result.Add(new SyncResult
                        {
                            IS_OK = YORN.N.ToString(),//不影响其它入库单操作
                            DATA_ID = receiptId,
                            ERROR_MSG = e.Message
                        });
                    }
                    if (isEnd)
                    {
                        break;
                    }
                }
                if (isEnd)
                {
                    break;
                }
            }
            return new { ProcessResult = result, TotalQty = totalQty };
        }

        //整单操作,都成功才成功,应该数据量控制在1000条以内
        protected dynamic BatchProcessWholeOrder<T, T2>(string receiptId, List<T2> processLineIds,
            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction,
            Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            var result = new List<SyncResult>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;
            var checkConcurrencyMsg = GetConcurrencyMsg(receiptId, cacheManager);
            DateTime startTime = DateTime.Now;
            int maxProcessSize = 100;
            var groupedData = processGroupFunc(processLineIds);
            foreach (var group in groupedData)
            {
                bool isEnd = false;
                var lst = group.ToList();
                batchProcessFillAction(lst);
                BatchProcess<T> batchTool = new BatchProcess<T>(lst, maxProcessSize);//按具体情况控制每次事务提交量           
                while (!batchTool.IsProcessEnd)
                {
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();
                        // Unlike BatchProcess, here the manual-processing check stays open while
                        // the batch runs and commits.
                        using (var lockManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<ReceiptOperationDesc>("ReceiptManualProcessingDescr", receiptId))
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                            lockManager.SetOperatorDescr(cacheManager.Get<string>(new string[] { "ReceiptManualProcessingDescr", receiptId }));
                            lockManager.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                            var total = batchProcessFunc(batchTool.GetProcessData());//业务分组处理
                            AppServiceCommon.Commit(this, checkConcurrencyMsg);
                            totalQty += total;
                        }
                        
                        if (startTime.IsExpiredSecond(DateTime.Now, expireSecondTime))//失效限制,此处只能取消
                        {
                            isEnd = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        UnitOfWorkWrap.Reset();
                        result.Add(new SyncResult
                        {
                            IS_OK = YORN.N.ToString(),//不影响其它入库单操作
                            DATA_ID = receiptId,
                            ERROR_MSG = e.Message
                        });
                        // A failed batch ends only the current group. Batches already committed
                        // stay saved and the error is recorded once. Because isEnd stays false,
                        // the outer loop still goes on to the next group.
                        break;//批量自动方法提供整体操作用,是一个订单一个处理
                    }
                    if (isEnd)
                    {
                        break;
                    }
                }
                if (isEnd)
                {
                    break;
                }
            }
            return new { ProcessResult = result, TotalQty = totalQty };
        }
        /// <summary>
        /// With null or empty lineIds, every row matching orderFilter is returned. The projected
        /// values are distinct.
        /// </summary>
        public List<T2> GetProcessLineIds<T, T2, T3>(Expression<Func<T, bool>> orderFilter,
            Expression<Func<T, T2>> selectFilter, List<T3> lineIds = null,
             QueryModel query = null) where T : class, new()
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var holder = crudRepository.GetQueryableByQuery(orderFilter);
            if (lineIds != null && lineIds.Any())
            {
                DefaultLambdaExpression<T> lambda = new DefaultLambdaExpression<T>();
                if (lineIds != null && lineIds.Count > 0)
                {
                    lambda.Contains("LINE_ID", lineIds.ToArray());
                }
                if (lambda.HasExpression())
                {
                    var exp = lambda.GetExpression();
                    holder = holder.Where(exp);//commited = false 很容易将查询条件加到db中
                }
            }
            if (query != null)
            {
                holder = holder.Where(query);
            }
            return holder.Select(selectFilter).Distinct().ToList();
        }


        #endregion

        #region 修复
        /// <summary>
        /// 入库单修复
        /// </summary>
        /// <param name="receiptId"></param>
        public void Repair(string receiptId)
        {
            // Locked under its own ReceiptRepair name, separate from ReceiptProcessing. It commits
            // directly, with no post-commit callback.
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptRepair", receiptId))
            {
                qlock.SetExpireTime(300000);
                qlock.SetWhId(CommonMethod.GetWhGid(unity));
                qlock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var service = unity.Resolve<IReceiptProcessService>();
                var relatedData = unity.Resolve<CacheReceiptRelatedData>();
                service.SetRelatedData(relatedData);
                service.Init(receiptId);
                service.Repair();
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }
        #endregion

        #region 入库单明细
        /// <summary>
        /// Sends the standard pre-create event for a detail line before the service call, then logs
        /// how many seconds that took.
        /// </summary>
        public void CreateReceiptDetailPreSendMessage(ReceiptDetailEditDTO receiptDetail)
        {
            //调用服务前消息
            DateTime start = DateTime.Now;
            //入库单明细创建
            var whConfigQuery = unity.Resolve<WHConfigQueryDTO>();
            var messageTool = unity.Resolve<MessageTool>();
            messageTool.RegisterStandardPreEventCode(StandardPreEventCode.IN_DETAIL_PRE_CREATE);
            messageTool.SendPreStandardBeginEventLog(receiptDetail, receiptDetail.RECEIPT_ID, 30);
            LogEx.LogInfo($"调用前[{StandardPreEventCode.IN_DETAIL_PRE_CREATE.GetDescription()}]执行耗时:{(DateTime.Now - start).TotalSeconds}");
        }

        #endregion
#if CANNOT_COMPILE // private, called nowhere; skuService.HandlingSkuCache is in the tree nowhere
        /// <summary>
        /// 更新入库单明细SKU主数据缓存（空库房保存入库单、库房转储入库单、转储预约单生成入库单时需调用）
        /// </summary>
        private void UpdateSkuMasterCache()
        {
            // Runs on its own task context, so a cache refresh failure does not affect the caller.
            new TaskContextWithWh(unity).RunAsync(taskUnity =>//异步任务，结果不会影响主线程
            {
                taskUnity.Resolve<skuService>().HandlingSkuCache();
            });
        }
#endif

#if CANNOT_COMPILE // private, called nowhere; skuService.HandlingLoadPlanSkuCache is in the tree nowhere
        /// <summary>
        /// 更新装车计划明细SKU主数据缓存（班组年底分配入库单、库房转储入库单、转储预约单生成入库单时需调用）
        /// </summary>
        private void UpdateLoadPlanSkuMasterCache()
        {
            new TaskContextWithWh(unity).RunAsync(taskUnity =>//异步任务，结果不会影响主线程
            {
                taskUnity.Resolve<skuService>().HandlingLoadPlanSkuCache();
            });
        }
#endif

        /// <summary>
        /// 推送先进先出导出MES合格品告警信息队列
        /// </summary>
        private void CalcuateReceiptMESTask()
        {
            //入库单相关操作需要增加先进先出导出队列推送
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<IMQProducerService>().CalcuateReceiptMES();
            });
        }

#if CANNOT_COMPILE // private, called nowhere; IReceiptProcessService.CalcuateReceiptClose is in the tree nowhere
        /// <summary>
        /// 推送计算收货单自动关闭时间队列
        /// </summary>
        private void CalcuateReceiptCloseTask()
        {
            //收货单相关操作需要增加收货单关闭时间队列
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<IReceiptProcessService>().CalcuateReceiptClose();
            });
        }
#endif

        /// <summary>
        /// 入库单更新先进先出告警信息队列,推送先进先出告警信息SC到AGVMQMES系统队列
        /// </summary>
        private void UpdateReceiptMESTask()
        {
            //入库单相关操作需要增加先进先出告警信息SC到AGVMQMES系统队列
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<IMQProducerService>().UpdateReceiptMES();
            });
        }

        /// <summary>
        /// 入库单导出mes开批生产单队列
        /// </summary>
        private void SendReceiptTask()
        {
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<IMQProducerService>().ReceiptExportTask();
            });
        }
    }
}
