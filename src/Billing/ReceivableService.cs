/*
 * Maintains billing receivables: moving them to another charge object, recalculating their charges
 * from contract rates, confirming them, and deleting them along with their detail and status rows.
 * An instance is stateful. Init loads one billing_receivable into _receivable, and the lazy
 * Details and AllStatus lists, Confirm, Delete and the status checks all act on that current
 * receivable, so Init must run before them. The unit of work, repository and warehouse model are
 * resolved from one IWmsWorkContext in the constructor, and writes are saved through
 * _unitofWork.Commit. GetContract and GetRateByQueryString first look for contracts with matching
 * timing 10 that are valid now, and only fall back to timing 20 contracts valid on the bill date.
 */
using SCM.Message.DTO;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WMSCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using C = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Billing
{
    public partial class ReceivableService : IReceivableService
    {
        #region Field

        /// <summary>
        /// Work context that the unit of work, repository and warehouse are resolved from. It is
        /// also passed on to BillingService, CommonMethod and SysCodeSetting calls.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Its DataContext is used directly to add and remove entities and to open the explicit
        /// transaction in ReCalcBillingChargeByRPId. Commit(true) follows each logical change.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Repository used for every query and for Update, Delete, BatchDelete and BatchInsert in
        /// this class.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Backing field for LoginUser. It stays null until the property is first read.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;


        /// <summary>
        /// 登陆用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // The session user is fetched on first use and reused for the lifetime of this
                // instance, so later reads make no new UserContext call.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Current receivable read by Details, AllStatus, CheckExist, CheckStatus, Confirm, Delete
        /// and GetServiceTypes. It is set by Init and, per item, inside the
        /// ReCalcBillingChargeByRPId loop.
        /// </summary>
        private billing_receivable _receivable;

        private List<billing_receivable_detail> _details;
        /// <summary>
        /// 应收Detail
        /// </summary>
        public List<billing_receivable_detail> Details
        {
            get
            {
                // Loaded once for the current receivable. Reset sets it back to null, so the first
                // read after Init queries again for the new receivable.
                if (_details == null)
                {
                    _details = _repo.GetByQuery<billing_receivable_detail>(n => n.RECEIVABLE_ID == _receivable.RECEIVABLE_ID);
                }
                return _details;
            }
        }
        private List<billing_invoice_status> _allStatus;

        /// <summary>
        /// 状态变化Detail
        /// </summary>
        public List<billing_invoice_status> AllStatus
        {
            get
            {
                if (_allStatus == null)
                {
                    // Only status rows of invoice type Receivable that belong to the current
                    // receivable. Confirm picks its status-20 row from this list.
                    _allStatus = _repo.GetByQuery<billing_invoice_status>(n => n.INVOICE_ID == _receivable.RECEIVABLE_ID
                                                                            && n.INVOICE_TYPE == InvoiceType.Receivable);
                }
                return _allStatus;
            }
            // Used by SetRelatedData to inject rows loaded in bulk, which replaces the lazy query
            // for this receivable.
            set { _allStatus = value; }
        }
        /// <summary>
        /// Cache for GetBillingObject. Reset does not clear it, so once loaded it keeps the first
        /// object until the instance is discarded.
        /// </summary>
        private object _billingObject;
        /// <summary>
        /// Statuses from which Delete may remove a receivable. The constructor sets it to 10;
        /// Delete(id, status) and SetCanDelStatus replace the whole list.
        /// </summary>
        private List<decimal> _canDelectStatus;
        /// <summary>
        /// Warehouse model of the work context. Its WH_GID is stamped on new status rows, and the
        /// model is passed to BillingService when charges are recalculated and saved.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Code setting for the BUSINESS_TYPE category, built from the same work context as the
        /// other dependencies.
        /// </summary>
        private SysCodeSetting _businessType;

        #endregion
        #region Fun
        #region 构造
        /// <summary>
        ///     构造
        /// </summary>
        public ReceivableService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Must run before any other statement that touches _repo or _unitofWork, since both
            // are assigned there.
            InitUnity();
            // Default deletable status. With only 10 in the list, Delete() rejects any receivable
            // in any other status.
            _canDelectStatus = new List<decimal>() { 10 };
            _businessType = new SysCodeSetting(SysCodeSetting.BUSINESS_TYPE, unity);
        }
        #endregion
        #region 编辑金额
        /// <summary>
        /// 编辑金额
        /// </summary>
        /// <param name="param"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public WebApiResult SaveEditAmountObject(ReceivableParam param, string id)
        {
            // Comma-separated ids with empty entries dropped, so "A,,B," becomes [A, B].
            var ids = id.Split(new[] {
                    ','
                }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // One query for all ids. Ids with no matching receivable simply do not appear in the
            // list.
            var receivableList = _repo.GetByQuery < billing_receivable > (q => ids.Contains(q.RECEIVABLE_ID));

            if (receivableList.Count > 0)
            {
                // Iterates backwards because non-New items are removed in place. Walking forwards
                // would skip the element that shifts into the removed slot.
                for (int i = receivableList.Count - 1; i > -1; i--)
                {
                    var item = receivableList[i];
                    // Only receivables still in status New take the new charge object. The rest
                    // are dropped, so they are neither recalculated nor updated.
                    if (item.STATUS == (decimal)CommonStatus.New)
                    {
                        item.CHARGE_OBJECT_ID = param.CHARGE_OBJECT_ID;
                        // The name is resolved by the receivable's own contract type, and is empty
                        // when no matching owner, customer, vendor or carrier is found.
                        item.CHARGE_OBJECT_NAME = GetObjectName(param.CHARGE_OBJECT_ID, item.CONTRACT_TYPE_SC);
                    }
                    else
                    {
                        receivableList.Remove(item);
                    }
                }
            }
            else
            {
                // None of the given ids matched a receivable.
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("Billing_000028")
                };
            }
            // Recalculation runs only when IS_REPEAT_AMOUNT is "Y". If it fails, its result is
            // returned before any Update or Commit in this method.
            if (param.IS_REPEAT_AMOUNT == "Y" && receivableList.Count > 0)
            {
                var result = RepeatAmount(receivableList);
                if (result.EXEC_RESULT == "N")
                {
                    return result;
                }
            }
            foreach (var receivable in receivableList)
            {
                // Each remaining receivable, now carrying its new charge object and any totals
                // changed by RepeatAmount, is marked for update.
                _repo.Update(receivable);
            }


            // The list is empty here when every matched receivable was in a status other than New,
            // and the second error message is returned.
            if (receivableList.Count > 0)
            {
                // One commit saves the charge object edits together with the detail deletes and
                // additions that RepeatAmount staged on the data context.
                _unitofWork.Commit(true);
                return new WebApiResult
                {
                    EXEC_RESULT = "Y"
                };
            }

            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("Billing_000029") };
        }

        #endregion
        #region 重算计费对象费用
        /// <summary>
        /// 重算计费对象费用
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public SyncResult ReCalcBillingChargeByRPId(ReceivableParam param)
        {
            // One database transaction spans all receivables of the batch. The inner Commit(true)
            // calls run inside it, and the catch rolls everything back on any exception.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // RECEIVABLE_PAYABLE_ID is required. It selects the receivables by their
                    // RECEIVABLE_UDF6 value.
                    if (string.IsNullOrEmpty(param.RECEIVABLE_PAYABLE_ID))
                    {
                        throw new BusinessException(C.R("Billing_000031"));
                    }
                    // Both target ids must be present before any receivable is read.
                    CheckRequired(param);
                    // Every receivable sharing that RECEIVABLE_UDF6 value is processed in turn. An
                    // empty result does nothing and still reports success.
                    var receivableList = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == param.RECEIVABLE_PAYABLE_ID);
                    foreach (var receivable in receivableList)
                    {
                        // A receivable that already has an invoice number aborts the whole batch,
                        // including receivables changed earlier in the loop.
                        if (!string.IsNullOrEmpty(receivable.INVOICE_NO))
                        {
                            throw new BusinessException(string.Format(C.R("Billing_000032"), receivable.RECEIVABLE_ID));
                        }
                        var billingChargeParameters = new BillingChargeParameters();
                        if (billingChargeParameters.bCharge == null)
                        {
                            billingChargeParameters.bCharge = new BillingCharge();
                        }
                        if (billingChargeParameters.bCharge.BillingChargeLines == null)
                        {
                            billingChargeParameters.bCharge.BillingChargeLines = new List<BillingChargeLine>();
                        }
                        // Marks the parameters for a search-check calculation before they are
                        // passed to the billing service.
                        billingChargeParameters.IsSearchCheck = true;
                        // Made current so that GetServiceTypes and GetBillingObject read this
                        // receivable's business type and order.
                        _receivable = receivable;
                        var chargeObjectId = receivable.CHARGE_OBJECT_ID;
                        // RECEIVABLE_UDF9 holds the billing charge object recorded by an earlier
                        // recalculation, and the charge object itself is used when it is empty.
                        // Example: CHARGE_OBJECT_ID A with empty UDF9 gives old value A; after
                        // recalculating to B, UDF9 is B and the next call compares against B.
                        var oldChargeObjectId = string.IsNullOrEmpty(receivable.RECEIVABLE_UDF9) ? chargeObjectId : receivable.RECEIVABLE_UDF9;
                        // A request that changes neither the billing object nor the charge object
                        // is rejected as a no-op.
                        if (oldChargeObjectId == param.BILLING_CHARGE_OBJECT_ID && chargeObjectId == param.CHARGE_OBJECT_ID)
                        {
                            throw new BusinessException(C.R("Billing_000033"));
                        }
                        // Resolved from the same work context, so its saves go through the same
                        // unit of work this method commits.
                        var billingService = _unity.Resolve<BillingService>();

                        //计费对象有变化
                        if (oldChargeObjectId != param.BILLING_CHARGE_OBJECT_ID)
                        {
                            //获取合同  根据合同获取计价条款
                            var contracts = GetContract(receivable.CONTRACT_TYPE_SC,
                                param.BILLING_CHARGE_OBJECT_ID,
                                receivable.RECEIVABLE_DATE.Value);
                            // Throws unless exactly one contract matched. The First call that
                            // follows therefore always finds an element.
                            CheckContractUnique(contracts);
                            var contract = contracts.First();
                            // All rates of that contract for the receivable's business type, with
                            // no charge-type condition.
                            var rateList = GetRateList(contract.CONTRACT_ID, receivable.BILLING_BUSINESS_TYPE_SC, null);
                            // Filters rateList in place, since the list object itself is passed on
                            // to the billing service.
                            FilterRate(rateList, billingChargeParameters);

                            // Filtering can empty the list even when the contract exists, so the
                            // count is checked only after FilterRate.
                            if (rateList.Count == 0)
                            {
                                throw new BusinessException(C.R("没有能够匹配的合同费率"));
                            }

                            PriceMethodPara priceMethodPara = new PriceMethodPara();
                            //生成计价方式参数
                            if (receivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Outbound)//出库单业务
                            {
                                // For outbound receivables, pricing reads pick-list rows of the
                                // shipping order whose PICK_UDF3 equals RECEIVABLE_UDF1. Other
                                // business types carry only TypeSC and ObjectId.
                                priceMethodPara.PrimaryName = "SHIPPING_ORDER_ID";
                                priceMethodPara.PrimaryValue = receivable.BILLING_ORDER_ID;
                                priceMethodPara.TableName = "v_shipping_pick_list";
                                priceMethodPara.LineFieldName = "PICK_UDF3";
                                priceMethodPara.LineFieldValue = receivable.RECEIVABLE_UDF1;
                            }
                            priceMethodPara.TypeSC = contract.CONTRACT_TYPE_SC;
                            // Contract type and charge object come from the newly matched
                            // contract, not from the receivable.
                            priceMethodPara.ObjectId = contract.CHARGE_OBJECT_ID;
                            // The calculation period is the current time, not the receivable date.
                            billingChargeParameters.TimePeriod = DateTime.Now;
                            billingChargeParameters.InReceivableId = receivable.RECEIVABLE_ID; //出库重算费用时需要用到的参数
                            billingChargeParameters.ReceivableType = ReceivableType.Receivable;//应收应付的类型
                            billingChargeParameters.IsShippingEquipmentFomatQty = true; //是否格式化出库装柜数量（当设置为true时，将装柜数量改为Floor处理，否则为ceiling）
                            billingChargeParameters.IsTakeOne = true;
                            // Order and external order ids are read before the calculation so they
                            // can be copied onto the result.
                            var orderId = receivable.BILLING_ORDER_ID;
                            var externOrderId = receivable.BILLING_EXTERN_ORDER_ID;
                            // Service types are derived from the current receivable via
                            // GetServiceTypes.
                            var billCharge = billingService.RepeatCalculationBillCharge(_unity, rateList, GetServiceTypes(), priceMethodPara, billingChargeParameters, _whModel);
                            // The result keeps the receivable's existing charge object id, while
                            // its name is looked up from the requested CHARGE_OBJECT_ID.
                            billCharge.CHARGE_OBJECT_ID = chargeObjectId;
                            billCharge.CHARGE_OBJECT_NAME = GetObjectName(param.CHARGE_OBJECT_ID, receivable.CONTRACT_TYPE_SC);
                            billCharge.BILLING_BUSINESS_TYPE_SC = receivable.BILLING_BUSINESS_TYPE_SC;
                            billCharge.BILLING_ORDER_ID = orderId;
                            billCharge.BILLING_EXTERN_ORDER_ID = externOrderId;
                            // The billing service saves the recalculated charge. The original
                            // receivable then records the new billing object in UDF9, which the
                            // check on the next call reads.
                            billingService.SaveBillingReceivable(_unity, billCharge, priceMethodPara, billingChargeParameters, _whModel);
                            receivable.RECEIVABLE_UDF9 = param.BILLING_CHARGE_OBJECT_ID;
                            _repo.Update(receivable);
                            // This commit happens inside the outer transaction, so a later failure
                            // in the loop still undoes it.
                            _unitofWork.Commit(true);
                        }

                        //应收对象有变化
                        if (chargeObjectId != param.CHARGE_OBJECT_ID)
                        {
                            // The charge object changes independently of the billing object. Both
                            // branches can run for the same receivable.
                            receivable.CHARGE_OBJECT_ID = param.CHARGE_OBJECT_ID;
                            receivable.CHARGE_OBJECT_NAME = GetObjectName(param.CHARGE_OBJECT_ID, receivable.CONTRACT_TYPE_SC);


                            PriceMethodPara nullpriceMethodPara = new PriceMethodPara();

                            // The payment mode is looked up for the new charge object by contract
                            // type and business type. A fresh, empty PriceMethodPara is passed by
                            // ref.
                            var paymentId = billingService.GetPaymentID(_unity, receivable.CONTRACT_TYPE_SC, receivable.CHARGE_OBJECT_ID, receivable.BILLING_BUSINESS_TYPE_SC, ref nullpriceMethodPara);
                            var oldpaymentId = receivable.PAYMENT_MODE;
                            receivable.PAYMENT_MODE = paymentId;
                            _repo.Update(receivable);
                            //变更的应收支付方式与原应收不一致
                            if (oldpaymentId != paymentId)
                            {
                                // A changed payment mode sends the receivable back to New and
                                // clears the execution data of its status rows.
                                receivable.STATUS = (decimal)CommonStatus.New;
                                // Status rows of invoice type "10" for this receivable, in SEQ_NO
                                // order.
                                var allStatus = _repo.GetQueryableByQuery<billing_invoice_status>(q => q.INVOICE_ID == receivable.RECEIVABLE_ID && q.INVOICE_TYPE == "10").OrderBy(o => o.SEQ_NO)
                                    .ToList();
                                //重置物流状态
                                foreach (var item in allStatus)
                                {
                                    // New rows keep their execution data. Every other row has its
                                    // executor and execution date cleared.
                                    if (item.STATUS != CommonStatus.New)
                                    {
                                        item.EXECUTE_DATE = null;
                                        item.EXECUTE_BY = null;
                                        _repo.Update(item);
                                    }
                                }

                                //处理自动状态(作废创建即存在)
                                if (paymentId != "S100" && paymentId != "10")//非S100和10不需要生成自动状态
                                {
                                    //当状态中存在作废和自动状态则删除这个状态
                                    //最新修改让状态增加配置项，自动和作废单据不需要增加
                                    if (allStatus.Any(f => f.STATUS == 25 || f.STATUS == 30))
                                    {
                                        // For payment modes other than "S100" and "10", any rows
                                        // with status 25 or 30 are deleted in one batch.
                                        var status = new List<int>() { 25, 30 };
                                        _repo.BatchDelete<billing_invoice_status>(d =>
                                            d.INVOICE_ID == receivable.RECEIVABLE_ID && d.INVOICE_TYPE == "10" && status.Contains(d.STATUS));
                                    }
                                }
                                else
                                {
                                    // For payment modes "S100" and "10", rows for 25 and 30 are
                                    // added only when neither exists yet, so repeated calls create
                                    // no duplicates.
                                    if (!allStatus.Any(f => f.STATUS == 25 || f.STATUS == 30))
                                    {
                                        //应收付状态的配置值
                                        var loginUser = UserContext.GetLoginUser();
                                        // Names and keys come from the BillingInvoiceStatus code
                                        // dictionary. A key missing from it gets no row, and
                                        // SEQ_NO equals the numeric status code.
                                        var dict = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", _unity);
                                        var list = new List<billing_invoice_status>();
                                        var statusList = new List<string> { "25", "30" };
                                        foreach (var item in dict.Where(w => statusList.Contains(w.Key)))
                                        {
                                            if (item.Key != "16")
                                            {
                                                list.Add(new billing_invoice_status()
                                                {
                                                    GUID = Guid.NewGuid().ToString("N"),
                                                    WH_ID = _whModel.WH_GID,
                                                    INVOICE_TYPE = InvoiceType.Receivable,
                                                    INVOICE_ID = receivable.RECEIVABLE_ID,
                                                    STATUS = int.Parse(item.Key),
                                                    STATUS_NAME = item.Value,
                                                    SEQ_NO = int.Parse(item.Key),
                                                    CREATED_BY = loginUser.UserID,
                                                    CREATED_DATE = DateTime.Now
                                                });
                                            }
                                        }
                                        // Inserts whatever the loop produced, which may be zero,
                                        // one or two rows.
                                        _repo.BatchInsert(list.ToArray());
                                    }
                                }

                                // The status reset to New and the new payment mode are written
                                // together.
                                _repo.Update(receivable);

                                //自动审核应收凭证
                                var contract = _repo.Get<billing_contract>(q => q.CONTRACT_ID == receivable.CONTRACT_ID);
                                // When the contract has automatic audit set, Init makes this
                                // receivable current and clears the cached lists. Confirm then
                                // needs status 10 and an existing status-20 row, and throws
                                // otherwise, which rolls back the whole batch.
                                if (contract != null && contract.IS_AUTO_AUDIT_CREDENCE == "Y")
                                {
                                    Init(receivable);
                                    Confirm();
                                }
                            }
                            // Commits the charge object change even when the payment mode stayed
                            // the same.
                            _unitofWork.Commit(true);
                        }
                    }
                    // Reached only after every receivable succeeded, so the batch is saved all or
                    // nothing.
                    trans.Commit();


                }
                catch (Exception e)
                {
                    // Any exception, business or otherwise, resets the unit of work, rolls back
                    // the transaction and is returned as IS_OK "N" with its message.
                    UnitOfWorkExtension.Reset(_unitofWork);
                    trans.Rollback();
                    return new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    };
                }
            }



            // Success is reported with a fixed resource message.
            return new SyncResult
            {
                IS_OK = "Y",
                ERROR_MSG = C.R("Billing_000034")
            };
        }
        /// <summary>
        /// 筛选费率: narrows the contract's rates in place to the rate the charge parameters name (RateId, when set) and drops
        /// the copied rates the SYS-10056 setting excludes (CommonMethod.EliminateRate, as the storage charge does).
        /// </summary>
        private void FilterRate(List<v_contract_rate_charge> rateList, BillingChargeParameters parameters)
        {
            // When RateId is empty, every rate that EliminateRate keeps passes. Otherwise only
            // rates with that exact RATE_ID remain.
            var kept = CommonMethod.EliminateRate(rateList, _unity).Where(r => string.IsNullOrEmpty(parameters.RateId) || r.RATE_ID == parameters.RateId).ToList();
            // Clear and AddRange change the caller's list object instead of assigning a new one,
            // so ReCalcBillingChargeByRPId sees the filtered rates.
            rateList.Clear();
            rateList.AddRange(kept);
        }

        #endregion
        #region 根据计价结果生成Detail

        /// <summary>
        ///     根据计价结果生成Detail
        /// </summary>
        /// <param name="billCharge">计价结果</param>
        private List<billing_receivable_detail> BuildDetail(BillingCharge billCharge)
        {
            // Empty when the charge has no lines or a null line list.
            var receivableDetails = new List<billing_receivable_detail>();
            if (billCharge.BillingChargeLines != null && billCharge.BillingChargeLines.Any())
            {
                decimal line_id = 1;
                foreach (var bcline in billCharge.BillingChargeLines)
                {
                    var receivableDetial = new billing_receivable_detail();
                    WmsAutoMapper.Mapper.Map(bcline, receivableDetial);
                    receivableDetial.RECEIVABLE_ID = _receivable.RECEIVABLE_ID;
                    receivableDetial.LINE_ID = line_id;
                    // Contract price starts equal to the billing price, and contract charge and
                    // receivable charge both equal the line charge. A null billing quantity is
                    // stored as original quantity 0.
                    receivableDetial.CONTRACT_PRICE = receivableDetial.BILLING_PRICE;
                    receivableDetial.RECEIVABLE_STATUS_SC = CommonStatus.New.ToString();
                    receivableDetial.ORIGINAL_BILLING_QTY = receivableDetial.BILLING_QTY.GetValueOrDefault();
                    receivableDetial.CONTRACT_CHARGE = bcline.CHARGE;
                    receivableDetial.RECEIVABLE_CHARGE = bcline.CHARGE;
                    receivableDetial.IS_SYS = "Y";
                    // AutoFillModelData is applied to each detail after its billing fields are
                    // set.
                    CommonMethod.AutoFillModelData(receivableDetial, _unity);
                    receivableDetails.Add(receivableDetial);
                    line_id++;
                }
            }
            return receivableDetails;
        }
        #endregion
        #region 检查合同是否唯一
        /// <summary>
        ///     检查合同是否唯一
        /// </summary>
        private void CheckContractUnique(List<billing_contract> contracts)
        {
            // No contract matched either the current-time query or the bill-date fallback in
            // GetContract.
            if (contracts.Count == 0)
            {
                throw new BusinessException(C.R("Billing_000035"));
            }
            // More than one candidate makes the target contract ambiguous, so recalculation stops.
            if (contracts.Count > 1)
            {
                throw new BusinessException(C.R("Billing_000036"));
            }
        }
        #endregion
        #region 检查重计费参数是否存在
        /// <summary>
        /// Both the charge object and the billing charge object must be given. An empty string
        /// counts as missing.
        /// </summary>
        private void CheckRequired(ReceivableParam param)
        {
            if (string.IsNullOrEmpty(param.CHARGE_OBJECT_ID))
            {
                throw new BusinessException(C.R("Billing_000037"));
            }
            if (string.IsNullOrEmpty(param.BILLING_CHARGE_OBJECT_ID))
            {
                throw new BusinessException(C.R("Billing_000038"));
            }
        }
        #endregion
        #region 检查数据是否存在

        /// <summary>
        /// Guards against Init having found no receivable for the given id.
        /// </summary>
        private void CheckExist()
        {
            if (_receivable == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        #endregion
        #region 获取对象名称
        /// <summary>
        /// 获取对象名称
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public string GetObjectName(string id, string type)
        {
            // Four contract types map to four master tables. Any other type, or an id with no
            // record, yields an empty string rather than null.
            if (type == BillObjectType.Owner)
            {
                var model = _repo.GetByID<owner>(id);
                if (model != null)
                {
                    return model.OWNER_NAME;
                }
            }
            else if (type == BillObjectType.Customer)
            {
                var model = _repo.GetByID<customer>(id);
                if (model != null)
                {
                    return model.CUSTOMER_NAME;
                }
            }
            else if (type == BillObjectType.Vendor)
            {
                var model = _repo.GetByID<vendor>(id);
                if (model != null)
                {
                    return model.VENDOR_NAME;
                }
            }
            else if (type == BillObjectType.Carrier)
            {
                var model = _repo.GetByID<carrier>(id);
                if (model != null)
                {
                    return model.CARRIER_NAME;
                }
            }
            return string.Empty;
        }
        #endregion


        #region 费用未匹配时重算

        /// <summary>
        /// 根据应收凭证集合重算应收凭证
        /// </summary>
        /// <param name="receivableList"></param>
        /// <returns></returns>
        public WebApiResult RepeatAmount(List<billing_receivable> receivableList)
        {
            // Resolved once and shared by every detail recalculated in this call.
            var billingService = _unity.Resolve<BillingService>();
            try
            {
                // Details and rate filters for all receivables are loaded in two queries rather
                // than one per receivable.
                var ids = receivableList.Select(s => s.RECEIVABLE_ID).ToList();
                var receivableDetalList = _repo.GetByQuery<billing_receivable_detail>(q => ids.Contains(q.RECEIVABLE_ID));
                var rateids = receivableDetalList.Select(s => s.RATE_ID).Distinct().ToList();
                var ratefilterlist = _repo.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID));

                foreach (var item in receivableList)
                {
                    // Only system-generated details, with IS_SYS "Y", are recalculated. Manually
                    // added details and their amounts are left untouched.
                    var detailList = receivableDetalList.Where(w => w.RECEIVABLE_ID == item.RECEIVABLE_ID && w.IS_SYS == "Y").ToList();

                    foreach (var detailitem in detailList)
                    {
                        // Candidate rates that match the detail's original rate on constraints and
                        // filters.
                        var rateList = GetRateList(item, detailitem, ratefilterlist);
                        if (rateList.Count == 0)
                        {
                            // Returns at the first detail without a matching rate. Changes already
                            // made to earlier details in this call stay on the context and on the
                            // receivable objects.
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("Billing_000030") };
                        }

                        // The price inputs reuse what the detail stored when it was first priced.
                        // A null BILLING_QTY is priced as 0.
                        var priceMethodPara =
                            new PriceMethodPara
                            {
                                ObjectId = item.CHARGE_OBJECT_ID,
                                TypeSC = item.CONTRACT_TYPE_SC,
                                AmountQty = detailitem.BILLING_QTY ?? 0,
                                GroupID = detailitem.BILLING_LEVEL_FILED,
                                GroupValue = detailitem.BILLING_LEVEL_VALUE_ID,
                                ConstraintID = detailitem.BILLING_CONSTRAINT_FIELD,
                                ConstraintValue = detailitem.BILLING_CONSTRAINT_VALUE,
                                TimePeriod = detailitem.TIME_PERIOD,
                                TableName = detailitem.BILLING_TABLE,
                                TableField = detailitem.BILLING_FIELD
                            };

                        //重新计算费用
                        //读取价格
                        var billCharge = billingService.RepeatCalculationBillCharge(_unity, rateList, new List<string>(), priceMethodPara);

                        //处理
                        if (billCharge.BillingChargeLines != null && billCharge.BillingChargeLines.Any())
                        {
                            item.TOTAL_CONTRACT_CHARGE = item.TOTAL_CONTRACT_CHARGE - detailitem.CONTRACT_CHARGE;
                            item.TOTAL_RECEIVABLE_CHARGE = item.TOTAL_RECEIVABLE_CHARGE - detailitem.RECEIVABLE_CHARGE;
                            // Removed both from the database and from the local list, so the next
                            // line id is computed from the lines that remain.
                            _repo.Delete<billing_receivable_detail>(d =>
                                    d.RECEIVABLE_ID == item.RECEIVABLE_ID && d.LINE_ID == detailitem.LINE_ID);
                            receivableDetalList.Remove(receivableDetalList.FirstOrDefault(f =>
                                    f.RECEIVABLE_ID == item.RECEIVABLE_ID && f.LINE_ID == detailitem.LINE_ID));

                            var newdetailList = new List<billing_receivable_detail>();
                            decimal lineId = decimal.Zero;
                            var xtdetailList = receivableDetalList.Where(w => w.RECEIVABLE_ID == item.RECEIVABLE_ID);
                            if (xtdetailList.Any())
                            {
                                lineId = xtdetailList.Max(m => m.LINE_ID) + 1;
                            }

                            if (lineId == decimal.Zero)
                            {
                                lineId = 1;
                            }

                            foreach (var bcline in billCharge.BillingChargeLines)
                            {
                                var receivableDetial = new billing_receivable_detail();
                                WmsAutoMapper.Mapper.Map(bcline, receivableDetial);
                                receivableDetial.RECEIVABLE_ID = item.RECEIVABLE_ID;
                                receivableDetial.LINE_ID = lineId;
                                receivableDetial.CONTRACT_PRICE = receivableDetial.BILLING_PRICE;
                                receivableDetial.RECEIVABLE_STATUS_SC = CommonStatus.New.ToString();
                                receivableDetial.ORIGINAL_BILLING_QTY = receivableDetial.BILLING_QTY.GetValueOrDefault();
                                receivableDetial.CONTRACT_CHARGE = bcline.CHARGE;
                                receivableDetial.RECEIVABLE_CHARGE = bcline.CHARGE;
                                receivableDetial.IS_SYS = "Y";
                                // Each new line's charges go straight into the header totals, so
                                // totals and details stay consistent.
                                item.TOTAL_CONTRACT_CHARGE = item.TOTAL_CONTRACT_CHARGE + receivableDetial.CONTRACT_CHARGE;
                                item.TOTAL_RECEIVABLE_CHARGE = item.TOTAL_RECEIVABLE_CHARGE + receivableDetial.RECEIVABLE_CHARGE;
                                CommonMethod.AutoFillModelData(receivableDetial, _unity);
                                newdetailList.Add(receivableDetial);
                                // Added to the local list too, so later details of the same
                                // receivable continue numbering above these lines.
                                receivableDetalList.Add(receivableDetial);
                                lineId++;
                            }

                            // Only staged on the context here. The caller's commit saves the
                            // additions together with the deletes.
                            _unitofWork.DataContext.billing_receivable_detail.AddRange(newdetailList);

                            //更新应收更改的信息
                            item.CONTRACT_ID = billCharge.CONTRACT_ID;
                            // Contract, payment mode and transaction come from the latest
                            // recalculated detail. With several details, the last one processed
                            // wins.
                            item.CONTRACT_NAME = billCharge.CONTRACT_NAME;
                            item.PAYMENT_MODE = billingService.GetPaymentID(_unity, billCharge.CONTRACT_TYPE_SC, billCharge.CHARGE_OBJECT_ID, billCharge.BILLING_BUSINESS_TYPE_SC,
                                ref priceMethodPara, billCharge.CONTRACT_ID);
                            item.TRANSACTION_ID = billCharge.TRANSACTION_ID;
                        }
                        else
                        {
                            // The rate matched but produced no charge lines. The error names the
                            // receivable, the detail line and the transaction.
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("Billing_000039"), item.RECEIVABLE_ID, detailitem.LINE_ID, billCharge.TRANSACTION_ID) };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during recalculation becomes an "N" result carrying its message
                // instead of propagating.
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = e.Message };
            }
            return new WebApiResult { EXEC_RESULT = "Y" };
        }

        #endregion

        #region 重新匹配计费
        /// <summary>
        /// 根据应收凭证明细重新匹配费率
        /// </summary>
        /// <param name="rateModel"></param>
        /// <param name="detailModel"></param>
        /// <param name="ratefilterlist"></param>
        /// <returns></returns>
        private List<v_contract_rate_charge> GetRateList(billing_receivable rateModel, billing_receivable_detail detailModel, List<billing_rate_filter> ratefilterlist)
        {
            // Filled through the ref parameter of GetRateByQueryString with the filter rows of
            // every candidate rate.
            var filterlist = new List<billing_rate_filter>();
            var typeini = new RateContractType()
            {
                BusinessType = rateModel.BILLING_BUSINESS_TYPE_SC,
                TypeSC = rateModel.CONTRACT_TYPE_SC,
                ObjectId = rateModel.CHARGE_OBJECT_ID,
                ReceiveType = ReceivableType.Receivable,
                ChargeType = detailModel.CHARGE_TYPE_SC
            };
            string rateid = detailModel.RATE_ID;
            // The original rate's constraint, if any, decides whether candidates must share its
            // transport mode.
            var rateconstraint = _repo.Get<billing_rate_constraint>(q => q.RATE_ID == rateid);
            // Candidates are matched on charge object, contract type, business type, receivable
            // type and the detail's charge type, using the receivable date for the fallback
            // contracts.
            var ratelist = GetRateByQueryString(_unity, typeini, ref filterlist, rateModel.RECEIVABLE_DATE.Value);
            // When the original rate had a constraint, only candidates with a constraint of the
            // same transport mode survive. If none do, an empty list is returned.
            if (rateconstraint != null)
            {
                var rateids = ratelist.Select(s => s.RATE_ID).Distinct().ToList();
                var transportmodeid = rateconstraint.TRANSPORT_MODE_ID;
                var rateconstraintlist = _repo.GetByQuery<billing_rate_constraint>(q =>
                    rateids.Contains(q.RATE_ID) && q.TRANSPORT_MODE_ID == transportmodeid);
                if (rateconstraintlist.Count > 0)
                {
                    var torateids = rateconstraintlist.Select(s => s.RATE_ID).ToList();
                    ratelist = ratelist.Where(w => torateids.Contains(w.RATE_ID)).ToList();
                }
                else
                {
                    return new List<v_contract_rate_charge>();
                }
            }



            // Every filter property except audit fields, LINE_ID, RATE_ID and WH_ID takes part in
            // the comparison.
            var property = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_rate_filter)).Where(w =>
                !(new string[] { "WH_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "LINE_ID", "RATE_ID" }).Contains(w.Name));
            // The original rate's filter rows. Without any, candidates are not filtered further.
            var fileterone = ratefilterlist.Where(w => w.RATE_ID == detailModel.RATE_ID).ToList();
            if (fileterone.Count > 0)
            {
                // Iterates backwards so removing ratelist[i] does not shift candidates that have
                // not been checked yet.
                for (var i = ratelist.Count - 1; i > -1; i--)
                {
                    var filtertwo = filterlist.Where(w => w.RATE_ID == ratelist[i].RATE_ID).ToList();
                    // A candidate needs exactly as many filter rows as the original rate. One with
                    // none, or with a different count, is dropped.
                    if (!filtertwo.Any() || filtertwo.Count != fileterone.Count)
                    {
                        ratelist.Remove(ratelist[i]);
                        continue;
                    }
                    // Rows are paired by position in query order. A property that is null on
                    // either side is skipped, and the first differing value drops the candidate.
                    // Example: SKU X against SKU Y drops it; SKU X against null keeps it.
                    for (int j = 0; j < fileterone.Count; j++)
                    {
                        bool isbreak = false;
                        foreach (var prop in property)
                        {
                            if (prop.GetValue(fileterone[j]) != null && prop.GetValue(filtertwo[j]) != null)
                            {
                                if (prop.GetValue(fileterone[j])?.ToString() != prop.GetValue(filtertwo[j])?.ToString())
                                {
                                    ratelist.Remove(ratelist[i]);
                                    isbreak = true;
                                    break;
                                }
                            }
                        }

                        if (isbreak)
                        {
                            break;
                        }
                    }
                }
            }
            return ratelist;
        }

        /// <summary>
        /// 获取费率
        /// </summary>
        /// <param name="contractId"></param>
        /// <param name="businessType"></param>
        /// <param name="chargeType"></param>
        /// <returns></returns>
        private List<v_contract_rate_charge> GetRateList(string contractId, string businessType, string chargeType)
        {
            // Only the QueryModel conditions of these search parameters are applied, through Where
            // on the query.
            var searchParameters = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 999,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 10
                }
            };

            // A condition is added only for a non-empty value, so a null business type or charge
            // type leaves that field unrestricted.
            if (!string.IsNullOrEmpty(businessType))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "BILLING_BUSINESS_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = businessType
                });
            }

            if (!string.IsNullOrEmpty(chargeType))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CHARGE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = chargeType
                });
            }

            // Both rate views are read for the contract, and the second is mapped into the first
            // type so the two lists can be merged.
            var ratelist = _repo.GetQueryableByQuery<v_contract_rate_charge>(q => q.CONTRACT_ID == contractId).AsNoTracking().Where(searchParameters.QueryModel).ToList();
            var ratelist2 = _repo.GetQueryableByQuery<v_contract_rate_charge2>(q => q.CONTRACT_ID == contractId).AsNoTracking().Where(searchParameters.QueryModel).ToList();

            ratelist.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(ratelist2));
          
            // UnionRate is applied to the merged list from both views before it is returned.
            ratelist = CommonMethod.UnionRate(ratelist);
            return ratelist;
        }
        /// <summary>
        /// 获取合同渠道
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="type"></param>
        /// <param name="ratefilterlist"></param>
        /// <returns></returns>
        private List<v_contract_rate_charge> GetRateByQueryString(IWmsWorkContext unity, RateContractType type, ref List<billing_rate_filter> ratefilterlist, DateTime billDate)
        {
            // Active is the only status allowed in the first query. Active2 is accepted only in
            // the timing-20 fallback.
            int active = ContractStatus.Active;
            int active2 = ContractStatus.Active2;
            var searchParameters = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 999,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 10
                }
            };

            if (!string.IsNullOrEmpty(type.BusinessType))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "BILLING_BUSINESS_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.BusinessType
                });
            }

            if (!string.IsNullOrEmpty(type.ChargeType))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CHARGE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.ChargeType
                });
            }

            if (!string.IsNullOrEmpty(type.ReceiveType))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "RECEIVABLE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.ReceiveType
                });
            }

            // The charge object and contract type are required in both queries, whatever the
            // optional conditions are.
            var objid = type.ObjectId;

            var contractType = type.TypeSC;

            DateTime nowDate = DateTime.Now;

            // Primary match: timing 10 or unset, status Active, and contract dates covering the
            // current time. A null rate effective or expiration date counts as open-ended.
            var ratelist = _repo.GetQueryableByQuery<v_contract_rate_charge>(q => q.CHARGE_OBJECT_ID == objid && q.CONTRACT_TYPE_SC == contractType && (q.CONTRACT_MATCHING_TIMING_SC == "10" || q.CONTRACT_MATCHING_TIMING_SC == null) &&
                q.STATUS == active
                && q.EFFECTIVE_DATE <= nowDate && q.EXPIRATION_DATE >= nowDate
                && (q.RATE_EFFECTIVE_DATE <= nowDate || q.RATE_EFFECTIVE_DATE == null)
                && (q.RATE_EXPIRATION_DATE >= nowDate || q.RATE_EXPIRATION_DATE == null)

                ).AsNoTracking().Where(searchParameters.QueryModel).ToList();

            var ratelist2 = _repo.GetQueryableByQuery<v_contract_rate_charge2>(q => q.CHARGE_OBJECT_ID == objid && q.CONTRACT_TYPE_SC == contractType && (q.CONTRACT_MATCHING_TIMING_SC == "10" || q.CONTRACT_MATCHING_TIMING_SC == null) &&
               q.STATUS == active
               && q.EFFECTIVE_DATE <= nowDate && q.EXPIRATION_DATE >= nowDate
               && (q.RATE_EFFECTIVE_DATE <= nowDate || q.RATE_EFFECTIVE_DATE == null)
               && (q.RATE_EXPIRATION_DATE >= nowDate || q.RATE_EXPIRATION_DATE == null)

               ).AsNoTracking().Where(searchParameters.QueryModel).ToList();
            ratelist.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(ratelist2));
            // Used only when the primary query found nothing in either view. It takes timing 20
            // contracts, status Active or Active2, with dates covering the bill date instead of
            // now.
            if (!ratelist.Any()) //确定日期无合同 模拟导入
            {
                var status = new List<decimal?>() { active, active2 };
                ratelist = _repo.GetQueryableByQuery<v_contract_rate_charge>(q => q.CHARGE_OBJECT_ID == objid && q.CONTRACT_TYPE_SC == contractType && q.CONTRACT_MATCHING_TIMING_SC == "20" &&
                                                                                 status.Contains(q.STATUS)
                                                                                 && q.EFFECTIVE_DATE <= billDate && q.EXPIRATION_DATE >= billDate
                                                                                 && (q.RATE_EFFECTIVE_DATE <= billDate || q.RATE_EFFECTIVE_DATE == null)
                                                                                 && (q.RATE_EXPIRATION_DATE >= billDate || q.RATE_EXPIRATION_DATE == null)
                    ).AsNoTracking().Where(searchParameters.QueryModel).ToList();

                var ratelist2s = _repo.GetQueryableByQuery<v_contract_rate_charge2>(q => q.CHARGE_OBJECT_ID == objid && q.CONTRACT_TYPE_SC == contractType && q.CONTRACT_MATCHING_TIMING_SC == "20" &&
                                                                                      status.Contains(q.STATUS)
                                                                                      && q.EFFECTIVE_DATE <= billDate && q.EXPIRATION_DATE >= billDate
                                                                                      && (q.RATE_EFFECTIVE_DATE <= billDate || q.RATE_EFFECTIVE_DATE == null)
                                                                                      && (q.RATE_EXPIRATION_DATE >= billDate || q.RATE_EXPIRATION_DATE == null)
                ).AsNoTracking().Where(searchParameters.QueryModel).ToList();
                ratelist.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(ratelist2s));
            }
            ratelist = CommonMethod.UnionRate(ratelist);
            // Filter rows are reloaded for the found rates into the ref list. When no rate is
            // found, the caller's list is left as it was.
            if (ratelist.Count > 0)
            {
                var rateids = ratelist.Select(s => s.RATE_ID).Distinct().ToList();
                ratefilterlist = _repo.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID));
            }
            return ratelist;
        }

        /// <summary>
        /// 获取合同
        /// </summary>
        /// <param name="type"></param>
        /// <param name="objectId"></param>
        /// <param name="billDate"></param>
        /// <returns></returns>
        private List<billing_contract> GetContract(string type, string objectId, DateTime billDate)
        {
            // Same two-step order as GetRateByQueryString, but on contract records rather than
            // rate views.
            int active = ContractStatus.Active;
            int active2 = ContractStatus.Active2;
            var searchParameters = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    PageSize = 9999
                }
            };
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CONTRACT_TYPE_SC",
                Method = QueryMethod.Equal,
                Value = type
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CHARGE_OBJECT_ID",
                Method = QueryMethod.Equal,
                Value = objectId
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "RECEIVABLE_TYPE_SC",
                Method = QueryMethod.Equal,
                Value = ReceivableType.Receivable
            });
            // The first attempt accepts only Active contracts whose dates cover the current time.
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STATUS",
                Method = QueryMethod.Equal,
                Value = ContractStatus.Active
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "EFFECTIVE_DATE",
                Method = QueryMethod.LessThanOrEqual,
                Value = DateTime.Now
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "EXPIRATION_DATE",
                Method = QueryMethod.GreaterThanOrEqual,
                Value = DateTime.Now
            });
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CONTRACT_MATCHING_TIMING_SC",
                Method = QueryMethod.Equal,
                Value = "10"
            });
            // The paged query returns up to 9999 contracts for the first attempt.
            var contracts = _repo.GetByPage<billing_contract>(searchParameters).ToList();
            if (!contracts.Any())
            {
                // Conditions are rebuilt from scratch because the fallback changes timing, status
                // set and date basis.
                searchParameters.QueryModel.Items.Clear();
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CONTRACT_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CHARGE_OBJECT_ID",
                    Method = QueryMethod.Equal,
                    Value = objectId
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "RECEIVABLE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = ReceivableType.Receivable
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CONTRACT_MATCHING_TIMING_SC",
                    Method = QueryMethod.Equal,
                    Value = "20"
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "EFFECTIVE_DATE",
                    Method = QueryMethod.LessThanOrEqual,
                    Value = billDate
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "EXPIRATION_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = billDate
                });
                // The fallback accepts both Active and Active2 through an Inside condition.
                var status = new List<decimal?>() { active, active2 };
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "STATUS",
                    Method = QueryMethod.Inside,
                    Value = status.ToArray()
                });
                // May still be empty, and CheckContractUnique then reports that no contract
                // matched.
                contracts = _repo.GetByPage<billing_contract>(searchParameters).ToList();
            }

            return contracts;
        }
        #endregion
        #region 获取该应收业务数据
        /// <summary>
        /// 获取计价业务实体
        /// </summary>
        private object GetBillingObject()
        {
            // Only outbound receivables load a shipping record. For other business types this
            // stays null, and every call queries nothing.
            if (_billingObject == null)
            {
                if (_receivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Outbound)
                {
                    // Get returns one shipping record for the order, or null when none exists.
                    var list = _repo.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID == _receivable.BILLING_ORDER_ID);
                    _billingObject = list;
                }
            }
            return _billingObject;
        }
        #endregion

        #region 服务类型

        /// <summary>
        /// Service types passed to the charge calculation for the current receivable.
        /// </summary>
        private List<string> GetServiceTypes()
        {
            string serviceText = null;
            if (_receivable.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Outbound)
            {
                var dataModel = GetBillingObject() as v_shipping_list;
                if (dataModel != null)
                {
                    serviceText = dataModel.SERVICE_TYPE;
                }
            }
            
            var serviceTypes = new List<string>();
            if (!string.IsNullOrEmpty(serviceText))
            {
                // The order's service field is split on commas without removing empty entries.
                serviceTypes.AddRange(serviceText.Split(',').ToList());
            }

            //服务计费类型单独计算
            var services = _repo.GetByQuery<billing_service>(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
            if (services != null && services.Any())
            {
                // When any such services exist, the result is replaced by the distinct charge
                // types of services whose id is not among the order's service codes. Example:
                // order "S1", services S1→A and S2→B gives [B].
                serviceTypes = services.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID))
                    .Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
            }
            return serviceTypes;
        }
        #endregion
        #region 调用接口
        /// <summary>
        ///     删除
        /// </summary>
        public void Delete(string id, decimal status)
        {
            // Allows status 10 plus the given status. The list stays in effect for later Delete
            // calls on this instance.
            Init(id);
            _canDelectStatus = new List<decimal> { 10, status };
            Delete();
        }
        /// <summary>
        /// Replaces the list. An empty array makes Delete fall back to CheckStatus(), which then
        /// rejects every status.
        /// </summary>
        public void SetCanDelStatus(params decimal[] status)
        {
            _canDelectStatus = status.ToList();
        }
        /// <summary>
        ///     删除
        /// </summary>
        public void Delete()
        {
            // Throws before any write when Init found no receivable.
            CheckExist();
            if (_canDelectStatus != null && _canDelectStatus.Any())
            {
                CheckStatus(_canDelectStatus.ToArray());
            }
            else
            {
                CheckStatus();
            }

            // A receivable synced to OMS is removed there first, and the cleared flag is committed
            // before the local rows are deleted.
            if (_receivable.IS_EDI_SYNC_OMS == "Y")
            {
                DeleteFromOMS();
                _receivable.IS_EDI_SYNC_OMS = "N";
                _repo.Update(_receivable);
                _unitofWork.Commit(true);
            }


            // Details and status rows of invoice type "10" are deleted before the header, and all
            // three go out in the final commit.
            _repo.Delete<billing_receivable_detail>(n => n.RECEIVABLE_ID == _receivable.RECEIVABLE_ID);
            _repo.Delete<billing_invoice_status>(n => n.INVOICE_ID == _receivable.RECEIVABLE_ID && n.INVOICE_TYPE == "10");

            _unitofWork.DataContext.billing_receivable.Remove(_receivable);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除OMS存储的应收凭证
        /// </summary>
        private void DeleteFromOMS()
        {
            try
            {
                // The proxy is built with the tenant id of the logged-in user.
                var proxy = new OMSAPIServiceProxy(LoginUser.TTID);
                string url = "SCMOMSBillingService/DeleteBillingReceivable";
                var batchResult = proxy.Call<BatchArgs, BatchResult>(url, new BatchArgs() { Ids = new string[] { _receivable.RECEIVABLE_ID } });
                // A null or empty result counts as failure. Otherwise the first result's Type
                // decides, and its Message is the error text.
                if (batchResult == null || batchResult.Result == null || batchResult.Result.Count == 0)
                {
                    throw new BusinessException(C.R("Billing_000041"));
                }

                var first = batchResult.Result.First();
                if (!first.Type)
                {
                    throw new BusinessException(first.Message);
                }
            }
            catch (Exception ex)
            {
                // Every error, including the business exceptions raised just above, is rethrown
                // with an extra resource prefix.
                throw new BusinessException(C.R("Billing_000042") + ex.Message);
            }
        }

        /// <summary>
        ///     检查正确状态
        /// </summary>
        public void CheckStatus(params decimal[] status)
        {
            // Passes when the receivable's status is in the given set. Otherwise the error lists
            // the display names of all allowed statuses from BILLING_INVOICE_STATUS.
            if (!status.Contains(_receivable.STATUS))
            {
                var dict = new SysCodeSetting(SysCodeSetting.BILLING_INVOICE_STATUS, _unity);
                List<string> showstatus = new List<string>();
                foreach (var item in status)
                {
                    showstatus.Add(dict.GetDetailName(item.ToString()));
                }
                throw new BusinessException(string.Format(C.R("Billing_000014"), string.Join(",", showstatus)));
            }
        }

        /// <summary>
        ///     获取实体信息
        /// </summary>
        public void Init(string id)
        {
            // The lookup may return null, which is stored as is and caught later by CheckExist.
            Init(_repo.Get<billing_receivable>(q => q.RECEIVABLE_ID == id));
        }

        /// <summary>
        ///     获取实体信息
        /// </summary>
        public void Init(billing_receivable order)
        {
            _receivable = order;
            // Clears the cached details and status rows so they are reloaded for the new
            // receivable.
            Reset();
        }
        #endregion
        #region  配合批量
        /// <summary>
        /// 批量查询时设置关系表数据
        /// </summary>
        /// <param name="status"></param>
        public void SetRelatedData(List<billing_invoice_status> status = null)
        {

            // A null argument leaves AllStatus to its lazy query.
            if (status != null)
            {
                AllStatus = status;
            }
        }
        #endregion
        #region 确认应收费用
        /// <summary>
        /// 确认应收费用
        /// </summary>
        /// <returns></returns>
        public void Confirm()
        {
            // Confirmation moves the receivable from status 10 to status 20.
            decimal statusId = 20;
            var loginUser = LoginUser;

            CheckExist();
            CheckStatus(10);
            // Requires an existing status-20 row in AllStatus. First throws when there is none,
            // before anything is changed.
            var status = AllStatus.First(q => (decimal)q.STATUS == statusId);
            status.EXECUTE_BY = loginUser.UserID;
            status.EXECUTE_DATE = DateTime.Now;
            // The status row's execution user and date are stamped before the header status
            // changes.
            _repo.Update(status);

            _receivable.STATUS = statusId;
            _receivable.UPDATED_BY = loginUser.UserID;
            _receivable.UPDATED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(_receivable, _unity);
            _repo.Update(_receivable);
            // Commits the status row and the header together.
            _unitofWork.Commit(true);
        }
        /// <summary>
        ///     属性重置
        /// </summary>
        private void Reset()
        {
            _details = null;
            _allStatus = null;
        }

        /// <summary>
        /// 删除应收凭证，绑定应收计费用 出库时应从入库订单移除流程回滚时使用
        /// </summary>
        /// <param name="id"></param>
        public void Delete(string id)
        {
            // Unlike Delete(), this path skips the OMS removal and always checks against the
            // current deletable-status list.
            Init(id);
            CheckExist();
            CheckStatus();
            _repo.Delete<billing_receivable_detail>(n => n.RECEIVABLE_ID == _receivable.RECEIVABLE_ID);
            _repo.Delete<billing_invoice_status>(n => n.INVOICE_ID == _receivable.RECEIVABLE_ID && n.INVOICE_TYPE == "10");

            _unitofWork.DataContext.billing_receivable.Remove(_receivable);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 根据单据号和业务类型查询
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="businessType"></param>
        /// <returns></returns>
        public List<billing_receivable> SearchByOrderIdAndBusinessType(string orderId, string businessType)
        {
            // Matches on both order id and business type. The list can hold several receivables or
            // none.
            return _repo.GetByQuery<billing_receivable>(n => n.BILLING_ORDER_ID == orderId && n.BILLING_BUSINESS_TYPE_SC == businessType);
        }
        #endregion
        /// <summary>
        ///     检查正确状态
        /// </summary>
        private void CheckStatus()
        {
            // Checks against the instance's deletable statuses, 10 by default. The error names the
            // receivable's external order id.
            if (!_canDelectStatus.Contains(_receivable.STATUS))
            {
                throw new BusinessException(string.Format(C.R("Billing_000043"), _receivable.BILLING_EXTERN_ORDER_ID));
            }
        }

        public void SendMessage(List<string> ids)
        {
            // The event log is written in a background task. The deleted ids are joined by commas
            // and the warehouse is taken from the task's own context.
            MultiTaskFactory.RunTask(_unity, (taskUnity) =>
            {
                MessageTool.SaveEventLog("WMS", C.R("删除应收凭证"), string.Join(",", ids), LoginUser, UserContext.GetUserSessionID(), LoginUser.TTID,
                                         string.Empty, string.Empty, string.Empty, CommonMethod.GetWh(taskUnity), false);
            });
        }

        /// <summary>
        /// 查询应收账单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        public List<billing_receivable> SearchBillingReceivables(SearchParameters seachParameters, string sqlWhere = "")
        {
            // The optional SQL condition is passed to the repository together with the search
            // parameters.
            var list = _repo.GetByPage<billing_receivable>(seachParameters, sqlWhere).ToList();
            return list;
        }

        /// <summary>
        /// 根据单据明细为每个应收凭证填充币种（取第一条明细的币种）
        /// </summary>
        /// <param name="receivableList"></param>
        /// <returns></returns>
        public void FillCurrencySc(List<BillingReceivableQueryDTO> receivableList)
        {
            // Null or empty input returns at once without querying.
            if (receivableList == null || !receivableList.Any())
            {
                return;
            }
            var receivableIds = receivableList.Select(p => p.RECEIVABLE_ID).ToList();
            // Details of all receivables in one query.
            var details = _repo.GetByQuery<billing_receivable_detail>(p => receivableIds.Contains(p.RECEIVABLE_ID));
            foreach (var order in receivableList)
            {
                // The first detail in query order supplies the currency. A receivable with no
                // detail gets null.
                order.CURRENCY_SC = details.FirstOrDefault(p => p.RECEIVABLE_ID == order.RECEIVABLE_ID)?.CURRENCY_SC;
            }
        }
        #endregion

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // The unit of work, repository and warehouse all come from the same work context that
            // the constructor stored.
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _whModel = _unity.GetWh();
        }
    }
}
