/*
 * Manages receivable statements: it creates a header with its status-process rows, adds, edits and
 * removes detail lines that each bind a receivable, and recomputes the header totals from the
 * saved lines. It also records payment and refund requests and handles their results. Most
 * operations load the statement into the shared _order field, check that it exists and is still
 * New, stage changes through _repo, then call _unitofWork.Commit. Detail changes commit twice
 * inside one database transaction so the totals are worked out from lines already written.
 * Receivables are tied to a statement by setting them to status 40 and released by restoring the
 * status saved on the statement.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 对账单 Service
    /// </summary>
    public partial class ReceiveStatementService : IReceiveStatementService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private BaseService _baseService;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// The statement currently being worked on. Create, Edit, Delete, the detail methods,
        /// CheckReceivable and InitParam set it. CheckExist, CheckOrderStatus,
        /// CheckReceivableConsistency, UpdateOrderAmount and UpdateBillingReceivable read it, so
        /// those helpers only work after one of the setters has run on the same instance.
        /// </summary>
        private billing_rec_statement _order;
        #region 初始化服务

        /// <summary>
        /// Statement fields that CheckReceivable copies from the first selected receivable and that
        /// CheckReceivableConsistency then requires every receivable to match.
        /// </summary>
        private static readonly string[] requiredReceiveField;
        static ReceiveStatementService()
        {
            requiredReceiveField = new string[] { "CONTRACT_TYPE",
            "BILLING_OBJECT_ID", "RECEIVABLE_STATUS"};
        }

        /// <summary>
        /// 执行当前操作的用户
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // Resolved once and cached for the life of this instance, so every execution stamp
                // made through this property by one service object names the same user.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ReceiveStatementService(IWmsWorkContext unity)
        {
            _unity = unity;
            // All collaborators are resolved here from the same work context, before any public
            // method can run.
            InitUnity();
        }

        #endregion


        #region CURD

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="dto"></param>
        public string Create(BillingRecStatementEditDTO dto)
        {
            // Validation runs before mapping, so an empty BILLING_OBJECT_NAME aborts with nothing
            // staged.
            CheckObjectId(dto);

            var order = WmsAutoMapper.Mapper.Map<BillingRecStatementEditDTO, billing_rec_statement>(dto);
            // The ID always comes from the number generator, replacing any STATEMENT_ID the DTO
            // carried; the status rows below reuse it as ORDER_ID.
            order.STATEMENT_ID = GenerateId();
            // Forces STATEMENT_STATUS to New whatever the DTO held, then applies the autofill.
            SetDefaultFields(order);
            _repo.Insert(order);
            _order = order;

            var sysCodeSetting = new SysCodeSetting(SysCodeSetting.BILLING_REC_STATEMENT_STATUS, _unity);
            // One process row is created for each active code of the statement-status code set;
            // inactive codes get no row.
            var sysDetails = sysCodeSetting.Details.Where(w => w.IS_ACTIVE == "Y").ToList();
            foreach (var item in sysDetails)
            {
                var billingRecStatementStatus = new billing_rec_statement_status
                {
                    GUID = CommonMethod.GenerateGUID(),
                    ORDER_ID = order.STATEMENT_ID,
                    SEQ_NO = item.SEQ_NO,
                    STATUS_ID = Convert.ToInt32(item.SYS_CODE),
                    STATUS_DESC = item.SYS_CODE_DESCR_CH,
                    PROCESS_STATUS = ProcessStatus.New

                };

                // The first step is recorded as already done: the row whose STATUS_ID equals
                // BillingPayStatementStatus.New gets the current time, the current user and
                // Complete, while every other row starts as ProcessStatus.New.
                if (billingRecStatementStatus.STATUS_ID == BillingPayStatementStatus.New)
                {
                    billingRecStatementStatus.EXECUTE_DATE = DateTime.Now;
                    billingRecStatementStatus.EXECUTE_BY = User.UserID;
                    billingRecStatementStatus.PROCESS_STATUS = ProcessStatus.Complete;
                }

                CommonMethod.AutoFillModelData<billing_rec_statement_status>(billingRecStatementStatus, _unity, true);

                _repo.Insert(billingRecStatementStatus);
            }

            // One commit writes the header and all its status rows. When called from the
            // two-argument Create, this runs inside that method's open transaction, and its
            // rollback undoes it.
            _unitofWork.Commit(true);

            return order.STATEMENT_ID;
        }



        /// <summary>
        /// 新建对账单，及订单明细
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string Create(BillingRecStatementEditDTO dto, List<BillingRecStatementDetailEditDTO> detailDtos)
        {

            // The outer transaction spans the header commit in Create(dto) and the detail commits,
            // so a failure in either leaves no statement behind.
            using var scope = _unitofWork.DataContext.Database.BeginTransaction();
            string stId = null;
            try
            {
                stId = Create(dto);

                foreach (var detailDto in detailDtos)
                {
                    detailDto.STATEMENT_ID = stId;
                }
                // false keeps the detail Create from beginning a second transaction while this one
                // is open on the same context. With an empty detail list it returns at once and
                // only the header is kept.
                Create(detailDtos, false);
                scope.Commit();
            }
            catch (Exception ex)
            {
                scope.Rollback();
                throw ex;
            }

            return stId;
        }

        /// <summary>
        /// 创建数据并且统一提交
        /// </summary>
        /// <param name="saves"></param>
        public void Save(bool needWorkUnit, params Action[] saves)
        {
            // Each action is committed right after it runs, but all share one transaction, so a
            // throw from a later action rolls the earlier ones back too.
            if (needWorkUnit)
            {
                using var scope = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    foreach (var save in saves)
                    {
                        save();
                        _unitofWork.Commit(true);
                    }
                    scope.Commit();
                }
                catch (Exception ex)
                {
                    scope.Rollback();
                    throw ex;
                }
            }
            else
            {
                // Here every action commits on its own; if one throws, the actions before it stay
                // saved and the rest are skipped.
                foreach (var save in saves)
                {
                    save();
                    _unitofWork.Commit(true);
                }
            }

        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="dto"></param>
        public void Edit(BillingRecStatementEditDTO dto)
        {
            _order = GetOrder(dto.STATEMENT_ID);
            CheckExist();
            CheckOrderStatus();

            // The listed fields are mostly ones this class derives itself: UpdateOrderAmount
            // computes the totals, and the detail Create takes RECEIVABLE_STATUS from the first
            // receivables. So they are singled out in this Extend call rather than treated as
            // plain edits.
            dto.Extend(_order, null, false, null, new[] { "RECEIVABLE_STATUS", "TOTAL_ORIGINAL_AMOUNT", "TOTAL_TAX_AMOUNT",
                "CONTRACT_AMOUNT", "RECEIVABLE_AMOUNT", "ACTUAL_PAYMENT_AMOUNT", "RECEIPTED_AMOUNT", "UNRECEIPTED_AMOUNT" });

            // Maps onto the loaded instance rather than a new one. No Update call follows; the
            // commit below is what writes the values.
            _order = WmsAutoMapper.Mapper.Map<BillingRecStatementEditDTO, billing_rec_statement>(dto, _order);

            // CheckOrderStatus already required New, so the status stays New and this mainly
            // reapplies AutoFillModelData.
            SetDefaultFields(_order);

            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 获支付信息
        /// </summary>
        /// <param name="transNo"></param>
        /// <returns></returns>
        public string GetPaymentInfo(string transNo)
        {
            // Takes the first payment header with this deal number, or null; serialising null
            // gives the JSON text null.
            var payStatement = _repo.GetQueryableByQuery<tt_teldefen_statement_payment>(p => p.PAY_DEAL_NO == transNo).FirstOrDefault();

            // Ignoring reference loops lets entities whose navigation properties point back at
            // each other serialise instead of throwing.
            var settings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            return JsonConvert.SerializeObject(payStatement, settings);
        }
        /// <summary>
        /// 更新支付状态
        /// </summary>
        /// <param name="transNo"></param>
        public void UpdatePaymentStatus(string transNo)
        {
            // Marks the payment as failed and clears the in-payment mark that SavePaymentInfo set,
            // so the statement can be submitted for payment again.
            var payStatement = _repo.GetQueryableByQuery<tt_teldefen_statement_payment>(p => p.PAY_DEAL_NO == transNo).FirstOrDefault();
            payStatement.PAY_STATUS = (long)PayStatus.Faile;
            _repo.Update(payStatement);

            // The statement is matched by exact equality with the header's STATEMENT_ID text.
            var statement = _repo.GetQueryableByQuery<billing_rec_statement>(s => s.STATEMENT_ID == payStatement.STATEMENT_ID).FirstOrDefault();
            statement.O_BRS_UDF1 = null;
            _repo.Update(statement);

            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 获取支付信息并更新
        /// </summary>
        /// <param name="getPaymentInfoDto"></param>
        /// <returns></returns>
        public string GetPaymentInfoAndUpdate(GetPaymentInfoDTO getPaymentInfoDto)
        {
            // Multiplier that turns the paid share into the percentage written to O_BRS_UDF2.
            int percentage = 100;

            var payStatement = _repo.GetQueryableByQuery<tt_teldefen_statement_payment>(p => p.PAY_DEAL_NO == getPaymentInfoDto.TransNo).FirstOrDefault();
            if (payStatement.PAY_ORDER_NO == getPaymentInfoDto.TradeNo)//不更新状态，防止调支付接口请求时间间隔太短
            {
                // An empty string tells the caller nothing changed; a processed result returns the
                // serialised header instead.
                return "";
            }

            payStatement.PAY_CHANNEL = getPaymentInfoDto.ProductChannel;
            payStatement.PAY_ORDER_NO = getPaymentInfoDto.TradeNo;
            // Any OrderStatus other than the exact text SUCCESS, including null, is recorded as
            // failed.
            if (getPaymentInfoDto.OrderStatus == "SUCCESS")
            {
                payStatement.PAY_STATUS = (long)PayStatus.Success;
            }
            else
            {
                payStatement.PAY_STATUS = (long)PayStatus.Faile;
            }
            _repo.Update(payStatement);

            var statement = _repo.GetQueryableByQuery<billing_rec_statement>(s => s.STATEMENT_ID == payStatement.STATEMENT_ID).FirstOrDefault();
            statement.O_BRS_UDF1 = null;//有在支付中状态的对账单不能再提交
            // Progress is the amount paid now plus the amount already receipted, divided by the
            // receivable amount. For example, PAY_AMOUNT 300, RECEIPTED_AMOUNT 200 and
            // RECEIVABLE_AMOUNT 1000 give (300 + 200) / 1000 * 100 = 50, stored as 50 with a
            // percent sign; the decimal places shown follow the operands' scale.
            statement.O_BRS_UDF2 = ((payStatement.PAY_AMOUNT + statement.RECEIPTED_AMOUNT) / statement.RECEIVABLE_AMOUNT * percentage).ToString() + "%";
            _repo.Update(statement);

            _unitofWork.Commit(true);

            var settings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            return JsonConvert.SerializeObject(payStatement,settings);
        }
        /// <summary>
        /// 保存支付信息
        /// </summary>
        /// <param name="savePaymentInfoDto"></param>
        /// <returns></returns>
        public string SavePaymentInfo(SavePaymentInfoDTO savePaymentInfoDto)
        {
            try
            {
                // A deferred query over the request lines; it is enumerated again for the database
                // lookup, the join and the distinct below.
                var statementIds = savePaymentInfoDto.TeldefenReceiveStatementPayDtos.Select(s => s.STATEMENT_ID);
                var statementList = _repo.GetQueryableByQuery<billing_rec_statement>(s => statementIds.Contains(s.STATEMENT_ID)).ToList();
                // O_BRS_UDF1 = Y is the in-payment mark set at the end of this method. One marked
                // statement rejects the whole request, and the message is returned rather than
                // thrown.
                if (statementList.Where(s => s.O_BRS_UDF1 == "Y").Any())
                {
                    return C.R("存在支付中的对账单，不允许提交");
                }

                var paymentHeader = new tt_teldefen_statement_payment();
                paymentHeader.PAY_DEAL_NO = savePaymentInfoDto.TransNo;
                paymentHeader.PAY_STATUS = (long)PayStatus.Doing;
                // The header amount is the sum of all line amounts in the request.
                paymentHeader.PAY_AMOUNT = savePaymentInfoDto.TeldefenReceiveStatementPayDtos.Sum(os => os.PAY_AMOUNT);
                paymentHeader.PAY_ORDER_NO = null;
                paymentHeader.PAY_CHANNEL = null;
                // The business unit, its name and the domain come from the first loaded statement
                // only; with no matching statements they stay null.
                paymentHeader.BU_ID = statementList.FirstOrDefault()?.BILLING_OBJECT_ID;
                paymentHeader.BU_NAME = statementList.FirstOrDefault()?.BILLING_OBJECT_NAME;
                // Distinct IDs are joined with commas. A text over 1000 characters keeps its first
                // 990 plus an ellipsis, so a 1200-character list is stored as 993 characters.
                string statementIdsStr = string.Join(",", statementIds.Distinct().ToList());
                paymentHeader.STATEMENT_ID = statementIdsStr.Length <= 1000 ? statementIdsStr : (statementIdsStr.Substring(0, 990) + "...");
                paymentHeader.CREATED_BY = UserContext.GetLoginUser().UserID;
                paymentHeader.CREATED_DATE = DateTime.Now;
                paymentHeader.DOMAIN_NAME = statementList.FirstOrDefault()?.DOMAIN_NAME;
                var paymentLines = new List<tt_teldefen_statement_payment_line>();

                decimal lineId = decimal.One;

                foreach (var s in savePaymentInfoDto.TeldefenReceiveStatementPayDtos)
                {
                    var paymentLine = new tt_teldefen_statement_payment_line();
                    paymentLine.PAY_DEAL_NO = savePaymentInfoDto.TransNo;
                    paymentLine.LINE_ID = lineId;

                    paymentLine.STATEMENT_ID = s.STATEMENT_ID;
                    paymentLine.PAY_SCALE = s.PAY_SCALE;
                    paymentLine.PAY_AMOUNT = s.PAY_AMOUNT;
                    // Remarks of up to 80 characters are kept whole; longer ones keep 75
                    // characters plus an ellipsis, 78 in total.
                    paymentLine.REMARK = s.REMARK == null || s.REMARK.Length <= 80 ? s.REMARK : s.REMARK.Substring(0, 75) + "...";
                    paymentLines.Add(paymentLine);
                    lineId += decimal.One;
                }
                _repo.Insert(paymentHeader);
                _repo.BatchInsert(paymentLines.ToArray());
                // Marks every statement as in payment; GetPaymentInfoAndUpdate and
                // UpdatePaymentStatus clear the mark again.
                statementList.ForEach(n => { n.O_BRS_UDF1 = "Y"; });  //支付中的对账单标识
                _repo.Update(statementList);
            }
            catch (Exception ex)
            {
                // Any failure, database errors included, is rethrown as BusinessException carrying
                // only the message. Nothing has been committed at this point.
                throw new BusinessException(ex.Message);
            }
            // The commit sits after the try, so its own failures are not wrapped.
            _unitofWork.Commit(true);

            return string.Empty;
        }

        /// <summary>
        /// 保存退款信息
        /// </summary>
        /// <param name="saveStatementRefundInfo"></param>
        /// <returns></returns>
        public string SaveStatementRefundInfo(SaveStatementRefundInfoDTO saveStatementRefundInfo)
        {
            try
            {
                var oldStatementIds = saveStatementRefundInfo.YnjBrinetoSaveStatementRefundInfos.Select(os => os.STATEMENT_ID).Distinct().ToList();

                string statementIds = string.Join(",", oldStatementIds);
                var refundInfo = saveStatementRefundInfo.YnjBrinetoSaveStatementRefundInfos.FirstOrDefault();
                // Only the first line's STATEMENT_OLD is read; it serves as the deal number of the
                // original payment.
                var payStatement = _repo.GetQueryableByQuery<tt_teldefen_statement_payment>(s => s.PAY_DEAL_NO == refundInfo.STATEMENT_OLD).FirstOrDefault();
                if (payStatement == null)
                {
                    return C.R("没有对应的支付记录");
                }
                // UDF1 = Y on the payment header marks a refund in progress. It is set below and
                // cleared by StatementRefundCallback.
                if (payStatement.UDF1 == "Y")
                {
                    return C.R("存在退款中的对账单，不允许提交");
                }
                var refundAmount = saveStatementRefundInfo.YnjBrinetoSaveStatementRefundInfos.Sum(r => r.APPLY_REFUND_AMOUNT);

                
                // Contains is a substring test on the comma-joined text, so with statementIds
                // S1,S2 a refund whose STATEMENT_ID is S1 or S1,S2 is counted. Refunds in failed
                // status are left out of the sum.
                var paidRefundAmount = _repo.GetQueryableByQuery<tt_teldefen_statement_refund>(r => statementIds.Contains(r.STATEMENT_ID) && r.REFUND_STATUS != (long)RefundStatus.Faile).Sum(r => r.REFUND_AMOUNT);
                // Rejects when earlier non-failed refunds already add up to at least the amount
                // requested now. For example, earlier refunds of 200 and a new request of 150 are
                // rejected; earlier refunds of 100 and a new 150 are accepted.
                if (paidRefundAmount >= refundAmount)
                {
                    return C.R("此支付订单已经全部申请退款，不允许再提交退款申请");
                }
                payStatement.UDF1 = "Y";
                var paymentHeader = new tt_teldefen_statement_refund();
                paymentHeader.REFUND_DEAL_NO = saveStatementRefundInfo.TransNo;
                paymentHeader.REFUND_STATUS = (long)RefundStatus.Doing;
                paymentHeader.REFUND_AMOUNT = saveStatementRefundInfo.YnjBrinetoSaveStatementRefundInfos.Sum(os => os.APPLY_REFUND_AMOUNT);
                // The refund header keeps the original payment's deal number in PAY_ORDER_NO.
                paymentHeader.PAY_ORDER_NO = refundInfo?.STATEMENT_OLD;
                paymentHeader.STATEMENT_ID = statementIds;
                paymentHeader.CREATED_BY = UserContext.GetLoginUser().UserID;
                paymentHeader.CREATED_DATE = DateTime.Now;

                var paymentLines = new List<tt_teldefen_statement_refund_line>();

                decimal lineId = decimal.One;

                foreach (var s in saveStatementRefundInfo.YnjBrinetoSaveStatementRefundInfos)
                {
                    var paymentLine = new tt_teldefen_statement_refund_line();
                    paymentLine.REFUND_DEAL_NO = saveStatementRefundInfo.TransNo;
                    paymentLine.LINE_ID = lineId;
                    paymentLine.STATEMENT_ID = s.STATEMENT_ID;
                    paymentLine.REFUND_SCALE = s.APPLY_REFUND_SCALE;
                    paymentLine.REFUND_AMOUNT = s.APPLY_REFUND_AMOUNT;
                    // Same 80/75 truncation rule as the payment line remarks.
                    paymentLine.REMARK = s.REMARK == null || s.REMARK.Length <= 80 ? s.REMARK : s.REMARK.Substring(0, 75) + "...";
                    paymentLine.REFUND_REASON = s.REFUND_REASON;
                    paymentLines.Add(paymentLine);
                    lineId += decimal.One;
                }
                payStatement.UDF1 = "Y";//支付中的支付单
                // The payment header mark, the refund header and its lines are staged together and
                // written by the single commit after the try.
                _repo.Update(payStatement);
                _repo.Insert(paymentHeader);
                _repo.BatchInsert(paymentLines.ToArray());
            }
            catch (Exception ex)
            {
                throw new BusinessException(ex.Message);
            }
            _unitofWork.Commit(true);

            return string.Empty;
        }

        /// <summary>
        /// Applies a refund result. On success every refunded line is taken back off its statement
        /// and added to the payment header's refunded total. In both outcomes the refund gets its
        /// final status and the payment's in-refund mark is cleared.
        /// </summary>
        public string StatementRefundCallback(StatementRefundCallbackDTO savePaymentInfoDto)
        {
            // The refund header is fetched with the deal number as key. The payment header is the
            // first one whose joined STATEMENT_ID text contains the refund's joined ID text.
            var statementRefund = _repo.GetByID<tt_teldefen_statement_refund>(savePaymentInfoDto.TransNo);
            var paySatement = _repo.GetQueryableByQuery<tt_teldefen_statement_payment>(p => p.STATEMENT_ID.Contains(statementRefund.STATEMENT_ID)).FirstOrDefault();
            if (savePaymentInfoDto.OrderStatus == "SUCCESS")
            {
                //修改对账单
                var refundLines = _repo.GetQueryableByQuery<tt_teldefen_statement_refund_line>(p => p.REFUND_DEAL_NO == savePaymentInfoDto.TransNo).ToList();
                var statementIds = refundLines.Select(l => l.STATEMENT_ID);
                var statementList = _repo.GetQueryableByQuery<billing_rec_statement>(s => statementIds.Contains(s.STATEMENT_ID)).ToList();
                foreach (var item in refundLines)
                {
                    var s = statementList.FirstOrDefault(s => s.STATEMENT_ID == item.STATEMENT_ID);
                    // Moves the refunded amount from receipted back to unreceipted. For example,
                    // receipted 1000, unreceipted 0 and a 400 refund give 600 and 400 with status
                    // PartialOff; a 1000 refund gives 0 and status Confirmed.
                    s.RECEIPTED_AMOUNT -= item.REFUND_AMOUNT;
                    s.UNRECEIPTED_AMOUNT += item.REFUND_AMOUNT;
                    s.STATEMENT_STATUS = s.RECEIPTED_AMOUNT == 0 ? (long)BillingRecStatementStatus.Confirmed : (long)BillingRecStatementStatus.PartialOff;
                    _repo.Update(s);
                }

                // The sum skips null line amounts and is 0 when there are no lines.
                var refundAmount = refundLines.Sum(r => r.REFUND_AMOUNT).Value;

                paySatement.UDF1 = "";
                // Accumulates, so several successful refunds on one payment add up in
                // REFUND_AMOUNT.
                paySatement.REFUND_AMOUNT += refundAmount;

                _repo.Update(paySatement);
                statementRefund.REFUND_STATUS = (long)RefundStatus.Success;
            }
            else
            {
                // A failed refund changes no statement amounts.
                statementRefund.REFUND_STATUS = (long)RefundStatus.Faile;
            }
            // Cleared on both outcomes, so a new refund can be requested after either result.
            paySatement.UDF1 = "";
            _repo.Update(paySatement);
            _repo.Update(statementRefund);

            _unitofWork.Commit(true);
            return string.Empty;
        }
        /// <summary>
        /// 检查支付记录
        /// </summary>
        /// <param name="payDealNo"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<string> CheckPayment(string payDealNo)
        {
            // Checks that a deal number names a usable payment, then returns the GUIDs of the
            // receipt rows of every statement that payment covered.
            if (string.IsNullOrEmpty(payDealNo))
            {
                throw new BusinessException(C.R($"支付记录交易流水号不能为空"));
            }
            var paymentheader = _repo.GetByID<tt_teldefen_statement_payment>(payDealNo);

            if (paymentheader == null || string.IsNullOrEmpty(paymentheader.PAY_DEAL_NO))
            {
                throw new BusinessException(C.R($"交易流水号对应的支付记录不存在或已被删除"));
            }

            // Throws only when the payment is not Success and its amount still exceeds the
            // refunded amount. Status Doing with 500 paid and 0 refunded throws; any Success
            // payment passes, as does one with 500 paid and 500 refunded.
            if (paymentheader.PAY_STATUS != (long)PayStatus.Success &&
                paymentheader.PAY_AMOUNT > paymentheader.REFUND_AMOUNT)
            {
                throw new BusinessException(C.R($"交易流水号对应的支付记录不是支付完成和部分退款状态"));
            }

            // The header's STATEMENT_ID is the comma-joined list written by SavePaymentInfo, split
            // back into IDs for the receipt lookup.
            string[] statementIds = paymentheader.STATEMENT_ID.Split(',').ToArray();

            return _repo.GetQueryableByQuery<billing_statement_receipt>(b => statementIds.Contains(b.STATEMENT_ID)).Select(b => b.GUID).ToList();


        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="statementIds"></param>
        public List<SyncResult> Delete(List<string> statementIds)
        {
            // Each ID is handled on its own: one that is missing, not New or fails to delete
            // yields IS_OK N with its message, and the loop goes on.
            List<SyncResult> results = new List<SyncResult>();
            foreach (var statementId in statementIds)
            {
                try
                {
                    _order = GetOrder(statementId);
                    CheckExist();
                    CheckOrderStatus();

                    // Lines are read before deletion because their RECEIVABLE_IDs are needed
                    // afterwards to release the receivables.
                    var orderDetials = GetDetails(_order.STATEMENT_ID);

                    // A transaction per statement, so a failure rolls back only this statement's
                    // deletion.
                    using var scope = _unitofWork.DataContext.Database.BeginTransaction();

                    try
                    {
                        // Removes the header, its lines and its status rows, matching each table's
                        // named key column against this statement ID.
                        CommonMethod.Delete(_unity, new Dictionary<Type, string>
                        {
                            {typeof(billing_rec_statement), "STATEMENT_ID" },
                            {typeof(billing_rec_statement_detail), "STATEMENT_ID" },
                            {typeof(billing_rec_statement_status), "ORDER_ID" }
                        }, statementId);
                        // Only a statement that had lines has receivables to release. They return
                        // to the status saved in RECEIVABLE_STATUS, and their statement link is
                        // cleared.
                        if (orderDetials.Count > 0)
                        {
                            UpdateOrderAmount();
                            UpdateBillingReceivable(orderDetials.Select(n => n.RECEIVABLE_ID).ToList(), false);
                            _unitofWork.Commit(true);
                        }

                        scope.Commit();
                    }
                    catch (Exception ex)
                    {
                        scope.Rollback();
                        throw ex;
                    }

                    results.Add(new SyncResult
                    {
                        DATA_ID = statementId,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = statementId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }

        #endregion


        #region 操作明细

        /// <summary>
        /// 添加对账单明细
        /// </summary>
        /// <param name="dtos"></param>
        public void Create(List<BillingRecStatementDetailEditDTO> dtos)
        {
            // The public entry runs the detail insert inside its own transaction.
            Create(dtos, true);
        }

        private void Create(List<BillingRecStatementDetailEditDTO> dtos, bool needUnitWork)
        {
            // Null or empty input does nothing; no statement is loaded or checked.
            if (dtos == null || dtos.Count == 0)
            {
                return;
            }

            // The statement is taken from the first DTO, and every new line is attached to it
            // whatever STATEMENT_ID the other DTOs carry.
            string statementId = dtos.First().STATEMENT_ID;

            _order = GetOrder(statementId);
            CheckExist();
            CheckOrderStatus();

            var receivableIds = dtos.Select(n => n.RECEIVABLE_ID).ToList();
            var receivables = GetReceivable(receivableIds);
            // The checks run in order: existence, then status, then consistency. Duplicate
            // receivable IDs fail the existence check because fewer rows come back than IDs were
            // given.
            CheckReceivableExist(receivableIds, receivables);
            CheckReceivableStatus(receivables);
            // A statement without a receivable status takes it from its first receivables, so
            // that the status can be restored when the lines are removed.
            if (string.IsNullOrEmpty(_order.RECEIVABLE_STATUS))
            {
                _order.RECEIVABLE_STATUS = receivables.First().STATUS.ToString();
            }
            // Every receivable must share the statement's receivable status, contract type,
            // billing object and payment mode, wherever those are set on the statement.
            CheckReceivableConsistency(receivables);

            decimal lastMaxLineId = 0;
            var details = GetDetails(statementId);
            if (details.Count > 0)
            {
                lastMaxLineId = details.Max(n => n.LINE_ID);
            }
            foreach (var dto in dtos)
            {
                var detail = WmsAutoMapper.Mapper.Map<BillingRecStatementDetailEditDTO, billing_rec_statement_detail>(dto);
                detail.STATEMENT_ID = _order.STATEMENT_ID;
                detail.LINE_ID = ++lastMaxLineId;
                detail.ACTUAL_RECEIPT_AMOUNT = detail.RECEIVABLE_AMOUNT; //实际支付金额默认等于应收金额
                CommonMethod.AutoFillModelData(detail, _unity, true);
                _repo.Insert(detail);
            }

            // The first commit writes the inserted lines so that UpdateOrderAmount, which queries
            // the database, includes them. The second commit saves the new totals and the
            // receivable changes.
            Action commit = () =>
            {
                _unitofWork.Commit(true);
                UpdateOrderAmount();
                UpdateBillingReceivable(receivableIds, true);
                _unitofWork.Commit(true);
            };
            // needUnitWork is false only when the caller already holds a transaction on this
            // context.
            if (needUnitWork)
            {
                using var scope = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    commit();
                    scope.Commit();
                }
                catch (Exception ex)
                {
                    scope.Rollback();
                    throw ex;
                }
            }
            else
            {
                commit();
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="dto"></param>
        public void EditDetail(BillingRecStatementDetailEditDTO dto)
        {
            _order = GetOrder(dto.STATEMENT_ID);
            CheckExist();
            CheckOrderStatus();

            List<decimal> lineIds = null;
            // A positive LINE_ID selects that line. Otherwise lineIds stays null, GetDetails
            // returns all lines, and the first of them is used.
            if (dto.LINE_ID > 0)
            {
                lineIds = new List<decimal> { dto.LINE_ID };
            }
            var detail = GetDetails(dto.STATEMENT_ID, lineIds).FirstOrDefault();
            if (detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
            // Field changes are applied only for a positive LINE_ID; without one the method just
            // recomputes the totals and re-links the first line's receivable.
            if (dto.LINE_ID > 0)
            {
                // The listed amount fields are exactly the ones UpdateOrderAmount sums into the
                // header below.
                dto.Extend(detail, null, false, null, new[] { "ORIGINAL_AMOUNT", "TAX_AMOUNT", "CONTRACT_AMOUNT", "RECEIVABLE_AMOUNT" });
                detail = WmsAutoMapper.Mapper.Map<BillingRecStatementDetailEditDTO, billing_rec_statement_detail>(dto, detail);
                CommonMethod.AutoFillModelData(detail, _unity, true);
            }

            using var scope = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // The line is saved first so the recomputed totals read its new values.
                _unitofWork.Commit(true);
                UpdateOrderAmount();
                UpdateBillingReceivable(new List<string> { detail.RECEIVABLE_ID }, true);
                _unitofWork.Commit(true);

                scope.Commit();
            }
            catch (Exception ex)
            {
                scope.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="statementId"></param>
        /// <param name="lineIds"></param>
        public void Delete(string statementId, List<decimal> lineIds)
        {
            _order = GetOrder(statementId);
            CheckExist();
            CheckOrderStatus();

            // A null lineIds deletes every line of the statement; an empty list deletes none.
            var details = GetDetails(statementId, lineIds);
            foreach (var detail in details)
            {
                _repo.Delete(detail);
            }
            // Deletes are staged before the transaction and written by its first commit, so the
            // totals recomputed after it no longer count the removed lines.
            using var scope = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                _unitofWork.Commit(true);
                UpdateOrderAmount();
                // Receivables of the removed lines go back to the statement's saved
                // RECEIVABLE_STATUS.
                UpdateBillingReceivable(details.Select(n => n.RECEIVABLE_ID).ToList(), false);
                _unitofWork.Commit(true);

                scope.Commit();
            }
            catch (Exception ex)
            {
                scope.Rollback();
                throw ex;
            }
        }
        #endregion


        #region 基础方法

        /// <summary>
        /// 设置默认字段
        /// </summary>
        private void SetDefaultFields(billing_rec_statement order)
        {
            // Every save through this helper leaves the statement in New status.
            order.STATEMENT_STATUS = BillingRecStatementStatus.New;
            CommonMethod.AutoFillModelData(order, _unity, true);
        }


        /// <summary>
        /// 更新订单金额
        /// </summary>
        private void UpdateOrderAmount()
        {
            // Totals are always rebuilt from the saved lines, never adjusted step by step; with no
            // lines every total becomes zero.
            var details = GetDetails(_order.STATEMENT_ID);
            _order.CONTRACT_AMOUNT = details.Sum(n => n.CONTRACT_AMOUNT);
            _order.RECEIVABLE_AMOUNT = details.Sum(n => n.RECEIVABLE_AMOUNT);
            _order.ACTUAL_RECEIPT_AMOUNT = details.Sum(n => n.ACTUAL_RECEIPT_AMOUNT);

            _order.TOTAL_ORIGINAL_AMOUNT = details.Sum(n => n.ORIGINAL_AMOUNT);
            _order.TOTAL_TAX_AMOUNT = details.Sum(n => n.TAX_AMOUNT);

            // UNRECEIPTED_AMOUNT is set to the full actual-receipt total: lines with actual
            // amounts 100 and 250 give ACTUAL_RECEIPT_AMOUNT 350 and UNRECEIPTED_AMOUNT 350. A
            // missing RECEIPTED_AMOUNT becomes 0; an existing one is left as it is.
            _order.UNRECEIPTED_AMOUNT = _order.ACTUAL_RECEIPT_AMOUNT;
            if (_order.RECEIPTED_AMOUNT == null)
            {
                _order.RECEIPTED_AMOUNT = (decimal)0.00;
            }
        }

        /// <summary>
        /// 更新应收凭证中的对账单、主单最新状态
        /// </summary>
        /// <param name="toRelated">是否关联对账单</param>
        private void UpdateBillingReceivable(List<string> receivableIds, bool toRelated)
        {
            // Entities are only modified here, not passed to Update; the caller's next commit
            // writes them.
            var receivables = GetReceivable(receivableIds);
            foreach (var receivable in receivables)
            {
                if (toRelated)
                {
                    // Linking sets status 40, the same value GetReceivableProcess filters on, and
                    // copies the statement's ID, author and date.
                    receivable.STATUS = 40;
                    receivable.STATEMENT_ID = _order.STATEMENT_ID;
                    receivable.STATEMENT_BY = _order.STATEMENT_BY;
                    receivable.STATEMENT_DATE = _order.STATEMENT_DATE;
                }
                else
                {
                    // Unlinking restores the status saved on the statement when its first lines
                    // were added; that text must be numeric for Convert.ToDecimal.
                    receivable.STATUS = Convert.ToDecimal(_order.RECEIVABLE_STATUS);
                    receivable.STATEMENT_ID = null;
                    receivable.STATEMENT_BY = null;
                    receivable.STATEMENT_DATE = null;
                }
            }


            // Process rows for these receivables at status 40 get the execution stamp on linking
            // and lose it on unlinking.
            var receivableProcesses = GetReceivableProcess(receivableIds);
            foreach (var receivableProcess in receivableProcesses)
            {
                if (toRelated)
                {
                    receivableProcess.EXECUTE_DATE = DateTime.Now;
                    receivableProcess.EXECUTE_BY = User.UserID;
                }
                else
                {
                    receivableProcess.EXECUTE_DATE = null;
                    receivableProcess.EXECUTE_BY = null;
                }
                CommonMethod.AutoFillModelData(receivableProcess, _unity, true);
            }
        }

        /// <summary>
        /// 检查对账单对象Id
        /// </summary>
        /// <param name="dto"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckObjectId(BillingRecStatementEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.BILLING_OBJECT_NAME))
            {
                throw new BusinessException(C.R("Billing_000017"));
            }
        }

        /// <summary>
        /// 检查对账单是否为空
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查对账单状态
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckOrderStatus()
        {
            // Only New statements may be changed. The message starts with the statement ID so
            // batch results such as Delete's show which one failed.
            if (!_order.STATEMENT_STATUS.Equals(BillingRecStatementStatus.New))
            {
                throw new BusinessException($"{_order.STATEMENT_ID},{C.R("Billing_000018")}");
            }
        }

        /// <summary>
        /// 查询单个对账单
        /// </summary>
        /// <param name="statementId"></param>
        /// <returns></returns>
        private billing_rec_statement GetOrder(string statementId)
        {
            // Returns null when no statement matches; callers follow it with CheckExist.
            return _repo.Get<billing_rec_statement>(n => n.STATEMENT_ID == statementId);
        }

        /// <summary>
        /// 获取对账单明细
        /// </summary>
        /// <param name="statementId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        private List<billing_rec_statement_detail> GetDetails(string statementId, List<decimal> lineIds = null)
        {
            // null means all lines; a list filters to those line numbers, so an empty list returns
            // nothing.
            if (lineIds != null)
            {
                return _repo.GetByQuery<billing_rec_statement_detail>(n => n.STATEMENT_ID == statementId && lineIds.Contains(n.LINE_ID));
            }
            return _repo.GetByQuery<billing_rec_statement_detail>(n => n.STATEMENT_ID == statementId);
        }

        #endregion

        #region page2Edit

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="statementId"></param>
        /// <returns></returns>
        public BillingRecStatementEditDTO Get(string statementId)
        {
            var order = _repo.Get<billing_rec_statement>(n => n.STATEMENT_ID == statementId);
            var result = WmsAutoMapper.Mapper.Map<billing_rec_statement, BillingRecStatementEditDTO>(order);
            return result;
        }
        #endregion

        #region Receivable


        /// <summary>
        /// 检查应收凭证
        /// </summary>
        /// <param name="receivableIds"></param>
        public void CheckReceivable(List<string> receivableIds)
        {
            // Validates a receivable selection before any statement exists: a fresh _order is
            // built from the first receivable, then the same status and consistency checks as the
            // detail Create run against it.
            var receivables = GetReceivable(receivableIds);
            CheckReceivableExist(receivableIds, receivables);

            // An empty ID list passes the count check (0 equals 0) and then fails here, because
            // First throws on an empty list.
            var first = receivables.First();
            _order = new billing_rec_statement();
            // Only fields named in requiredReceiveField are copied; CheckReceivableConsistency
            // skips any field left unset.
            if (requiredReceiveField.Contains("CONTRACT_TYPE"))
            {
                _order.CONTRACT_TYPE = first.CONTRACT_TYPE_SC;
            }
            if (requiredReceiveField.Contains("BILLING_OBJECT_ID"))
            {
                _order.BILLING_OBJECT_ID = first.CHARGE_OBJECT_ID;
            }
            if (requiredReceiveField.Contains("RECEIVABLE_STATUS"))
            {
                _order.RECEIVABLE_STATUS = first.STATUS.ToString();
            }
            if (requiredReceiveField.Contains("PAYMENT_MODE"))
            {
                _order.PAYMENT_MODE = first.PAYMENT_MODE;
            }

            CheckReceivableStatus(receivables);
            CheckReceivableConsistency(receivables);
        }

        /// <summary>
        /// 获取应收凭证
        /// </summary>
        /// <param name="receivableIds"></param>
        /// <returns></returns>
        private List<billing_receivable> GetReceivable(List<string> receivableIds)
        {
            return _repo.GetByQuery<billing_receivable>(n => receivableIds.Contains(n.RECEIVABLE_ID));
        }

        /// <summary>
        /// 获取应收凭证进程
        /// </summary>
        /// <param name="receivableIds"></param>
        /// <returns></returns>
        private List<billing_invoice_status> GetReceivableProcess(List<string> receivableIds)
        {
            // Only receivable-type process rows at status 40 are returned.
            return _repo.GetByQuery<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID)
            && n.INVOICE_TYPE == InvoiceType.Receivable && n.STATUS == 40);
        }

        /// <summary>
        /// 检查应收凭证存在性
        /// </summary>
        /// <param name="receivableIds"></param>
        /// <param name="receivables"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckReceivableExist(List<string> receivableIds, List<billing_receivable> receivables)
        {
            // Compares counts only: unknown IDs, or one ID given twice, make the counts differ and
            // throw.
            if (receivableIds.Count != receivables.Count)
            {
                throw new BusinessException(C.R("Billing_000019"));
            }
        }

        /// <summary>
        /// 检查应收凭证状态
        /// </summary>
        /// <param name="receivables"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckReceivableStatus(List<billing_receivable> receivables)
        {

            var validStatus = new[] { (decimal)ReceivableStatus.Confirmed, (decimal)ReceivableStatus.Invoiced };
            // Each receivable must be Confirmed or Invoiced; a single other status fails the whole
            // list.
            if (receivables.Any(n => !validStatus.Contains(n.STATUS)))
            {
                throw new BusinessException(
                    $"{C.R("Billing_000020")}:{C.R("Billing_000021")},{C.R("Billing_000022")}");
            }
        }

        /// <summary>
        /// 检查业务一致性
        /// </summary>
        /// <param name="receivables"></param>
        private void CheckReceivableConsistency(List<billing_receivable> receivables)
        {
            // Each check runs only when the statement has that field set; the receivables must
            // then all carry that one value.
            if (!string.IsNullOrEmpty(_order.RECEIVABLE_STATUS))
            {
                var listStatus = receivables.Select(n => n.STATUS).Distinct();
                CheckConsistency(listStatus, Convert.ToDecimal(_order.RECEIVABLE_STATUS), "凭证状态");
            }

            if (!string.IsNullOrEmpty(_order.CONTRACT_TYPE))
            {
                var contractTypes = receivables.Select(n => n.CONTRACT_TYPE_SC).Distinct();
                CheckConsistency(contractTypes, _order.CONTRACT_TYPE, "合同类型");
            }

            if (!string.IsNullOrEmpty(_order.BILLING_OBJECT_ID))
            {
                var objectIds = receivables.Select(n => n.CHARGE_OBJECT_ID).Distinct();
                CheckConsistency(objectIds, _order.BILLING_OBJECT_ID, "计费对象");
            }
            if (!string.IsNullOrEmpty(_order.PAYMENT_MODE))
            {
                var paymentModes = receivables.Select(n => n.PAYMENT_MODE).Distinct();
                CheckConsistency(paymentModes, _order.PAYMENT_MODE, "结算方式");
            }

        }

        /// <summary>
        /// 检查一致性
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="orderVal"></param>
        /// <param name="type"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckConsistency<T>(IEnumerable<T> list, T orderVal, string type)
        {
            // Passes only when the list has exactly one distinct value and it equals orderVal.
            // Statuses {Confirmed, Invoiced} fail on the count, a lone Invoiced against Confirmed
            // fails on the value, and an empty list fails as well.
            if (list.Count() != 1 || !orderVal.Equals(list.First()))
            {
                throw new BusinessException(string.Format(C.R("Billing_000027"), C.R(type)));
            }
        }
        #endregion

        #region API

        /// <summary>
        /// 初始化参数，提供给API使用
        /// </summary>
        /// <param name="order"></param>
        public void InitParam(billing_rec_statement order)
        {
            // Lets API callers supply an already loaded statement for UpdateUdfFields; without
            // this call _order stays null and CheckExist throws.
            _order = order;
        }

        /// <summary>
        /// 更新自定义字段
        /// </summary>
        /// <param name="udfDto"></param>
        public void UpdateUdfFields(UDFSettingDTO udfDto)
        {
            CheckExist();
            // Copies the UDF values onto the fields with the O_BRS_ prefix, then refreshes the
            // autofill fields before the update.
            _order.Extend(udfDto, "O_BRS_");
            CommonMethod.AutoFillModelData(_order, _unity, true);
            _repo.Update(_order);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 批量修改对账单自定义字段参数
        /// </summary>
        public void UpdateUdf(List<string> orderIds, UDFSettingDTO udf)
        {
            var statementList = SearchOrderByIds(orderIds);

            // A null udf or no matching statements changes nothing, but the commit below still
            // runs.
            if (udf != null && statementList.Any())
            {
                foreach (var statement in statementList)
                {
                    statement.Extend(udf, "O_BRS_");
                }
            }
            // This path commits through the wrapped unit of work and makes no explicit Update
            // call.
            _unitofWorkWrap.Commit();
        }

        public List<billing_rec_statement> SearchOrderByIds(List<string> orderIds)
        {
            return _repo.GetByQuery<billing_rec_statement>(n => orderIds.Contains(n.STATEMENT_ID));
        }
        #endregion

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 查询应收对账单
        /// </summary>
        public List<SCM.WMS7.DTO.Query.BillingRecStatementQueryDTO> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<billing_rec_statement, SCM.WMS7.DTO.Query.BillingRecStatementQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 审核: each statement goes through the approval processor on its own; a failure is
        /// recorded as IS_OK "N" with its message and the other IDs are still attempted.
        /// </summary>
        public List<SyncResult> Approved(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<Common.Processor.BillingStatement.ApprovedProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
            });
        }

        /// <summary>
        /// 取消审核
        /// </summary>
        public List<SyncResult> CancelApproved(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                // Cancellation resolves the processor through its interface; as with Exceute,
                // SetData must come first.
                var processor = _unity.Resolve<Common.Processor.BillingStatement.IApprovedProcessor>();
                processor.SetData(statementId);
                processor.Cancel();
            });
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public List<SyncResult> Closed(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<Common.Processor.BillingStatement.ClosedProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
            });
        }

        /// <summary>
        /// 提交
        /// </summary>
        public List<SyncResult> Submit(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                // Submit and CancelSubmit use the same processor type and differ only in calling
                // Exceute or Cancel after SetData.
                var processor = _unity.Resolve<Common.Processor.BillingStatement.SubmitProcessor>();
                processor.SetData(statementId);
                processor.Exceute();
            });
        }

        /// <summary>
        /// 取消提交
        /// </summary>
        public List<SyncResult> CancelSubmit(List<string> statementIds)
        {
            return ForEachStatement(statementIds, statementId =>
            {
                var processor = _unity.Resolve<Common.Processor.BillingStatement.SubmitProcessor>();
                processor.SetData(statementId);
                processor.Cancel();
            });
        }

        /// <summary>
        /// Results keep the input order, and an ID given twice is processed and reported twice.
        /// </summary>
        private static List<SyncResult> ForEachStatement(List<string> statementIds, Action<string> process)
        {
            var syncs = new List<SyncResult>();
            foreach (string statementId in statementIds)
            {
                try
                {
                    process(statementId);
                    syncs.Add(new SyncResult() { DATA_ID = statementId, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    syncs.Add(new SyncResult() { DATA_ID = statementId, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return syncs;
        }

        /// <summary>
        /// 查询对账单明细
        /// </summary>
        public List<BillingRecStatementDetailQueryDTO> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // The whole page is materialised into a list before it is mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<BillingRecStatementDetailQueryDTO>>(_repo.GetByPage<billing_rec_statement_detail>(searchParameters).ToList());
        }

        /// <summary>
        /// 获取明细, null when the line does not exist
        /// </summary>
        public BillingRecStatementDetailEditDTO GetDetail(string statementId, decimal lineId)
        {
            var detail = _repo.Get<billing_rec_statement_detail>(n => n.STATEMENT_ID == statementId && n.LINE_ID == lineId);
            return detail == null ? null : WmsAutoMapper.Mapper.Map<billing_rec_statement_detail, BillingRecStatementDetailEditDTO>(detail);
        }

        /// <summary>
        /// 查询支付记录
        /// </summary>
        public List<TeldefenStatementPaymentDto> SearchPaymentList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // The payment, payment-line and refund searches follow one pattern: the repository
            // pages the given table by the search parameters, and the mapper converts the listed
            // page.
            return WmsAutoMapper.Mapper.Map<List<TeldefenStatementPaymentDto>>(_repo.GetByPage<tt_teldefen_statement_payment>(searchParameters).ToList());
        }

        /// <summary>
        /// 查询支付明细
        /// </summary>
        public List<StatementPaymentLineDTO> SearchPaymentLineList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<StatementPaymentLineDTO>>(_repo.GetByPage<tt_teldefen_statement_payment_line>(searchParameters).ToList());
        }

        /// <summary>
        /// 查询退款记录
        /// </summary>
        public List<TeldefenStatementPaymentRefundDto> SearchPaymentRefundList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<TeldefenStatementPaymentRefundDto>>(_repo.GetByPage<tt_teldefen_statement_refund>(searchParameters).ToList());
        }

        /// <summary>
        /// 生成结算单号
        /// </summary>
        private string GenerateId()
        {
            // IDs come from the shared generator under the BILLING_REC_STATEMENT key, so statement
            // numbers follow its sequence rather than any input.
            return NextNumGenService.GetInstance().GenNextNumStr("BILLING_REC_STATEMENT");
        }
    }
}
