/*
 * Serves the serial-number receiving screens for an inbound order. It finds or creates the receipt
 * header and detail by external order number, reports expected, received and self-scanned
 * quantities, and receives scanned serials into stock. SaveReceipt, SaveReceiptDetail and
 * SearchReceiptDetail are keyed by external id and SKU, and SaveReceiptDetail ends by calling
 * SearchReceiptDetail. SerialReceiving and ForceReceiving first look up a missing ReceiptId from
 * ExternalId, then run their writes in one database transaction on the shared unit of work, which
 * they commit before the transaction and reset on failure. GetCollectionRatio, with
 * CheckSerialRuleScan, picks a serial collection ratio line for a quantity from the SKU's or
 * owner's serial rule.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using Dapper;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.Config;
    using Quantum.FrameWorkCore.DataBase.Crud;
    using Quantum.FrameWorkCore.DataBase.Crud.Attributes;
    using Quantum.FrameWorkCore.DataBase.DbProvider;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.NewtonsoftJson;
    using Quantum.FrameWorkCore.Utility;
    using Quantum.FrameWorkCore.UtilityEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Api.SonyApiDTO;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.PackExtended;
    using SCM.WMS7.Service.Common.Processor.PackDetailProcessor;
    using SCM.WMS7.Service.Common.Processor.Serial;
    using SCM.WMS7.Service.ConversionModel;
    using SCM.WMS7.Service.Inbound;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Outbound;
    using Microsoft.EntityFrameworkCore;
    using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// The work context that every collaborator is resolved from; it is also passed to the
        /// inbound service calls that take it as a parameter.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo = null;

        /// <summary>
        /// Its DataContext opens the transactions in SerialReceiving and ForceReceiving;
        /// Commit(true) runs before the database transaction commits, and Reset runs on failure.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork = null;

        private DTO_LOGIN_USER_INFO _user = null;

        /// <summary>
        /// Loads the logged-in user on first use and keeps it for the rest of this instance's life;
        /// a null result is not kept, so the next access asks the session again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private WHConfigQueryDTO _whModel = null;

        private NextNumGenService _nextNumberGenService = null;

        private OutboundCommonMethod _outboundCommonMethod = null;

        private CacheOwnerInfo _cacheOwnerInfo = null;

        private InboundInfoService _inboundInfoService = null;

        private ReceiptSerialService _receiptSerialService = null;

        private ReceiptRelatedData _receiptRelatedData = null;

        private OutboundInfoService _outboundInfoService = null;

        private List<SyncResult> _batchRes = null;

        /// <summary>
        /// Set by SetIsAllZero in SerialReceiving; when true, the serials are not scanned and the
        /// SKU is received by quantity instead.
        /// </summary>
        private bool _allZero = false;

        private string _fromSerialNo = null;

        private SerialNOQueryDTO _serialEntity = null;

        /// <summary>
        /// Resolves each collaborator from the work context once and keeps it in a field, so all
        /// methods of this instance share it; state set on one, such as the process data put on
        /// _receiptSerialService, stays on that instance.
        /// </summary>
        public SonySIHService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _receiptSerialService = unity.Resolve<ReceiptSerialService>();
            _receiptRelatedData = unity.Resolve<ReceiptRelatedData>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
        }

        /// <summary>
        /// 获取采集比例规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="qty"></param>
        /// <param name="typesc"></param>
        /// <param name="ordertype"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private SerialRatioEditDto GetCollectionRatio(string ownerId, string skuId, decimal qty, string typesc, string ordertype, v_shipping_detail_list data = null)
        {
            // Returns the collection ratio line whose quantity range holds qty, or null when no
            // rule of the order type applies. The SKU's serial rule wins and the owner's rule is
            // the fallback; having neither is an error, even for order types with no ratio.
            string ruleId = null;
            //采集序列号，需要检查序列号规则的配置
            var skuRule = _cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            ruleId = skuRule?.SERIAL_RULE_ID;
            if (string.IsNullOrEmpty(ruleId))
            {
                ruleId = _cacheOwnerInfo.GetOwner(ownerId, false)?.SERIAL_RULE_ID;
            }
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(C.R($"货主[{ownerId}]货品[{skuId}]未维护序列号规则"));
            }
            bool isHaveRule = false;
            // For receipts, only the first rule row for the receipt type counts. No row gives
            // null, while a row without COLLECTION_PROPORTION "Y", or a rule with no Inbound ratio
            // lines, is an error.
            if (ordertype == "RECEIPT")
            {
                var receiptrule = _repo.GetByQuery<serial_rule_receipt_type>(x => x.RULE_ID == ruleId && x.RECEIPT_TYPE_SC == typesc, true)?.FirstOrDefault();
                if (receiptrule != null)
                {
                    if (receiptrule.COLLECTION_PROPORTION != "Y")
                    {
                        throw new BusinessException(C.R("当前订单类型不支持此操作"));
                    }
                    var ratioList = _repo.GetByQuery<serial_collect_ratio>(x => x.SERIAL_RULE_ID == ruleId && x.BUSINESS_TYPE_SC.Contains("Inbound"), true);
                    if (ratioList == null || ratioList.Count == 0)
                    {
                        throw new BusinessException(C.R("订单类型没有配置序列号采集比例"));
                    }
                    isHaveRule = true;
                }
            }
            else if (ordertype == "SHIPPING")
            {
                // For shipping, the rules of the order type are tried in order and the first whose
                // constraint check passes for the given line is used; when data is null none
                // qualifies and the result is null.
                var shippingrules = _repo.GetByQuery<serial_rule_shipping_type>(x => x.RULE_ID == ruleId && x.ORDER_TYPE_SC == typesc, true);
                if (shippingrules != null && shippingrules.Count() > 0)
                {
                    foreach (var shippingrule in shippingrules)
                    {
                        if (data != null && CheckSerialRuleScan(shippingrule.CONSTRAINT_ID, data))
                        {
                            if (shippingrule.COLLECTION_PROPORTION != "Y")
                            {
                                throw new BusinessException(C.R("当前订单类型不支持此操作"));
                            }
                            var ratioList = _repo.GetByQuery<serial_collect_ratio>(x => x.SERIAL_RULE_ID == ruleId && x.BUSINESS_TYPE_SC.Contains("Outbound"), true);
                            if (ratioList == null || ratioList.Count == 0)
                            {
                                throw new BusinessException(C.R("订单类型没有配置序列号采集比例"));
                            }
                            isHaveRule = true;
                            break;
                        }
                    }
                }
            }
            // Once a rule applies, all ratio lines of the rule are read, ordered by LINE_ID,
            // without the Inbound/Outbound filter used in the check above.
            if (isHaveRule)
            {
                //先获取，是否有序列号采集比例
                var list = _repo.GetQueryableByQuery<serial_collect_ratio>(p => p.SERIAL_RULE_ID == ruleId).OrderBy(p => p.LINE_ID).ToList();
                if (list == null || !list.Any())
                {
                    return null;
                }
                else
                {
                    List<RuleSetValue> listCondition = new List<RuleSetValue>();//动态拼接条件
                    var index = 1;
                    var editDto = WmsAutoMapper.Mapper.Map<List<serial_collect_ratio>, List<SerialRatioEditDto>>(list);
                    foreach (var item in editDto)
                    {
                        item.NOW_CHECK_QTY = qty;
                        listCondition.Add(new RuleSetValue() { FiledValue = "NOW_CHECK_QTY", Group = item.LINE_ID.ToString(), Logic = "Or", Op = item.OPERATOR_ONE, Val = item.START_QTY.ToString(), SortId = index++ });
                        listCondition.Add(new RuleSetValue() { FiledValue = "NOW_CHECK_QTY", Group = item.LINE_ID.ToString(), Logic = "And", Op = item.OPERATOR_TWO, Val = item.CLOSE_QTY.ToString(), SortId = index++ });
                    }
                    // The conditions are turned into a where string and applied to the DTO list,
                    // so the first matching line in LINE_ID order is returned, or null if qty
                    // falls in no range.
                    var whereResult = editDto.Where(QtRuleSet.BuildSqlWhereByRule(listCondition).ToString()).FirstOrDefault();
                    return whereResult;
                }
            }
            return null;
        }

        /// <summary>
        /// 检查采集规则，app扫描
        /// </summary>
        /// <param name="ConstraintId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool CheckSerialRuleScan(string ConstraintId, v_shipping_detail_list data)
        {
            // Returns true, meaning the rule applies, when there is no constraint id, the
            // constraint is missing or inactive ("N"), or it has no detail rows; it returns false
            // only when the shipping order line meets the constraint's conditions.
            if (string.IsNullOrEmpty(ConstraintId))
            {
                return true;
            }
            var header = _repo.Get<constraints>(q => q.CONSTRAINT_ID == ConstraintId);
            if (header == null || header.IS_ACTIVE == "N")
            {
                return true;
            }
            var details = _repo.GetByQuery<constraints_detail>(q => q.CONSTRAINT_ID == ConstraintId);
            if (details.Any())//有明细
            {
                //仅当约束有明细才检查
                //先检查约束是否是针对发货单
                var lstContraintError = details.Where(a => !(new[] { "SHIPPING_ORDER", "SHIPPING_ORDER_DETAIL" }.Contains(a.TABLE_NAME_SC)));
                // Constraint fields are written as TABLE.FIELD, and the only two names allowed are
                // the aliases of the query below (order header and order detail); a detail naming
                // any other table is an error.
                if (lstContraintError.Any())
                {
                    throw new BusinessException(C.R($"约束：{ConstraintId}信息设置错误"));
                }
                List<RuleSetValue> listCondition = new List<RuleSetValue>();//动态拼接条件
                int index = 1;
                foreach (var item in details)
                {
                    listCondition.Add(new RuleSetValue() { FiledValue = $"{item.TABLE_NAME_SC}.{item.TABLE_FIELD}", Group = item.GROUP.ToString(), Logic = item.CONDITIONS, Op = item.OPERATOR, Val = item.VALUE, SortId = index++ });
                }
                // The built condition is appended to a count over the single order line given by
                // SHIPPING_ORDER_ID and LINE_ID; the ids are bound as parameters, while the
                // condition text comes from the constraint rows.
                var sqlCond = QtRuleSet.BuildSqlWhereByRuleForDB(listCondition, null).ToString();
                var sql = $"select count(0) from v_shipping_list as SHIPPING_ORDER join v_shipping_detail_list as SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID " +
                    "WHERE SHIPPING_ORDER.SHIPPING_ORDER_ID = @ShippingOrderId AND SHIPPING_ORDER_DETAIL.LINE_ID = @LineId ";
                if (!string.IsNullOrEmpty(sqlCond))
                {
                    sql += $" AND {sqlCond}";
                }
                var result = _repo.SqlQuery<int>(sql, new { ShippingOrderId = data.SHIPPING_ORDER_ID, LineId = data.LINE_ID }).FirstOrDefault();
                // A count above zero means the line meets the constraint, so the rule is skipped
                // for this line.
                if (result > 0)
                {
                    return false;
                }
            }
            return true;
        }

        #region Fun SN_ADD_01 描述:序列号收货,保存ASN子单 来源：群 支持带明细新增
        public ReceiptEditDTO SaveReceipt(ReceiptSerialReceivingDto serialReceivingDto)
        {
            // Without a ReceiptId, the external id is used to find one; the first id found wins,
            // and if none is found ReceiptId stays null.
            if (string.IsNullOrEmpty(serialReceivingDto.ReceiptId) && !string.IsNullOrEmpty(serialReceivingDto.ExternalId))
            {
                serialReceivingDto.ReceiptId = _inboundInfoService.GetIdByExtID(_unity, serialReceivingDto.ExternalId).FirstOrDefault();
            }
            v_receipt_list entity = null;
            entity = _repo.Get<v_receipt_list>(p => p.RECEIPT_ID == serialReceivingDto.ReceiptId);
            // An existing receipt is returned as it is; otherwise a minimal header is created with
            // the user's default owner, receipt type "dummy" and R_UDF9 "new".
            if (entity != null)
            {
                return WmsAutoMapper.Mapper.Map<v_receipt_list, ReceiptEditDTO>(entity);
            }
            else
            {
                var asn = new ReceiptEditDTO();
                asn.EXTERNAL_RECEIPT_ID = serialReceivingDto.ExternalId;
                asn.OWNER_ID = CommonMethod.GetDefaultOwnerIdByUser(LoginUser);
                asn.RECEIPT_TYPE_SC = "dummy";
                asn.R_UDF9 = "new";
                var lst_msg = _inboundInfoService.SaveReceipt("", new List<object> { asn }, _unity);
                // SaveReceipt reports failures as rows whose second element is the message text;
                // all messages are joined into one error.
                if (lst_msg != null && lst_msg.Count > 0)
                {
                    string msg = string.Empty;
                    foreach (List<object> item in lst_msg)
                    {
                        msg += item[1]?.ToString();
                    }
                    throw new BusinessException(C.R(msg));
                }
                else
                {
                    // The new receipt is read back by external id; null is returned if it cannot
                    // be found.
                    entity = _repo.Get<v_receipt_list>(p => p.EXTERNAL_RECEIPT_ID == serialReceivingDto.ExternalId);
                    if (entity != null)
                    {
                        return WmsAutoMapper.Mapper.Map<v_receipt_list, ReceiptEditDTO>(entity);
                    }
                    return null;
                }
            }
        }
        #endregion

        #region Fun SN_ADD_01 描述:序列号收货,保存ASN明细 来源：群 支持带明细新增

        public ReceiptDetailReceiveDto SaveReceiptDetail(ReceiptSerialReceivingDto serialReceivingDto)
        {
            List<object> lst_msg = null;
            // The existing detail is looked up by the SKU and receipt id inside
            // ReceiptDetailEditDTO, not by the outer ReceiptId and SkuId, which only appear in the
            // error messages.
            var receipt_detail_entity = _repo.Get<receipt_detail>(p => p.SKU_ID == serialReceivingDto.ReceiptDetailEditDTO.SKU_ID && p.RECEIPT_ID == serialReceivingDto.ReceiptDetailEditDTO.RECEIPT_ID);
            if (serialReceivingDto.IsDetailNew)//整单新增的这个才有用
            {
                //新增receipt_detail
                if (receipt_detail_entity != null)
                {
                    throw new BusinessException(C.R("入库单号[" + serialReceivingDto.ReceiptId + "],货品[" + serialReceivingDto.SkuId + "]已存在,请检查!"));
                }
                // A new line must not repeat a SKU already on the receipt; validation errors come
                // back as message rows and are thrown below.
                lst_msg = _inboundInfoService.SaveReceiptDetail("ReceiptDetailForm", new List<object> { serialReceivingDto.ReceiptDetailEditDTO });
            }
            else
            {
                //只有存在更新的情况下，才需要上送，预期数量
                if (receipt_detail_entity == null)
                {
                    throw new BusinessException(C.R("入库单号[" + serialReceivingDto.ReceiptId + "],货品[" + serialReceivingDto.SkuId + "]不存在,请检查!"));
                }
                // For an existing line only EXPECTED_QTY changes, and it is committed right away;
                // this path produces no messages.
                receipt_detail_entity.EXPECTED_QTY = serialReceivingDto.ReceiptDetailEditDTO.EXPECTED_QTY;
                AutoFillModelData(receipt_detail_entity);
                _repo.Update(receipt_detail_entity);
                _unitofWork.Commit(true);
            }
            if (lst_msg != null && lst_msg.Count > 0)
            {
                string msg = string.Empty;
                foreach (List<object> item in lst_msg)
                {
                    msg += item[1]?.ToString();
                }
                throw new BusinessException(C.R(msg));
            }
            // The result is read back by external id and SKU, so this call fails unless exactly
            // one detail line exists for that pair.
            return SearchReceiptDetail(serialReceivingDto.ExternalId, serialReceivingDto.ReceiptDetailEditDTO.SKU_ID);
        }
        #endregion

        #region Fun SN_ADD_01 描述:序列号收货,保存ASN明细 以及 序列号验证 来源：群 支持带明细新增

        public ReceiptDetailReceiveDto SearchReceiptDetail(string externalReceiptId, string skuId)
        {
            ReceiptListPartDetail receiptListPartDetail = new ReceiptListPartDetail();
            ReceiptPartDetail receiptPartDetail = new ReceiptPartDetail();
            
            // The receipt line must be unique per external id and SKU; finding none or several is
            // an error.
            var sqlColumn = "SELECT RECEIPT_ID,LINE_ID,SKU_ID,SKU_NAME,EXPECTED_QTY,ASYNC_QTY FROM receipt_detail WHERE EXTERNAL_RECEIPT_ID = @ExternalReceiptId AND sku_id=@SkuId";
            var lst_ReceiptPartDetails = _repo.SqlQuery<ReceiptPartDetail>(sqlColumn, new { ExternalReceiptId = externalReceiptId, SkuId = skuId }).ToList();
            if (lst_ReceiptPartDetails != null && lst_ReceiptPartDetails.Count == 1)
            {
                receiptPartDetail = lst_ReceiptPartDetails.FirstOrDefault();
            }
            else if (lst_ReceiptPartDetails != null && lst_ReceiptPartDetails.Count > 1)
            {
                throw new BusinessException(C.R("SO单号[" + externalReceiptId + "],货品[" + skuId + "]查询到多条明细数据"));
            }
            else
            {
                throw new BusinessException(C.R("SO单号[" + externalReceiptId + "],货品[" + skuId + "]未查到符合条件的数据"));
            }
            // Header and line UDF values come from an inner join that needs matching UDF rows;
            // without them no row is found and an error follows. Only the first row is used.
            var strSql = "SELECT A.RECEIPT_ID,A.EXTERNAL_RECEIPT_ID,A.OWNER_ID,B.R_UDF4,C.RD_UDF16 FROM  RECEIPT_DETAIL AS A JOIN RECEIPT_DETAIL_UDF AS C ON A.RECEIPT_ID = C.RECEIPT_ID AND A.LINE_ID = C.LINE_ID  JOIN RECEIPT_UDF AS B ON A.RECEIPT_ID = B.RECEIPT_ID  WHERE A.EXTERNAL_RECEIPT_ID = @ExternalReceiptId AND A.SKU_ID = @SkuId";

            List<ReceiptListPartDetail> partData = _repo.SqlQuery<ReceiptListPartDetail>(strSql, new { ExternalReceiptId = externalReceiptId, SkuId = skuId }).ToList();
            if (partData != null && partData.Count > 0)
            {
                receiptListPartDetail = partData.FirstOrDefault();
            }
            else
            {
                throw new BusinessException(C.R("SO单号[" + externalReceiptId + "],货品[" + skuId + "]未查到符合条件的数据"));
            }
            //扫过的序列号
            var scanSerialNO = _repo.GetByQuery<receipt_serial_detail_history>(p => p.RECEIPT_ID == receiptPartDetail.RECEIPT_ID && p.SKU_ID == skuId);
            // RECEIVED_QTY is RD_UDF16 (empty counts as 0) plus the PACK_QTY of every scanned
            // history row, where a missing PACK_QTY counts as 1; SELF_SCAN_QTY adds only the rows
            // created by the current user. For example, RD_UDF16 "5", rows 10 and null by this
            // user and 2 by another give 18 received and 16 self-scanned. A non-numeric RD_UDF16
            // makes Convert.ToDecimal throw.
            ReceiptDetailReceiveDto response = new ReceiptDetailReceiveDto { RECEIPT_ID = receiptListPartDetail.RECEIPT_ID, EXTERNAL_RECEIPT_ID = receiptListPartDetail.EXTERNAL_RECEIPT_ID, LINE_ID = receiptPartDetail.LINE_ID, OWNER_ID = receiptListPartDetail.OWNER_ID, SKU_ID = receiptPartDetail.SKU_ID, SKU_NAME = receiptPartDetail.SKU_NAME, EXPECTED_QTY = receiptPartDetail.EXPECTED_QTY ?? 0M, ASYNC_QTY = receiptPartDetail.ASYNC_QTY, R_UDF4 = receiptListPartDetail.R_UDF4, RECEIVED_QTY = (Convert.ToDecimal(string.IsNullOrEmpty(receiptListPartDetail.RD_UDF16) ? "0" : receiptListPartDetail.RD_UDF16) + scanSerialNO.Select(s => s.PACK_QTY ?? 1).Sum()), SELF_SCAN_QTY = (Convert.ToDecimal(string.IsNullOrEmpty(receiptListPartDetail.RD_UDF16) ? "0" : receiptListPartDetail.RD_UDF16) + scanSerialNO.Where(w => w.CREATED_BY == LoginUser.UserID).Select(s => s.PACK_QTY ?? 1).Sum()) };

            return response;
        }
        #endregion

        #region Fun:SN_SERIAL_01 描述:入库序列号采集
        public void SerialReceiving(ReceiptSerialReceivingDto serialReceivingDto)
        {
            if (string.IsNullOrEmpty(serialReceivingDto.ReceiptId) && !string.IsNullOrEmpty(serialReceivingDto.ExternalId))
            {
                serialReceivingDto.ReceiptId = _inboundInfoService.GetIdByExtID(_unity, serialReceivingDto.ExternalId).FirstOrDefault();
            }
            // All writes below run in one database transaction on the unit of work's context, so
            // the serial details and the received stock are committed or rolled back together.
            using (var dbcxtTransaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //8202 校验和01相同
                    var receipt = _repo.GetByID<receipt>(serialReceivingDto.ReceiptId);
                    
                    //以下来源SetProcessData
                    SetIsAllZero(receipt.SKU_OWNER_ID, serialReceivingDto.SkuId, serialReceivingDto.SerialList);
                    // SetIsAllZero has already set _allZero from the receipt's SKU_OWNER_ID, so
                    // ReceiptId must point to an existing receipt; an empty serial list is
                    // rejected before either branch runs.
                    if (!serialReceivingDto.SerialList.Any())
                    {
                        throw new BusinessException("序列号不能为空");
                    }

                    if (!_allZero)
                    {
                        #region 8086 为了节省系统资源，后面的步骤不采集序列号，如果采集序列号会导致采集比例必定不通过会导致后续的第一个产品被重复采集。
                        // These settings are put on the shared serial service before ScanSerial is
                        // called: the flags map "Y" to true and anything else to false, the serial
                        // detail existence check is turned off, and the origin serial and carton
                        // are passed as options.
                        _receiptSerialService.SetProcessData(serialReceivingDto.ReceiptId, serialReceivingDto.OwnerId, serialReceivingDto.SkuId, serialReceivingDto.IsCanRepectScan == "Y" ? true : false, serialReceivingDto.IsCheckScanQty == "Y" ? true : false);
                        _receiptSerialService.SetIsCheckSerialDetailExists(false);
                        _receiptSerialService.Options = new ReceiptSerialOptions() { FromSerialNo = serialReceivingDto.OrgSerialNo, CartonNumber = serialReceivingDto.CartonNumber };
                        _receiptSerialService.ScanSerial(serialReceivingDto.SerialList, serialReceivingDto.SkuLot.SKU_PROPERTY);
                        
                        //InboundInfoService
                        _inboundInfoService.SaveSerialDetailAndReceiving(serialReceivingDto.ReceiptId, serialReceivingDto.SkuId, serialReceivingDto.OwnerId, serialReceivingDto.SkuLot, serialReceivingDto.ToLpnId, serialReceivingDto.ToCaseId, serialReceivingDto.ToLocId, serialReceivingDto.Qty, serialReceivingDto.ReceivingInfo, serialReceivingDto.SerialList, "RF",serialReceivingDto.ExternalId);
                        #endregion
                    }
                    else
                    {
                        // When _allZero holds, no serial details are saved here; the SKU is
                        // received by quantity, one unit per serial in the list, so 12 serials
                        // receive 12. qty is passed by ref to ReceivingForRF.
                        decimal qty = Convert.ToDecimal(serialReceivingDto.SerialList.Count);//配置的话，必定是SKU收货的
                        _inboundInfoService.ReceivingForRF(serialReceivingDto.ReceiptId, serialReceivingDto.SkuId, "", "", serialReceivingDto.SkuLot, serialReceivingDto.ToLpnId, serialReceivingDto.ToCaseId, serialReceivingDto.ToLocId, ref qty, _unity, _whModel, true, serialReceivingDto.ReceivingInfo);
                    }
                    // The unit of work is committed before the transaction so that its pending
                    // changes fall inside it.
                    _unitofWork.Commit(true);
                    dbcxtTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // The serialized exception is logged; errors during reset or rollback are only
                    // logged at debug level, so the original exception is the one rethrown.
                    LogEx.LogInfo(C.R("序列号收货失败，失败原因：" + JsonEx.JsonConvert.JsonSerializer(ex, false)));
                    try
                    {
                        this._unitofWork.Reset();
                        dbcxtTransaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Receives the serials as SerialReceiving does, but without its scan checks (repeat,
        /// quantity and rule checks of ScanSerial): the serial details are saved and the stock is
        /// received in one transaction.
        /// </summary>
        public void ForceReceiving(ReceiptSerialReceivingDto serialReceivingDto)
        {
            // Same ReceiptId lookup as in SerialReceiving. This method calls neither SetIsAllZero
            // nor the empty-list check, so it always takes the serial-detail path.
            if (string.IsNullOrEmpty(serialReceivingDto.ReceiptId) && !string.IsNullOrEmpty(serialReceivingDto.ExternalId))
            {
                serialReceivingDto.ReceiptId = _inboundInfoService.GetIdByExtID(_unity, serialReceivingDto.ExternalId).FirstOrDefault();
            }
            using (var dbcxtTransaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    _inboundInfoService.SaveSerialDetailAndReceiving(serialReceivingDto.ReceiptId, serialReceivingDto.SkuId, serialReceivingDto.OwnerId, serialReceivingDto.SkuLot, serialReceivingDto.ToLpnId, serialReceivingDto.ToCaseId, serialReceivingDto.ToLocId, serialReceivingDto.Qty, serialReceivingDto.ReceivingInfo, serialReceivingDto.SerialList, "RF", serialReceivingDto.ExternalId);
                    _unitofWork.Commit(true);
                    dbcxtTransaction.Commit();
                }
                catch (Exception)
                {
                    // Pending unit-of-work changes are dropped and the transaction is rolled back
                    // before the exception is rethrown unchanged.
                    this._unitofWork.Reset();
                    dbcxtTransaction.Rollback();
                    throw;
                }
            }
        }
        #endregion
    }
}
