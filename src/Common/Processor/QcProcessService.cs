/*
 * Records quality-check results for one QC detail line and then confirms them. The caller sets
 * shared state first: the QC order via SetRelatedData, SetQc or Init, then the line via SetDetail,
 * plus UDF settings and options. CreateQcDetailHistory then checks the order, builds history rows
 * from the per-type pack counts and adds them into the line's counters. It writes those rows,
 * event logs and status updates through the shared unit of work. DetailQcConfirmNew later works
 * from the held histories, from SetHistories or an earlier build, and collects failures as
 * SyncResult rows instead of throwing.
 */
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model; 
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log; 
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO; 
using SCM.WMS7.DTO.Api; 
using SCM.WMS7.DTO.Api.Inbound; 
using SCM.WMS7.DTO.Api.QC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cache; 
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache; 
using SCM.WMS7.Service.Common.EFEx; 
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.SerialNumber; 
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api.Inbound.Print;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 质检处理
    /// </summary>
    public class QcProcessService
    {
        /// <summary>
        /// The requested id is kept apart from _qc so that CheckOrder can still name it when no
        /// order was found.
        /// </summary>
        private string _qcId;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        private Quantum.Framework.IWmsWorkContext _unity;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public QcProcessService(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Quantum.Framework.IWmsWorkContext unity, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork)
        {
            this._repo = repo;
            this._unity = unity;
            this._unitOfWork = unitOfWork;
            // The warehouse config and the services below are resolved once here, so each instance
            // keeps them for its whole life.
            this._whModel = CommonMethod.GetWh(unity);
            this._inboundInfoService = unity.Resolve<InboundInfoService>();
            this._inboundfunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            // The login user is read once at construction; QC_BY and every UPDATED_BY written
            // later use this user.
            this._user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            this._receiptInfo = unity.Resolve<CacheReceiptInfo>();
            this._messageTool = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            this._inboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
        }
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private SCM.WMS7.Model.Models.qc _qc;
        private List<SCM.WMS7.Model.Models.qc_detail> _details;
        private SCM.WMS7.Model.Models.qc_detail _detail;
        private SCM.WMS7.DTO.Api.QC.QcProcessOptions _options;
        private List<SCM.WMS7.Model.Models.qc_detail_history> histories;
        private List<SCM.WMS7.DTO.Edit.QcDetailHistoryEditDTO> qdhs;
        private readonly InboundInfoService _inboundInfoService;
        private readonly SCM.WMS7.Service.Inbound.InboundFunction _inboundfunction;
        private string _userssid;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        private CacheReceiptInfo _receiptInfo;
        private CacheOwnerInfo _ownerInfo;
        private SCM.WMS7.Service.Tools.MessageTool _messageTool;
        private SCM.WMS7.DTO.Api.UDFSettingDTO _udfSetting;
        private SCM.WMS7.Model.Models.sku _sku;
        private SCM.WMS7.Service.Inbound.InboundCommonMethod _inboundCommonMethod;
        private SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData _relatedData;

        /// <summary>
        /// Maps the order's QC flow to a receipt step, and CreateDetailHistories uses that step to
        /// find the process row to update. Any flow other than PtQc or PreQc counts as ordinary Qc.
        /// It needs _qc to be set.
        /// </summary>
        private int nowStep
        {
            get
            {
                if (_qc.QC_FLOW_SC == QcFlow.PtQc)
                {
                    return ReceiptStep.PtQC;
                }
                else if (_qc.QC_FLOW_SC == QcFlow.PreQc)
                {
                    return ReceiptStep.PreQc;
                }
                else
                {
                    return ReceiptStep.Qc;
                }
            }
        }

        /// <summary>
        /// 设置contex修改后的历史对象
        /// </summary>
        /// <param name="histories"></param>
        public void SetHistories(List<qc_detail_history> histories)
        {
            // Replaces the working list, which DetailQcConfirmNew and CreateDetailHistories both
            // read.
            this.histories = histories;
        }

        /// <summary>
        /// 确认
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> DetailQcConfirmNew()
        {
            // Holds the rows returned by SaveQcConfirmInfo plus one failure row for each problem
            // caught below.
            var resultList = new List<SyncResult>();
            try
            {
                // If histories is null, the exception here or in the loop reaches the outer catch
                // and yields a single order-level failure row.
                resultList.AddRange(_inboundInfoService.SaveQcConfirmInfo(histories, _user));
                foreach (var item in histories)
                {
                    try
                    {
                        // Each history gets its own try, so one line failing putaway generation
                        // leaves the other lines to be processed; the error row names its QC id
                        // and line.
                        _inboundfunction.GeneratePutawayDetailAfterQc(item,
                            _whModel, _unity);
                    }
                    catch (Exception ex)
                    {
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.QC_ID,
                            DATA_LINE_ID = item.QC_LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InboundInfoService_000276"),
                              item.QC_ID, item.QC_LINE_ID.ToString(), ex.Message)
                        });
                    }
                }

                // Runs once after the loop, even when some lines failed. A non-empty message
                // becomes an order-level failure with an empty warehouse and line.
                var message = _inboundfunction.UpdateQcStatusNew(_qcId, false, true); ;

                if (!string.IsNullOrEmpty(message))
                {
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = _qcId,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + message
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in the result, so the caller can see both
                // partial successes and the failure.
                resultList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = _qcId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000021") + ":" + ex.Message
                });
            }

            return resultList;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string id, string skuId)
        {
            // Only detail lines of this QC and SKU are loaded. The order is fetched only when none
            // was set before, so an order set earlier through SetRelatedData or SetQc takes
            // precedence.
            _qcId = id;
            _details = _repo.GetByQuery<qc_detail>(
                    n => n.QC_ID == id
                    && n.SKU_ID == skuId
                    , true, false);
            if (_qc == null)
            {
                SetQc(_repo.GetByID<qc>(id));
            }
        }

        /// <summary>
        /// 设置入库单数据
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            // Keeps the related receipt data and takes the QC order from it.
            _relatedData = relatedData;
            SetQc(relatedData.GetQc());
        }

        /// <summary>
        /// 设置Qc
        /// </summary>
        /// <param name="qcModel"></param>
        public void SetQc(qc qcModel)
        {
            _qc = qcModel;
            // A null order keeps the previous id, so the later "not found" error can still name
            // it.
            _qcId = _qc?.QC_ID ?? _qcId;
            // The receipt of the QC order is the one the checks read (_receiptInfo.Receipt, .Process).
            if (_qc != null)
                _receiptInfo.Set(_qc.RECEIPT_ID);
        }

        /// <summary>
        /// 检验订单是否存在
        /// </summary>
        private void CheckOrder()
        {
            // CheckPrecQcLock and nowStep dereference _qc, so this check must run before them.
            if (_qc == null)
            {
                throw new BusinessException(string.Format(C.R("Inbound_000138"), _qcId));
            }
        }

        /// <summary>
        /// 检验订单是否锁定
        /// </summary>
        private void CheckPrecQcLock()
        {
            // Only the PREQC flow is checked, with a case-insensitive match through ToUpper. A
            // null flow code throws a NullReferenceException here.
            if ("PREQC".Equals(_qc.QC_FLOW_SC.ToUpper()))
            {
                var _receiptModel = _receiptInfo.Receipt;
                if (_receiptModel == null)
                {
                    throw new BusinessException(string.Format(C.R("Inbound_000139"), _qc.QC_ID, _qc.RECEIPT_ID));
                }

                // A receipt that is Received, Cancelled or Closed blocks pre-QC. The status text
                // chosen below fills the error message.
                if (_receiptModel.RECEIPT_STATUS_SC == ReceiptStatus.Received
                    || _receiptModel.RECEIPT_STATUS_SC == CommonStatus.Cancelled
                    || _receiptModel.RECEIPT_STATUS_SC == CommonStatus.Closed)
                {
                    string statusText = string.Empty;
                    if (_receiptModel.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                    {
                        statusText = C.R("Processor_DetailProcessor_000009");
                    }
                    else if (_receiptModel.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                    {
                        statusText = C.R("Processor_000071");

                    }
                    else if (_receiptModel.RECEIPT_STATUS_SC == CommonStatus.Closed)
                    {
                        statusText = C.R("Processor_BillingPayStatement_000003");
                    }
                    throw new BusinessException(string.Format(C.R("Inbound_000140"), _qc.QC_ID, _qc.RECEIPT_ID, statusText));
                }
            }
        }

        /// <summary>
        /// 生成质检历史
        /// </summary>
        /// <param name="generalQcDetailHistoriesDto"></param>
        private void GeneralQcDetailHistories(GeneralQcDetailHistoriesDto generalQcDetailHistoriesDto)
        {
            // Input quantities are counted in packs. For example, Qty 3 with PACK_QTY 12 gives
            // QC_QTY 36.
            var key = _detail.PACK_QTY;
            var externalId = _qc.EXTERNAL_RECEIPT_ID;
            var remark = generalQcDetailHistoriesDto.Detail.QCD_REMARK;
            // The list is rebuilt on every call, so histories given earlier through SetHistories
            // are dropped.
            this.histories = new List<qc_detail_history>();

            foreach (var item in generalQcDetailHistoriesDto.QcQtyTypes)
            {
                // Zero or negative entries make no history row, so input that is all zero leaves
                // an empty list.
                if (item.Qty <= 0)
                {
                    continue;
                }

                var history = new qc_detail_history();
                // Each row starts as a copy of the current detail line, then gets a new GUID and
                // Processing status.
                history = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(_detail);
                history.GUID = CommonMethod.GenerateGUID();
                history.STATUS_SC = QcStatus.Processing;
                // The TO_ fields copy the source case, lot, location and LPN, so a new history
                // records no movement.
                history.TO_CASE_ID = history.CASE_ID;
                history.TO_KEY_LOT = history.KEY_LOT;
                history.TO_LOC = history.LOC;
                history.TO_LOT = history.LOT;
                history.TO_LPN_ID = history.LPN_ID;
                history.QC_BY = _user.UserID;
                history.QC_DATE = DateTime.Now;
                history.IS_SKIP_QC = "N";
                history.QC_QTY = Convert.ToDecimal(item.Qty) * key;
                history.EXTERNAL_RECEIPT_ID = externalId;
                history.REMARK = remark;
                
                history.QC_HISTORY_FROM = "10";
                // Any other QcType leaves QC_RESULT_SC as the mapping produced it. UpdateDetail
                // counts such a row only if that value is OK, DAMAGE or SKIP.
                switch (item.QcType)
                {
                    case "Good":
                        history.QC_RESULT_SC = "OK";
                        break;
                    case "Damage":
                        history.QC_RESULT_SC = "DAMAGE";
                        history.DAMAGE_REASON_SC = item.QcReason;
                        break;
                    case "Skip":
                        history.QC_RESULT_SC = "SKIP";
                        history.CONCESSION_REASON = item.QcReason;
                        break;
                    default:
                        break;
                }

                // UDF fields are applied only when SetUdfSetting was given a value.
                if (_udfSetting != null)
                {
                    history.Extend(_udfSetting, "");
                }
                //处理Null值
                CommonMethod.ConvertNULL(history, true);
                CommonMethod.AutoFillModelData(history, _unity);
                histories.Add(history);
            }
        }

        /// <summary>
        /// 设置质检明细
        /// </summary>
        /// <param name="detail"></param>
        public void SetDetail(SCM.WMS7.Model.Models.qc_detail detail)
        {
            _detail = detail;
        }

        /// <summary>
        /// 设置自定义UDF
        /// </summary>
        /// <param name="udfSettingDto"></param>
        public void SetUdfSetting(UDFSettingDTO udfSettingDto)
        {
            _udfSetting = udfSettingDto;
        }

        /// <summary>
        /// Gives default options when SetOptions was not called, because Commit and the message
        /// steps read _options.
        /// </summary>
        private void InitOptions()
        {
            if (_options == null)
            {
                _options = new SCM.WMS7.DTO.Api.QC.QcProcessOptions();
            }
        }

        /// <summary>
        /// 创建Qc历史记录（带数据验证）
        /// </summary>
        public void CreateQcDetailHistory(SCM.WMS7.DTO.Api.QC.GeneralQcDetailHistoriesDto generalQcDetailHistoriesDto)
        {
            CheckOrder();
            CheckPrecQcLock();
            // Sums only the Damage pack counts. For example, 2 packs at PACK_QTY 10 give 20 units.
            // If the line's QC_QTY is 15, that is more than it holds, and the call fails when the
            // receipt process requires QC or pre-QC.
            decimal totalQc = generalQcDetailHistoriesDto.QcQtyTypes.Where(n => n.QcType == "Damage").Sum(n => n.Qty);

            // The result is declared nullable. If it is null, null > 0 is false, so both this
            // check and the decline message are skipped.
            decimal? totalDamageQcQty = totalQc * _detail.PACK_QTY;
            if (totalDamageQcQty > 0 && _detail.QC_QTY < Convert.ToDecimal(totalDamageQcQty))
            {
                var process = _receiptInfo.Process;
                if (process != null)
                {
                    if (process.IS_RECEIPT_PREQC == "Y" || process.IS_RECEIPT_QC == "Y")
                    {
                        throw new BusinessException(C.R("InboundInfoService_000277"));
                    }
                }
            }
            // Any failure while building or writing is logged as a receipt operation and then
            // rethrown with its stack intact.
            try
            {
                InitOptions();

                //1.构建质检历史数据
                this.GeneralQcDetailHistories(generalQcDetailHistoriesDto);

                // Runs while SKIP rows still carry SKIP, so their quantity goes to GOOD_SKIP_QTY.
                // Only after that are they relabelled OK for saving.
                UpdateDetail();

                //将跳过件历史都转为OK
                histories.Where(n => n.QC_RESULT_SC == "SKIP").ToList()
                    .ForEach(n => n.QC_RESULT_SC = "OK");
                //2.处理数据
                CreateDetailHistories();
            }
            catch (Exception)
            {
                _inboundInfoService.ReceiptOperationNew(
                    _qc.RECEIPT_ID,
                    "InboundInfoService_000210",
                    string.Empty,
                    "QC_ENTRY",
                    _whModel,
                    "BaseInfoService_000216");
                throw;
            }

            //发布声明消息
            try
            {
                // The messages go out after the data has been written. Their failures are only
                // logged at debug level and do not undo the QC entry.
                if (totalDamageQcQty > 0)
                {
                    //消息发布任务
                    var msg = new ReceiptDetailDeclineMessage(_unity);
                    // The messages follow the same commit setting as the data, so nothing is
                    // committed early when the caller owns the transaction.
                    msg.SetIsCommit(_options.IsCommit);
                    msg.SetQcData(_detail.QC_ID, _detail.LINE_ID, totalDamageQcQty ?? default(decimal));
                    msg.Push();
                    msg.Send();
                }
                QcDetailDeclineMessage Qcmsg = new QcDetailDeclineMessage(_unity);
                Qcmsg.SetIsCommit(_options.IsCommit);
                Qcmsg.SetQcData(_detail.QC_ID, _detail.LINE_ID);
                Qcmsg.Send();
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 创建Qc历史记录
        /// </summary>
        public void CreateDetailHistories()
        {
            // Queues each history with its own event log holding the history as JSON, all in the
            // same unit of work.
            _unitOfWork.Insert(histories);
            histories.ForEach(f =>
            {
                _unitOfWork.Insert(_messageTool.GenerateEventLog("WMS", C.R("质检结果创建")
                   , JsonConvert.JsonSerializer(AutoMapperTool.Map<qc_detail_history, QcDetailHistoryEditDTO>(f))));
            });
            // Marks the receipt's process row for the current step (nowStep) as Processing and
            // stamps its start time.
            _unitOfWork.BatchUpdate<receipt_process_list>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field= "RECEIPT_ID",
                            Method = QueryMethod.Equal,
                            Value =_qc.RECEIPT_ID
                        },
                        new ConditionItem()
                        {
                            Field= "EXECUTE_RPSTEP_SC",
                            Method = QueryMethod.Equal,
                            Value = nowStep
                        }
                    }
            }, u => new receipt_process_list()
            {
                EXECUTE_B_DATE = DateTime.Now,
                PROCESS_STATUS = ProcessStatus.Processing,
                UPDATED_BY = _user.UserID,
                UPDATED_DATE = DateTime.Now
            });
            // Moves the QC header to Processing, whatever status it had before.
            _unitOfWork.BatchUpdate<qc>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field= "QC_ID",
                            Method = QueryMethod.Equal,
                            Value =_qc.QC_ID
                        }
                    }
            }, u => new qc()
            {
                QC_STATUS_SC = QcStatus.Processing,
                UPDATED_BY = _user.UserID,
                UPDATED_DATE = DateTime.Now
            });

            // The receipt operation log shares the unit of work, so it is committed or discarded
            // together with the rows above.
            _inboundCommonMethod.ReceiptOperationNew(_qc.RECEIPT_ID,
                string.Empty,
                "InboundInfoService_000358",
                string.Empty,
                "InboundInfoService_000359",
                _unity,
                null, _unitOfWork);
            // Nothing is saved here unless _options.IsCommit is set.
            Commit();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // When IsCommit is false, the queued writes stay pending so that the caller can commit
            // them with its own work.
            if (_options.IsCommit)
            {
                _unitOfWork.ResetCommit();
                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// 设置options
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(QcProcessOptions options)
        {
            // Replacing the options also changes whether Commit and the messages commit.
            _options = options;
        }

        /// <summary>
        /// 更新质检
        /// </summary>
        private void UpdateDetail()
        {
            // Sums the new rows by result; rows with any other result are not counted.
            var okQty = histories.Where(n => n.QC_RESULT_SC == "OK").Sum(n => n.QC_QTY);
            var damageQty = histories.Where(n => n.QC_RESULT_SC == "DAMAGE").Sum(n => n.QC_QTY);
            var skipQty = histories.Where(n => n.QC_RESULT_SC == "SKIP").Sum(n => n.QC_QTY);

            _detail.GOOD_QTY += okQty;
            _detail.DAMAGE_QTY += damageQty;
            var qcdBefore = _detail.QCD_QTY;
            // Only OK and DAMAGE quantities add to the completed count; skipped units do not.
            _detail.QCD_QTY = _detail.QCD_QTY + (okQty + damageQty);
            // The expression nets out to copying QC_SKIP_QTY into QCD_SKIP_QTY.
            _detail.QCD_SKIP_QTY = _detail.QCD_SKIP_QTY + (_detail.QC_SKIP_QTY - _detail.QCD_SKIP_QTY);
            _detail.GOOD_SKIP_QTY = _detail.GOOD_SKIP_QTY + skipQty;
            //如果实际数量 小于完成数量的时候  剔除 为跳过数量
            if (_detail.QC_QTY < _detail.QCD_QTY)
            {
                // The skip quantity is reduced by the overflow. With QC_QTY 10, 8 done before and
                // 5 OK now, completed becomes 13, so 3 comes off QC_SKIP_QTY. If 12 were done
                // before, only this round's 3 would come off. Results below zero are clamped to 0.
                _detail.QC_SKIP_QTY = _detail.QC_SKIP_QTY - (_detail.QCD_QTY - (_detail.QC_QTY < qcdBefore ? qcdBefore : _detail.QC_QTY));
                if (_detail.QC_SKIP_QTY < 0)
                {
                    _detail.QC_SKIP_QTY = 0;
                }
            }
            // The line stays Processing after every entry; this method never marks it complete.
            _detail.QC_STATUS_SC = QcStatus.Processing;

        }

        /// <summary>
        /// 获取质检历史
        /// </summary>
        /// <returns></returns>
        public List<qc_detail_history> GetProcessData()
        {
            // Returns the live list rather than a copy, and it is null until histories are built
            // or set.
            return histories;
        }
    }
}
