using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Dapper;
using DocumentFormat.OpenXml.Office2010.Excel;
using LinqKit;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWork.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Permission;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.API.Common;
using SCM.WMS7.DTO.Api.Config;
using SCM.WMS7.DTO.API.MtoDTO;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.DbQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.Service.Common.rtConfig;
using SCM.WMS7.Service.ConvertValue;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Tools;
using ValueConvert;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OptionsProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.HelpTools;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        private readonly NextNumGenService _nextNumberGenService;
        private CrudRepository<import_setting> _importSettingCrud;
        private CrudRepository<import_setting_detail> _importSettingDetailCrud;
        private ReceivingProcessor _receivingProcessor;
        private InboundFunction _inboundFunction;
        private InboundCommonMethod _inboundConmmonMethod;
        private CacheOwnerInfo cacheOwnerInfo;
        private SCM.WMS7.Service.Common.UdfMethod _udfmethod;
        public Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>> DetailDataDefatltSettings { get; set; }

        /// <summary>The work context (the field `unity` the pieces read) and the services its fields hold, from the container.</summary>
        public InboundInfoService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this._crud = unity.Resolve<CrudRepositoryBase>();
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            this._receivingProcessor = unity.Resolve<ReceivingProcessor>();
            this._inboundFunction = unity.Resolve<InboundFunction>();
            this._inboundConmmonMethod = unity.Resolve<InboundCommonMethod>();
            this._udfmethod = unity.Resolve<SCM.WMS7.Service.Common.UdfMethod>();
        }
        #region 质检相关
        /// <summary>
        /// 质检操作一些数据
        /// </summary>
        private QcOptions qcOptions;
        
        private List<qc_detail_history> qcDetailHistory;
        private qc_detail_history qcHistory;

        /// <summary>
        ///  质检保存后的附加操作处理器
        /// </summary>
        private IRequestProcessor<qc_detail_history> qcHistorySaveAdditionalProcess;

        /// <summary>
        /// 质检确认后的附加操作处理器
        /// </summary>
        private IRequestProcessor<qc_detail_history> qcConfirmAdditionalProcess;


        /// <summary>
        /// 设置质检操作必要的参数
        /// </summary>
        /// <param name="options"></param>
        public void SetQcOptions(QcOptions options)
        {
            qcOptions = options;
        }
        #endregion

        #region 上架操作相关

        /// <summary>
        /// 上架暂存参数
        /// </summary>
        private PtOptions ptOptions;

        private dynamic RpSettingControl;

        #endregion

        #region 生成收货单相关
        /// <summary>
        /// 创建收货单需要的参数
        /// </summary>
        public OperateInfo CreateOperateInfo { get; set; }

        /// <summary>
        /// SKU计数方式
        /// </summary>
        public bool SkuCountByDetails { get; set; }


        private InvKey receivingInfo = null;

        #endregion

        #region 批属性编辑相关
        /// <summary>
        /// 备份初始批属性的
        /// </summary>
        private LotAttributeEditDTO _lotAttributeInfo = null;
        #endregion
        /// <summary>
        /// 退货收货单号
        /// </summary>
        protected string receiptId;

        /// <summary>
        /// 退货收货明细行号
        /// </summary>
        protected List<decimal> lineIds;
        /// <summary>
        /// 到货数量
        /// </summary>
        protected decimal ArrivalQty;

        private bool _isConvertValue;
        private string _cancelBy;
        private string _recevingLoc;
        private IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess;
        private IGenerateRecevingOptionsProcess generateRecevingOptionsProcess;

        
     public   void AutoFillModelData<T>(T oraModel,IWmsWorkContext _unity = null)
        {

            // With no context passed, the service's own context is used before filling.
            if (_unity == null)
            {
                _unity = unity;
            }
            // The shared fill runs first, using CreateOperateInfo, and the base fill runs after
            // it, so the base fill sees the values already set.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true, this.CreateOperateInfo);
            base.AutoFillModelData(oraModel);




        }

        /// <summary>
        /// Deletes QC orders that are still new and not system-created, clears the generated-QC
        /// flags on their receipts, receipt lines, receipt line history and flagged putaway task
        /// lines, and throws one BusinessException listing the refused orders.
        /// </summary>
        public void DeleteQc(List<object[]> keyValues)
        {
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer();
            CrudRepository<qc> qcCrud = unityContainer.Resolve<CrudRepository<qc>>();
            CrudRepository<qc_detail> qcDetailcrud = unityContainer.Resolve<CrudRepository<qc_detail>>();
            CrudRepository<qc_detail_history> qcHistoryCrud = unityContainer.Resolve<CrudRepository<qc_detail_history>>();
            CrudRepository<receipt> receiptcrud = unityContainer.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail> receiptDetailcrud = unityContainer.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<receipt_detail_history> receiptDetailHistorycrud = unityContainer.Resolve<CrudRepository<receipt_detail_history>>();      
            CrudRepositoryBase _crud = unityContainer.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            InboundCommonMethod inboundConmmonMethod = unityContainer.Resolve<InboundCommonMethod>();
            List<string> ids = new List<string>();
            List<string> receiptids = new List<string>();
            string err = string.Empty;
            var user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            foreach (object[] key in keyValues)
            {
                string itemErr = string.Empty;
                // Each key is looked up by its full primary key. The status check below reads the
                // result directly.
                var item = qcCrud.GetByID(key);
                if (!item.QC_STATUS_SC.Equals(QcStatus.New))
                {
                    itemErr = item.QC_ID + C.R("InboundInfoService_000253");
                }
                // A system-created order is refused even when it is still new. This message
                // replaces the status message when both apply, so each item adds at most one
                // message to err.
                if (item.IS_SYS_CREATED != null && item.IS_SYS_CREATED.Equals("Y"))
                {
                    itemErr = item.QC_ID + C.R("InboundInfoService_000254"); 
                }
                if (string.IsNullOrEmpty(itemErr))
                {
                    // The first key value is taken as the QC id. The same receipt id can be added
                    // more than once when several accepted orders share a receipt; Contains in the
                    // later queries still matches it.
                    ids.Add(key[0].ToString());
                    receiptids.Add(item.RECEIPT_ID);
                }
                else
                {
                    err += itemErr;
                }          
                // The deletion event is logged for every key read, including those refused above.
                // It runs in its own scoped task with the user and session captured before the
                // loop.
                ScopedTask.Run((taskUnity) =>
                {
                    //日志记录
                    MessageTool.SaveEventLog("WMS", C.R("质检单删除"), JsonConvert.JsonSerializer(CommonMethod.MapData<qc, QcEditDTO>(item, new QcEditDTO(), null, "", false, false, true, false), false), user, userssid);

                });
            }
            // History rows are removed first, then detail lines, then the header, all matched on
            // the QC ids collected for accepted keys. An empty id list matches no rows.
            qcHistoryCrud.Delete(d => ids.Contains(d.QC_ID));
            qcDetailcrud.Delete(d => ids.Contains(d.QC_ID));
            qcCrud.Delete(d => ids.Contains(d.QC_ID));
            foreach (var item in receiptDetailHistorycrud.GetByQuery(d => receiptids.Contains(d.RECEIPT_ID)))
            {
                item.IS_GENERATE_QC = "N";
            }
            foreach (var item in receiptDetailcrud.GetByQuery(d => receiptids.Contains(d.RECEIPT_ID)))
            {
                item.IS_GENERATE_QC = "N";
            }

            // Only putaway task lines still flagged "Y" are loaded. Receipt lines and history are
            // reset for the whole receipt, whatever their current flag.
            foreach (var item in _crud.GetByQuery<putaway_task_detail>(d => receiptids.Contains(d.RECEIPT_ID) && d.IS_GENERATE_QC == "Y"))
            {
                item.IS_GENERATE_QC = "N";
            }

            foreach (var item in receiptcrud.GetByQuery(d => receiptids.Contains(d.RECEIPT_ID)))
            {
                item.IS_GENERATE_QC = "N";
                // One receipt operation record is written per receipt reloaded here, in the same
                // unit of work as the flag reset.
                inboundConmmonMethod
                                .ReceiptOperationNew(item.RECEIPT_ID, string.Empty, "InboundInfoService_000210", string.Empty, "InboundInfoService_000256", unityContainer,
                                    unitOfWork);
            }

            // One commit covers the deletions and all flag resets, so nothing is written unless
            // every step before it ran. Refused items are reported only after this commit, so the
            // accepted ones stay deleted even when the call ends in an exception.
            unitOfWork.Commit();
            if (!string.IsNullOrEmpty(err))
            {
                throw new BusinessException(err);
            }
        }

        /// <summary>
        /// 质检明细删除
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteQcDetail(List<object[]> keyValues)
        {
            IWmsWorkContext unityContainer = UnityTool.GetUnityContainer();
            CrudRepository<qc_detail> qcDetailcrud = unityContainer.Resolve<CrudRepository<qc_detail>>();
            CrudRepository<qc_detail_history> qcHistoryCrud = unityContainer.Resolve<CrudRepository<qc_detail_history>>();
            CrudRepository<receipt_detail_history> receiptDetailHistorycrud = unityContainer.Resolve<CrudRepository<receipt_detail_history>>();
            CrudRepositoryBase _crud = unityContainer.Resolve<CrudRepositoryBase>();
            InboundFunction _inboundFunction = unityContainer.Resolve<InboundFunction>();
            UnitOfWork<scmwmsContext> unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            List<decimal> lineids = new List<decimal>();
            List<string> receivedids = new List<string>();
            List<string> qcids = new List<string>();
            string qcid = string.Empty;
            string err = string.Empty;
            foreach (object[] key in keyValues)
            {
                string itemErr = string.Empty;
                var item = qcDetailcrud.GetByID(key);
                if (!item.QC_STATUS_SC.Equals(QcStatus.New))
                {
                    itemErr = item.QC_ID + C.R("InboundInfoService_000253");
                }
                if (item.IS_SYS_CREATED != null && item.IS_SYS_CREATED.Equals("Y"))
                {
                    itemErr = item.QC_ID + C.R("InboundInfoService_000254");
                }
                if (string.IsNullOrEmpty(itemErr))
                {
                    // The second key value is the line id. The QC id is taken from the first value
                    // and kept beside each line id, so the deletes below match each line to its own
                    // QC order.
                    lineids.Add(Convert.ToDecimal(key[1]));
                    qcid = key[0].ToString();
                    qcids.Add(qcid);
                    receivedids.Add(item.RECEIVED_ID);
                }
                else
                {
                    err += itemErr;
                }
            }
            // When no key was accepted, nothing is deleted and only the collected errors are
            // thrown.
            if (!string.IsNullOrEmpty(qcid))
            {
                // QC_LINE_ID is cast to decimal so it can be compared with the line ids collected
                // from the keys.
                foreach (string id in qcids.Distinct().ToList())
                {
                    List<decimal> idLines = lineids.Where((l, i) => qcids[i] == id).ToList();
                    qcHistoryCrud.Delete(d => d.QC_ID.Equals(id) && idLines.Contains((decimal)d.QC_LINE_ID));
                    qcDetailcrud.Delete(d => d.QC_ID.Equals(id) && idLines.Contains(d.LINE_ID));
                }
                // Flags are reset only on history rows and putaway task lines whose GUID matches
                // the RECEIVED_ID of the deleted lines. The receipt header and receipt_detail are
                // not touched here.
                foreach (var item in receiptDetailHistorycrud.GetByQuery(d => receivedids.Contains(d.GUID)))
                {
                    item.IS_GENERATE_QC = "N";
                }
                foreach (var item in _crud.GetByQuery<putaway_task_detail>(d => receivedids.Contains(d.GUID)))
                {
                    item.IS_GENERATE_QC = "N";
                }
                // The receipt id is read from a line still left on the order after the delete. The
                // operation log runs only when such a line remains; the commit always runs.
                foreach (string id in qcids.Distinct().ToList())
                {
                    var queryResult = qcDetailcrud.GetByQuery(n => n.QC_ID.Equals(id)).FirstOrDefault();
                    if (null != queryResult)
                    {
                        unityContainer.Resolve<InboundCommonMethod>()
                           .ReceiptOperationNew(queryResult.RECEIPT_ID, string.Empty, "InboundInfoService_000210", string.Empty, "InboundInfoService_000257", unityContainer,
                               unitOfWork);
                    }
                }
                unitOfWork.Commit();
                // Messages returned by UpdateQcStatus are appended to the refusal list and raised
                // with it.
                foreach (string id in qcids.Distinct().ToList())
                {
                    err += _inboundFunction.UpdateQcStatus(id);
                }
            }
            if (!string.IsNullOrEmpty(err))
            {
                throw new BusinessException(err);
            }
        }

        /// <summary>
        /// 收货单操作记录: writes one operation row of the receipt (name, log template and the
        /// parameters that fill it) in the warehouse of wh, the session's when null, and saves it at
        /// once. An empty status takes the default of InboundCommonMethod.ReceiptOperationNew.
        /// </summary>
        public void ReceiptOperationNew(string receiptid, string operationname, string operationlog, string operationpar, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, string operationstatus = null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unity.Resolve<InboundCommonMethod>().ReceiptOperationNew(receiptid, operationstatus, operationname, operationlog, operationpar, unity, unitOfWork);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 批量更新码盘明细: the given receipt_detail_lpn rows (changed by the caller) are saved in the
        /// context's unit of work and committed
        /// </summary>
        public void BatchUpdateReceiptDetailLpn(IWmsWorkContext unity, List<receipt_detail_lpn> receiptDetailLpns)
        {
            var repository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            foreach (var detailLpn in receiptDetailLpns)
            {
                base.AutoFillModelData(detailLpn, true);
                repository.Update(detailLpn);
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// 收货单操作记录 (operation name and log text, no status) in the warehouse of wh, the
        /// session's when null, saved at once (InboundCommonMethod.ReceiptOperation writes the row).
        /// </summary>
        public void ReceiptOperation(string receiptId, string operationName, string operationLog, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unity.Resolve<InboundCommonMethod>().ReceiptOperation(receiptId, null, operationName, operationLog, unity, unitOfWork);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Deletes the receipt lines (each key: receipt id, line id) with their pallet, udf and lot
        /// rows in the work context's unit of work; the caller commits.
        /// </summary>
        public void DeleteReceiptDetail(List<object[]> keyValues, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            foreach (var key in keyValues)
            {
                var receiptId = Convert.ToString(key[0]);
                var lineId = Convert.ToDecimal(key[1]);
                crud.Delete<receipt_detail_lpn>(n => n.RECEIPT_ID == receiptId && n.RECEIPT_LINE_ID == lineId);
                crud.Delete<receipt_detail_udf>(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineId);
                crud.Delete<receipt_detail_lot>(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineId);
                crud.Delete<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineId);
            }
        }

        /// <summary>
        /// Saves imported serials (ImportInvSerialDTO rows) as inv_serial records of the session's
        /// warehouse and commits; a row that fails is returned as [row, message] and not saved.
        /// </summary>
        public List<object> SaveInvSerial(List<object> objectList)
        {
            var unity = UnityTool.GetUnityContainer();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var errors = new List<object>();
            foreach (ImportInvSerialDTO dto in objectList)
            {
                try
                {
                    var entity = CommonMethod.MapData(dto, new inv_serial());
                    AutoFillModelData(entity);
                    crud.Insert(entity);
                }
                catch (Exception ex)
                {
                    errors.Add(new List<object> { dto, ex.Message });
                }
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            return errors;
        }

        /// <summary>
        /// Rejects pallet lines that put two SKUs on one pallet which are mutually exclusive for
        /// palletizing (SkuPalletizedMutexService), before the lines are saved.
        /// </summary>
        private void CheckPalletizedSkuMutex(IWmsWorkContext unity, List<receipt_detail_lpn> lpnLines)
        {
            var mutexService = unity.Resolve<Common.SkuMutex.SkuPalletizedMutexService>();
            var skuIds = lpnLines.Select(n => n.SKU_ID).Distinct().ToList();
            foreach (var sku in lpnLines.Select(n => new { OwnerId = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, n.SKU_ID }).Distinct())
            {
                mutexService.InitSku(sku.OwnerId, sku.SKU_ID);
                var mutexSkuId = mutexService.HasMutexSku ? skuIds.FirstOrDefault(s => s != sku.SKU_ID && mutexService.MutexSkuIds.Contains(s)) : null;
                if (mutexSkuId != null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_001093"), sku.SKU_ID, mutexSkuId));
                }
            }
        }

        /// <summary>
        /// 生成上架任务: putaway tasks for the receipt's given putaway lines by the putaway strategy
        /// (InboundFunction.GeneratePutawayTask), saved at once; each generated task's target
        /// location goes to the suggest-location process set by SetPutawayDetailSuggestLocProcess,
        /// when one is set. Lines that get no task are reported in a BusinessException.
        /// </summary>
        public void CreateTasks(IWmsWorkContext unity, string receiptId, List<putaway_detail> details)
        {
            var putawayTaskInfo = new PutawayTaskInfo
            {
                UnityContainer = unity,
                WH = CommonMethod.GetWh(unity),
                PutawayDetailList = details,
                GenerateType = "putaway_task_detail",
                IsGenerateTask = true,
                Receipt_Id = receiptId,
                PutawayTaskList = new List<putaway_task_detail>()
            };
            var results = unity.Resolve<InboundFunction>().GeneratePutawayTask(putawayTaskInfo);
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
            foreach (var task in putawayTaskInfo.PutawayTaskList)
            {
                var detail = details.FirstOrDefault(d => d.RECEIPT_ID == task.RECEIPT_ID && d.LINE_ID == task.PT_LINE_ID);
                if (detail != null)
                {
                    putawayDetailSuggestLocProcess?.Exceute(detail, task.TO_LOC);
                }
            }
            if (results.Any(n => n.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(";", results.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG)));
            }
        }

        /// <summary>
        /// The receipt ids of the external receipt numbers, given comma-separated.
        /// </summary>
        public List<string> GetIdByExtID(IWmsWorkContext unity, string externalIds)
        {
            var ids = externalIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            return unity.Resolve<CrudRepositoryBase>().GetByQuery<receipt>(q => ids.Contains(q.EXTERNAL_RECEIPT_ID)).Select(s => s.RECEIPT_ID).ToList();
        }

        /// <summary>
        /// 判断sku是不是停用了: throws for the first of the skus (of the owner, of any owner when it
        /// is empty) that is switched off, in the session's warehouse.
        /// </summary>
        public void CheckSkuStatesEnabel(List<string> skuIds, string ownerId)
        {
            var query = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>().GetQueryableByQuery<sku>(s => skuIds.Contains(s.SKU_ID) && s.IS_ACTIVE == "N");
            if (!string.IsNullOrEmpty(ownerId))
            {
                query = query.Where(s => s.OWNER_ID == ownerId);
            }
            var disabled = query.FirstOrDefault();
            if (disabled != null)
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + disabled.OWNER_ID + C.R("VAS_000027") + disabled.SKU_ID + C.R("CustomizationWebApiService_000167"));
            }
        }

        /// <summary>
        /// Checks that a pre-receipt QC may still be worked on (InboundFunction.CheckPrecQcLock).
        /// </summary>
        public void CheckPrecQcLock(string qcid, IWmsWorkContext unity)
        {
            unity.Resolve<InboundFunction>().CheckPrecQcLock(qcid, unity);
        }

        /// <summary>
        /// Recounts SKU_COUNT of the receipt, the number of distinct SKUs on its lines. Saved at once
        /// unless the caller passes its own unit of work, which it then commits itself.
        /// </summary>
        public void UpdateReceiptSkuCount(string receiptId, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork = null)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var receiptModel = repo.GetByID<receipt>(receiptId);
            if (receiptModel == null)
            {
                return;
            }
            receiptModel.SKU_COUNT = repo.GetQueryableByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptId).Select(s => s.SKU_ID).Distinct().Count();
            repo.Update(receiptModel);
            if (unitOfWork == null)
            {
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            }
        }

        /// <summary>
        /// 库存操作日志: writes an inventory operation record (operation name and text) in the
        /// warehouse whose id is given, and saves it at once (InvCommonMethod.InventoryOperation
        /// writes the same row).
        /// </summary>
        public void InventoryOperationRecord(string whId, string operationName, string operationLog)
        {
            var unity = UnityTool.GetUnityContainer(whId);
            var loginUser = UserContext.GetLoginUser();
            var log = "【" + operationName + "】" + operationLog;
            unity.Resolve<CrudRepository<inventory_operation>>().Insert(new inventory_operation
            {
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = loginUser.UserID,
                OPERATION_USER_NAME = loginUser.UserName,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = C.R("Processor_BillingVoucher_000011"),
                OPERATION_NAME = operationName,
                OPERATION_LOG = log.Length > 200 ? log.Substring(0, 200) : log,
                WH_ID = whId
            });
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// 收货后自动执行下个流程: runs the step that follows receiving (the receiving processor's
        /// NextAutoExecFlow) for the received history rows: Qc creates the receiving QC, Putaway
        /// creates the putaway lines and returns them for their tasks. The caller creates the
        /// putaway QC (isReceiptPtqc) itself, after the tasks.
        /// </summary>
        private List<putaway_detail> AutoExecuteNextFlowAfterReceiving(IWmsWorkContext unity, UnitOfWork<scmwmsContext> uow, string receiptId, int nextFlow, InboundFunction function, List<receipt_detail_history> historyList, string isReceiptPtqc)
        {
            if (historyList == null || historyList.Count == 0)
            {
                return new List<putaway_detail>();
            }
            if (nextFlow == ReceiptStep.Qc)
            {
                function.CreateReceivingQc(historyList, unity);
                return new List<putaway_detail>();
            }
            if (nextFlow == ReceiptStep.Putaway)
            {
                return function.CreatePutaway(historyList, unity, uow);
            }
            return new List<putaway_detail>();
        }

        /// <summary>
        /// 组托明细行: palletizes one group of receipt lines (a List&lt;object&gt; of receipt_detail
        /// from MultiTask.SplitInputObjects) by the palletizing rules in a scope of its own and saves
        /// it, as ReceiptPalletizedAppService.AutoPalletizedAsPossible does for a group.
        /// </summary>
        private void PalletizedLines(object lines)
        {
            var details = ((List<object>)lines).Cast<receipt_detail>().ToList();
            if (details.Count == 0)
            {
                return;
            }
            using (var scope = UnityTool.GetCreateChildContainer())
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();
                var receiptId = details[0].RECEIPT_ID;
                var lineIds = details.Select(d => d.LINE_ID).ToList();
                var relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
                relatedData.Register(receiptId, d => lineIds.Contains(d.LINE_ID));
                var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PalletizedProcessor>();
                processor.SetIsAutoCommit(false);
                processor.SetRelatedData(relatedData);
                processor.SetProcessDetailData(relatedData.GetDetails(lineIds));
                processor.SetIsUpdateOrder(false);
                processor.Exceute(receiptId);
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
            }
        }

        /// <summary>
        /// 拆分上架任务: splits qty off the task into a new task (a copy with a new GUID, same
        /// location) and keeps the rest on the task; the task's booked stock moves with it (reversed
        /// on the task, added on the new one), as MoveTask does for a partial move. The caller saves.
        /// putawayDetail is the putaway line both tasks belong to.
        /// </summary>
        public putaway_task_detail SplitPutawayTask(putaway_detail putawayDetail, putaway_task_detail task, decimal? splitQty)
        {
            var qty = splitQty.GetValueOrDefault();
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var uowWrap = unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            var invTrans = unity.Resolve<InvTransRecord>();
            invTrans.ExecuteSpInventory(uow, task, "putaway_task_detail", "N", InvOperationType.PutawayTask, (-1) * qty, null, true, uowWrap.ExecuteSql, null);
            var newTask = CopyTask(task, unity);
            newTask.PUTAWAY_QTY = qty;
            task.PUTAWAY_QTY = CommonMethod.GetDecReduce(task.PUTAWAY_QTY, qty);
            unity.Resolve<CrudRepositoryBase>().Insert(newTask);
            invTrans.ExecuteSpInventory(uow, newTask, "putaway_task_detail", "Y", InvOperationType.PutawayTask, qty, null, true, uowWrap.ExecuteSql, null);
            return newTask;
        }

        /// <summary>
        /// A new task (not saved) for the task's quantity at the confirmed location and, when one
        /// is given, target pallet: the task copied with a new GUID.
        /// </summary>
        public putaway_task_detail BuildNewTask(putaway_task_detail task, string loc, string toLpnId)
        {
            var newTask = CopyTask(task, UnityTool.GetUnityContainer());
            newTask.TO_LOC = loc;
            newTask.TO_LPN_LOC = loc;
            newTask.SUGGEST_LOC = loc;
            if (!string.IsNullOrEmpty(toLpnId))
            {
                newTask.TO_LPN_ID = toLpnId;
            }
            return newTask;
        }

        /// <summary>
        /// 重建上架任务: the putaway line's task is replaced by the rebuilt one (BuildNewTask): the
        /// old task's booked stock is reversed and the task deleted, the new one inserted and its
        /// stock booked at its location, as MoveTask moves a task. The caller saves.
        /// </summary>
        public void ReCreatedPutawayDetailTask(putaway_detail putawayDetail, putaway_task_detail oldTask, putaway_task_detail newTask)
        {
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var uowWrap = unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            var crudRepo = unity.Resolve<CrudRepositoryBase>();
            var invTrans = unity.Resolve<InvTransRecord>();
            invTrans.ExecuteSpInventory(uow, oldTask, "putaway_task_detail", "N", InvOperationType.PutawayTask, (-1) * oldTask.PUTAWAY_QTY.GetValueOrDefault(), null, true, uowWrap.ExecuteSql, null);
            crudRepo.Delete(oldTask);
            crudRepo.Insert(newTask);
            invTrans.ExecuteSpInventory(uow, newTask, "putaway_task_detail", "Y", InvOperationType.PutawayTask, newTask.PUTAWAY_QTY.GetValueOrDefault(), null, true, uowWrap.ExecuteSql, null);
        }

        /// <summary>A copy of the task with a new GUID and fresh audit fields.</summary>
        private static putaway_task_detail CopyTask(putaway_task_detail task, IWmsWorkContext unity)
        {
            var newTask = new putaway_task_detail();
            SCM.WMS7.DTO.AutoMapper.Extend(newTask, task);
            CommonMethod.ClearInDtoUserInfo(newTask);
            newTask.GUID = CommonMethod.GenerateGUID();
            CommonMethod.AutoFillModelData(newTask, unity);
            return newTask;
        }

        /// <summary>
        /// 小批量分配 of one receipt's lines: each line that has received goods is distributed to the
        /// open orders by its owner's distribute rule (owner.DISTRIBUTE_RULE_ID, the rule
        /// InvDistributeService takes when none is given) through DistributeService.ConfirmOnly with
        /// its received quantity, as the distribute-on-receiving step of BaseInfoService does; each
        /// line in its own transaction, one result per line.
        /// </summary>
        public List<SyncResult> DistributeOnly(List<receipt_detail> details, IWmsWorkContext unity)
        {
            var result = new List<SyncResult>();
            var work = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var distributeService = unity.Resolve<DistributeService>();
            foreach (var detail in details.Where(d => d.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || d.RECEIPT_STATUS_SC == ReceiptStatus.Received))
            {
                var syncResult = new SyncResult { WH_ID = "", DATA_ID = detail.RECEIPT_ID, DATA_LINE_ID = detail.LINE_ID.ToString(), IS_OK = "Y" };
                using (var transaction = work.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var ownerModel = crud.GetByID<owner>(detail.OWNER_ID);
                        distributeService.RegisterRule(ownerModel?.DISTRIBUTE_RULE_ID);
                        distributeService.Init(detail, detail.RECEIVED_QTY.GetValueOrDefault());
                        distributeService.ConfirmOnly();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        syncResult.IS_OK = "N";
                        syncResult.ERROR_MSG = ex.Message;
                    }
                }
                result.Add(syncResult);
            }
            return result;
        }

        /// <summary>
        /// 创建收货质检: the receiving QC of each given receipt (InboundFunction.CreateReceivingQc),
        /// saved after each; returns the messages it gives, empty when there are none.
        /// </summary>
        public string CreateReceiptQc(List<string> receiptIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var function = unity.Resolve<InboundFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var message = string.Empty;
            foreach (var receiptId in receiptIds)
            {
                message += function.CreateReceivingQc(receiptId, unity);
                unitOfWork.Commit();
            }
            return message;
        }

        /// <summary>
        /// Deletes the receipt lines (each key: receipt id, line id) in the session's warehouse and
        /// saves at once.
        /// </summary>
        public void DeleteReceiptDetail(List<object[]> keyValues)
        {
            var unity = UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            DeleteReceiptDetail(keyValues, unity, unitOfWork);
            unitOfWork.Commit();
        }

        /// <summary>
        /// Totals the receipt's pallet rows onto its equipment lines: each key "{LINE_ID}-{EQUIPMENT_NO}"
        /// (RDL_UDF6 of receipt_detail_lpn) gives its receipt_equipment_detail line TOTAL_PACKAGE = the
        /// summed QTY of the rows carrying it, as the shipping side totals its picks per equipment line;
        /// commits.
        /// </summary>
        internal void SumReceiptLPNToEquipment(string receiptId, List<string> equipmentKeys, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepositoryBase>();
            var lpns = crud.GetByQuery<receipt_detail_lpn>(l => l.RECEIPT_ID == receiptId && equipmentKeys.Contains(l.RDL_UDF6));
            foreach (var equipment in crud.GetByQuery<receipt_equipment_detail>(e => e.RECEIPT_ID == receiptId))
            {
                var key = string.Format("{0}-{1}", Convert.ToInt32(equipment.LINE_ID), equipment.EQUIPMENT_NO);
                if (equipmentKeys.Contains(key))
                {
                    equipment.TOTAL_PACKAGE = lpns.Where(l => l.RDL_UDF6 == key).Sum(l => l.QTY);
                    crud.Update(equipment);
                }
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>Writes the executed putaway task of the named scheme (e.g. "PutawayExec") to the business log.</summary>
        internal void LogSchemeExec(string scheme, putaway_task_detail task)
        {
            LogEx.LogInfo(scheme + ":" + JsonConvert.JsonSerializer(task, false));
        }

        /// <summary>
        /// Re-targets a putaway task to the confirmed location: the task is rebuilt there
        /// (BuildNewTask) and replaces the old one with its booked stock (ReCreatedPutawayDetailTask);
        /// returns the new task for the caller to confirm. The caller saves.
        /// </summary>
        public putaway_task_detail ManualPutawayTask(putaway_detail putawayDetail, putaway_task_detail taskDetail, string loc)
        {
            var newTask = BuildNewTask(taskDetail, loc, null);
            ReCreatedPutawayDetailTask(putawayDetail, taskDetail, newTask);
            return newTask;
        }

        /// <summary>
        /// Cancels the receipt of a TMS shipment (BaseInfoService.29 CancelReceiptAndShippingOrderForTMS), as
        /// OutboundInfoService.CancelShippingOrderForTMS cancels its shipping order: the receipt is the one whose transport
        /// carries the shipment as its waybill (receipt_transport.WAYBILL_NO, as the TMS's transport updates find it,
        /// ZaltezaService); a new one is cancelled with its lines and flow steps (as CancelReceipt does) and logged, in the
        /// caller's unit of work, which commits it. No such receipt is nothing to cancel.
        /// </summary>
        public SyncResult CancelReceiptForTMS(TMSOrderReqeustDTO tmsOrder, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            var result = new SyncResult { IS_OK = "Y" };
            var crud = unity.Resolve<CrudRepositoryBase>();
            var transport = string.IsNullOrWhiteSpace(tmsOrder.SHIPMENT_ID) ? null
                : crud.GetByQuery<receipt_transport>(t => t.WAYBILL_NO == tmsOrder.SHIPMENT_ID).FirstOrDefault();
            var receiptModel = transport == null ? null : crud.GetByID<receipt>(transport.RECEIPT_ID);
            if (receiptModel == null)
            {
                return result;
            }
            result.DATA_ID = receiptModel.RECEIPT_ID;
            try
            {
                if (!receiptModel.RECEIPT_STATUS_SC.Equals(DTO.Enum.ReceiptStatus.New))
                {
                    throw new BusinessException(receiptModel.RECEIPT_ID + "," + C.R("InboundInfoService_000096"));
                }
                var receiptId = receiptModel.RECEIPT_ID;
                receiptModel.RECEIPT_STATUS_SC = (int)DTO.Enum.CommonStatus.Cancelled;
                AutoFillModelData(receiptModel);
                crud.Update(receiptModel);
                foreach (var detail in crud.GetByQuery<receipt_detail>(d => d.RECEIPT_ID == receiptId))
                {
                    detail.RECEIPT_STATUS_SC = (int)DTO.Enum.CommonStatus.Cancelled;
                    AutoFillModelData(detail);
                    crud.Update(detail);
                }
                var processList = crud.GetByQuery<receipt_process_list>(d => d.RECEIPT_ID == receiptId);
                foreach (var step in processList)
                {
                    var isDone = step.EXECUTE_RPSTEP_SC == (int)DTO.Enum.CommonStatus.Cancelled || step.EXECUTE_RPSTEP_SC == (int)DTO.Enum.CommonStatus.New;
                    step.PROCESS_STATUS = isDone ? DTO.Enum.ProcessStatus.Complete : DTO.Enum.ProcessStatus.New;
                    step.EXECUTE_B_DATE = isDone ? step.EXECUTE_B_DATE ?? DateTime.Now : null;
                    step.EXECUTE_E_DATE = isDone ? step.EXECUTE_E_DATE ?? DateTime.Now : null;
                    crud.Update(step);
                }
                var process = crud.GetByID<receipt_process>(receiptId);
                if (process != null)
                {
                    process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptId, process.RECEIPT_OPERATION_FLOW, processList, "IN", false);
                    crud.Update(process);
                }
                unity.Resolve<Inbound.InboundCommonMethod>().ReceiptOperationNew(receiptId, string.Empty, "InboundInfoService_000333", "{1} {2}",
                    "BaseInfoService_000066,InboundInfoService_000333", unity, unitOfWork);
            }
            catch (Exception ex)
            {
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 替代收货: the source receipts of a replacement are marked replaced - order status 200, the code the same
        /// replacement gives its replaced shipping orders (OutboundInfoService.SonyUpdateShippingStatus). The caller commits.
        /// </summary>
        public void SonyUpdateReplacedStatus(List<string> receiptIds)
        {
            var unity = UnityTool.GetUnityContainer();
            var repo = unity.Resolve<CrudRepositoryBase>();
            foreach (var r in repo.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID)))
            {
                r.RECEIPT_STATUS_SC = 200;
                CommonMethod.AutoFillModelData(r, unity);
                repo.Update(r);
            }
        }
    }
}
