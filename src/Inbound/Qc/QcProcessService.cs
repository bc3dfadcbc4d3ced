/*
 * Runs the quality-check step of inbound receiving. It builds qc_detail lines from
 * receipt_detail_history rows, turns entered results into qc_detail_history rows, and confirms
 * those rows, giving the goods a new lot and transferring inventory when a result changes their
 * property. LoadProcessData picks the receiving rows and GenrateDetails creates lines;
 * MainManualEntryQcInfo then CreateQcDetailHistories record results; MainQcConfirm completes them
 * and rolls line, order and receipt-process statuses forward. The Set* methods plant per-call
 * state that later calls read, and Reset clears most of it along with the lazy caches. All writes
 * are queued on unitOfWork.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.StringEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MAPS;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/*  ------------------------------------------------
 *  文件说明
 *  质检流程功能类
 *  ------------------------------------------------
 */
namespace SCM.WMS7.Service.Inbound.Qc
{
    public partial class QcProcessService : QcBaseProcessService, IQcProcessService, IReceivingQcProcessProvider
    {
        /// <summary>
        /// Helpers come from the work context. _cacheOwnerInfo is the base class's ownerData under
        /// a second name. userId stays null when no user is logged in, so the UPDATED_BY and
        /// CONFIRM_BY values written later are null in that case.
        /// </summary>
        public QcProcessService(IWmsWorkContext unity) : base(unity)
        {
            this._inboundFunction = unity.Resolve<InboundFunction>();
            this._messageTool = unity.Resolve<MessageTool>();
            this._inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            this._invTransRecord = unity.Resolve<InvTransRecord>();
            this._cacheOwnerInfo = this.ownerData;
            this.userId = LoginUser?.UserID;
        }

        /// <summary>
        /// Lazy caches of the order's New and Processing lines. Null means the next read of
        /// CanQcDetails or CanConfirmDetails queries again; SetCanQcDetail or SetConfirmDetails can
        /// plant them instead.
        /// </summary>
        List<qc_detail> _canQcDetails;
        List<qc_detail> _canConfirmDetails;

        InboundFunction _inboundFunction;
        MessageTool _messageTool;
        InboundCommonMethod _inboundCommonMethod;

        InvTransRecord _invTransRecord;
        /// <summary>
        /// Captured once at construction and then used as UPDATED_BY in the batch updates, and as
        /// CONFIRM_BY when histories are confirmed.
        /// </summary>
        string userId;
        /// <summary>
        /// Receiving rows this instance works on. They are planted by SetProcessData or loaded by
        /// LoadProcessData, and are then filtered on IS_GENERATE_QC.
        /// </summary>
        List<receipt_detail_history> _receivingDatas;
        CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// Holds the histories that CreateQcDetailHistories inserts; after MainQcConfirm it holds
        /// the confirmed histories instead, and QcHistoryDatas exposes it either way.
        /// </summary>
        List<qc_detail_history> _qcHistoryDatas;
        /// <summary>
        /// When set, the damage histories built in GenrateDetailHistoryDatas use this result code
        /// instead of "DAMAGE".
        /// </summary>
        string qcResultSc;
        InboundInfoService inboundInfoService;
        List<receipt_detail_history> _qcSplitHistoies;
        /// <summary>
        /// Read by the pre-QC branch of MainQcConfirm and by the qcId overload of
        /// GenrateDetailHistoryDatas; Reset leaves it in place.
        /// </summary>
        QcOptions _options;
        List<qc_detail> _qcDetailsDatas;
        bool qcCompulsoryCompletion;
        /// <summary>
        /// When non-null, ReceivingQc generates a new lot even when the result keeps the property.
        /// Its values are also merged into the receiving row and into each inventory attribute
        /// model.
        /// </summary>
        LotAttributeEditDTO lotAttribute;
        /// <summary>
        /// MainQcConfirm writes the rolled-up order status to the qc table only when this is true;
        /// otherwise only the in-memory Order changes.
        /// </summary>
        bool isUpdateOrderStaus;
        /// <summary>
        /// True by default and again after Reset; SetNotCheckConfirmStatus turns off the
        /// Processing-only check in CheckOrderStatus2.
        /// </summary>
        bool isCheckConfirmStatus = true;
        /// <summary>
        /// 本次确认已用过的库存行 (数量为用后剩余), shared by all histories of one confirmation
        /// </summary>
        List<inv_lot_loc_lpn_case> cacheInvDatas;
        /// <summary>
        /// The list is created on first use. Reset sets the field back to null, so quantities
        /// consumed before a Reset are forgotten and stock is read as stored again.
        /// </summary>
        List<inv_lot_loc_lpn_case> CacheInvDatas => cacheInvDatas ??= new List<inv_lot_loc_lpn_case>();

        /// <summary>
        /// 供create方法调用 更新收货明细的codc
        /// </summary>
        /// <param name="qcResultSc"></param>
        public void SetQcResultSc(string qcResultSc)
        {
            this.qcResultSc = qcResultSc;
        }
        /// <summary>
        /// Flow and Step give the base class the plain QC flow and the Qc receipt step. nowStep can
        /// differ from Step because it follows the order's own QC_FLOW_SC.
        /// </summary>
        public override string Flow => QcFlow.Qc;
        protected override int Step => ReceiptStep.Qc;

        /// <summary>
        /// 供create方法调用 设置自定义批次
        /// </summary>
        /// <param name="lotAttribute"></param>
        public void SetLotAttributeInfo(LotAttributeEditDTO lotAttribute)
        {
            this.lotAttribute = lotAttribute;
        }

        /// <summary>
        /// 供create方法调用
        /// </summary>
        /// <param name="datas"></param>
        public void SetProcessData(List<receipt_detail_history> datas)
        {
            // A list planted here is filtered in memory by LoadProcessData instead of being read
            // from the repository.
            _receivingDatas = datas;
        }

        /// <summary>
        /// Forward processing takes rows whose IS_GENERATE_QC is anything other than "Y"; reverse
        /// processing takes only the "Y" rows.
        /// </summary>
        public override void LoadProcessData()
        {
            Expression<Func<receipt_detail_history, bool>> filetr;
            if (IsForward)
            {
                filetr = n => n.IS_GENERATE_QC != "Y";
            }
            else
            {
                filetr = n => n.IS_GENERATE_QC == "Y";
            }

            // Without planted rows, every history row of ReceiptId that matches the filter is
            // read.
            if (_receivingDatas == null)
            {
                _receivingDatas = Repo
                    .GetQueryableByQuery<receipt_detail_history>(n => n.RECEIPT_ID == ReceiptId, false)
                    .Where(filetr)
                    .ToList();
            }
            else
            {
                // The same expression is compiled, so planted rows get the identical filter in
                // memory.
                _receivingDatas = _receivingDatas.Where(filetr.Compile()).ToList();
            }
        }

        protected override List<qc_detail> GetProcessDetailData()
        {
            // Lines belong to the loaded rows through RECEIVED_ID, which GenrateDetails fills with
            // the receiving row GUID.
            var guids = _receivingDatas.Select(n => n.GUID).ToArray();
            return Repo.GetByQuery<qc_detail>(n => n.RECEIPT_ID == ReceiptId && guids.Contains(n.RECEIVED_ID));
        }

        protected override void AttachReceiptDetailInfos()
        {
            // These set the flag that LoadProcessData filters on, on the in-memory rows: "Y" marks
            // rows as having QC lines, "N" releases them.
            _receivingDatas.ForEach(n => n.IS_GENERATE_QC = "Y");
        }

        protected override void DetachReceiptDetailInfos()
        {
            _receivingDatas.ForEach(n => n.IS_GENERATE_QC = "N");
        }

        /// <summary>
        /// A receiving row counts as already covered when any qc_detail of its receipt shares LOC,
        /// LOT, LPN_ID and CASE_ID, whatever its RECEIVED_ID. So a second receiving row on the same
        /// lot and position gets no line of its own.
        /// </summary>
        bool CheckIsQcDetail(receipt_detail_history data)
        {
            bool isQcDetail = false;

            var qcDetailModel = Repo.GetQueryableByQuery<qc_detail>(x =>
                x.RECEIPT_ID == data.RECEIPT_ID &&
                x.LOC == data.LOC &&
                x.LOT == data.LOT &&
                x.LPN_ID == data.LPN_ID &&
                x.CASE_ID == data.CASE_ID);

            if (qcDetailModel != null && qcDetailModel.Any())
            {
                isQcDetail = true;
            }

            return isQcDetail;
        }

        /// <summary>
        /// 获取实际质检数量，如果收货数量尾数小于1，那么改为1
        /// isWeighted "Y"过磅按实际数量  否则按装箱数
        /// </summary>
        /// <param name="qrdmodel"></param>
        /// <returns></returns>
        public decimal GetQcQtyByQcRule(qc_rule_detail qrdmodel, decimal receivedqty, string isWeighted)
        {
            // A positive SAMPLING_QTY gives the smaller of itself and the received quantity.
            // Otherwise QC_PERCENTAGE of the received quantity is used, rounded up only when
            // isWeighted is exactly "N". A positive MAX_QC_QTY then caps the result and a positive
            // MIN_QC_QTY raises it. Example: sampling 0, percentage 15, received 12, "N" gives
            // 1.8, rounded to 2, and MIN 3 lifts it to 3. With sampling 5 and received 12 the
            // result is 5; a null rule gives 0.
            if (qrdmodel == null)
            { return 0; }
            decimal decqty = CommonMethod.GetDecValue(qrdmodel.SAMPLING_QTY);//抽样数量
            decimal qcqty = 0;
            if (decqty > 0)
            {
                qcqty = (receivedqty > decqty ? decqty : receivedqty);//如果质检量大于抽样量取抽样量否则取质检量
            }
            // The percentage path is also taken when sampling was positive but the received
            // quantity was 0, and the percentage of 0 is 0 as well.
            if (qcqty == 0)
            {
                qcqty = CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * 0.01m * receivedqty;//(收货量*比率)
                // Rounding up adds one to the truncated value only when a fraction is left, so 1.8
                // becomes 2 and 2.0 stays 2.
                if ((CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * 0.01m * receivedqty % 1) > 0 && isWeighted == "N")//按箱质检非正整数进一位
                {
                    qcqty = (int)qcqty + 1;
                }
            }
            if (CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) > 0)
            { qcqty = qcqty > CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) ? CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) : qcqty; }
            // The minimum is applied after the maximum, so when MIN exceeds MAX the minimum wins.
            if (CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) > 0)
            { qcqty = qcqty < CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) ? CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) : qcqty; }
            return qcqty;
        }

        protected override List<qc_detail> GenrateDetails()
        {
            // Vendor relations are added for the distinct SKUs of all rows before the loop;
            // GetSkuRelatedVendor is then asked about these SKUs line by line.
            ownerData.AddSkuRelatedVendors(Order?.OWNER_ID, _receivingDatas.Select(p => p.SKU_ID).Distinct().ToArray());
            var datas = new List<qc_detail>();
            // New line numbers continue after GetMaxLineId and grow by one only for rows that
            // actually get a line.
            var lineId = GetMaxLineId() + 1;
            foreach (var receivingData in _receivingDatas)
            {
                //判断是否没有质检明细
                if (!CheckIsQcDetail(receivingData))
                {
                    // A new line starts New with QC_QTY 0, and the whole received quantity goes
                    // into both EXPECTED_QTY and QC_SKIP_QTY. CalcQCQty and CalcSkipQtyBySkuVendor
                    // below then work on this model. Lot attributes, position and weights are
                    // copied so that later lot generation can start from the line.
                    var model = new qc_detail
                    {
                        WH_ID = Order.WH_ID,
                        QC_ID = Order.QC_ID,
                        LINE_ID = lineId++,
                        QC_STATUS_SC = QcStatus.New,
                        RECEIPT_ID = receivingData.RECEIPT_ID,
                        RECEIPT_LINE_ID = receivingData.RECEIPT_LINE_ID,
                        RECEIVED_ID = receivingData.GUID,
                        SKU_OWNER_ID = receivingData.SKU_OWNER_ID,
                        OWNER_ID = receivingData.OWNER_ID,
                        SKU_ID = receivingData.SKU_ID,
                        SKU_NAME = receivingData.SKU_NAME,
                        PACK_ID = receivingData.PACK_ID,
                        UOM_ID = receivingData.UOM_ID,
                        EA_UOM_ID = receivingData.EA_UOM_ID,
                        PACK_QTY = receivingData.PACK_QTY,
                        EXPECTED_QTY = receivingData.RECEIVED_QTY,
                        QC_QTY = 0,
                        QC_SKIP_QTY = receivingData.RECEIVED_QTY,
                        QCD_SKIP_QTY = 0,
                        QCD_QTY = 0,
                        GOOD_QTY = 0,
                        DAMAGE_QTY = 0,
                        HOLD_QTY = 0,
                        QC_RESULT_SC = "",
                        LOT = receivingData.LOT,
                        KEY_LOT = receivingData.KEY_LOT,
                        LOC = receivingData.LOC,
                        LPN_ID = receivingData.LPN_ID,
                        CASE_ID = receivingData.CASE_ID,
                        LOT_ATTR01 = receivingData.LOT_ATTR01,
                        LOT_ATTR02 = receivingData.LOT_ATTR02,
                        LOT_ATTR03 = receivingData.LOT_ATTR03,
                        LOT_ATTR04 = receivingData.LOT_ATTR04,
                        LOT_ATTR05 = receivingData.LOT_ATTR05,
                        LOT_ATTR06 = receivingData.LOT_ATTR06,
                        LOT_ATTR07 = receivingData.LOT_ATTR07,
                        LOT_ATTR08 = receivingData.LOT_ATTR08,
                        LOT_ATTR09 = receivingData.LOT_ATTR09,
                        LOT_ATTR10 = receivingData.LOT_ATTR10,
                        LOT_ATTR11 = receivingData.LOT_ATTR11,
                        LOT_ATTR12 = receivingData.LOT_ATTR12,
                        LOT_ATTR13 = receivingData.LOT_ATTR13,
                        LOT_ATTR14 = receivingData.LOT_ATTR14,
                        LOT_ATTR15 = receivingData.LOT_ATTR15,
                        LOT_ATTR16 = receivingData.LOT_ATTR16,
                        LOT_ATTR17 = receivingData.LOT_ATTR17,
                        LOT_ATTR18 = receivingData.LOT_ATTR18,
                        LOT_ATTR19 = receivingData.LOT_ATTR19,
                        LOT_ATTR20 = receivingData.LOT_ATTR20,
                        LOT_ATTR21 = receivingData.LOT_ATTR21,
                        LOT_ATTR22 = receivingData.LOT_ATTR22,
                        LOT_ATTR23 = receivingData.LOT_ATTR23,
                        LOT_ATTR24 = receivingData.LOT_ATTR24,
                        LOT_ATTR25 = receivingData.LOT_ATTR25,
                        LOT_ATTR26 = receivingData.LOT_ATTR26,
                        LOT_ATTR27 = receivingData.LOT_ATTR27,
                        LOT_ATTR28 = receivingData.LOT_ATTR28,
                        LOT_ATTR29 = receivingData.LOT_ATTR29,
                        LOT_ATTR30 = receivingData.LOT_ATTR30,
                        FACTORY_CODE = receivingData.FACTORY_CODE,
                        STORAGE_LOCATION = receivingData.STORAGE_LOCATION,
                        EXTERNAL_LOT = receivingData.EXTERNAL_LOT,
                        PRODUCE_DATE = receivingData.PRODUCE_DATE,
                        EXPIRE_DATE = receivingData.EXPIRE_DATE,
                        SKU_PROPERTY = receivingData.SKU_PROPERTY,
                        RECEIPT_DATE = receivingData.RECEIPT_DATE,
                        VENDOR_ID = receivingData.VENDOR_ID,
                        VOLUME = receivingData.VOLUME,
                        GROSS_WGT = receivingData.GROSS_WGT,
                        NET_WGT = receivingData.NET_WGT,
                        UNIT_PRICE = receivingData.UNIT_PRICE,
                    };

                    #region 质检数
                    // The rule id and rule line are stored only when a rule detail is found;
                    // without one, CalcQCQty is not called.
                    qc_rule_detail qrmodel = GetCalcQCQtyRuleDetail(model);
                    if (qrmodel != null)
                    {
                        model.QC_RULE_ID = qrmodel.QC_RULE_ID;
                        model.QC_RULE_LINE_ID = qrmodel.LINE_ID;
                    }
                    if (qrmodel != null)
                    {
                        CalcQCQty(qrmodel, model);//需要取值表中OUTBOUND_PICTURE_RULE进行赋值如果是N取值，QcQty，否则货损率
                    }

                    #endregion 质检数
                    model.ConvertNULL();
                    _inboundFunction.CalcSkipQtyBySkuVendor(ownerData.GetSkuRelatedVendor(model.OWNER_ID, model.SKU_ID, model.VENDOR_ID), model);
                    baseService.AutoFillModelData(model);
                    datas.Add(model);
                }
            }
            // Lines are only collected here and returned to the caller; nothing is inserted by
            // this method.
            return datas;
        }

        /// <summary>
        /// 重置变量
        /// </summary>
        protected override void Reset()
        {
            // base.Reset runs first. Then every per-order cache and planted value is cleared
            // except _receivingDatas, _options, userId and the resolved helpers, which carry over
            // to the next order on the same instance.
            base.Reset();
            _canQcDetails = null;
            _canConfirmDetails = null;
            _qcHistoryDatas = null;
            isCheckConfirmStatus = true;
            cacheInvDatas = null;
            isUpdateOrderStaus = false;
            lotAttribute = null;
            qcResultSc = null;
            _qcSplitHistoies = null;
            _qcDetailsDatas = null;
            qcCompulsoryCompletion = false;
        }

        /// <summary>
        /// 可质检detail
        /// </summary>
        public List<qc_detail> CanQcDetails
        {
            get
            {
                // Loaded once with the New lines of Order.QC_ID and reused afterwards. Lines
                // changed by an entry stay in the list with their in-memory values until Reset or
                // SetCanQcDetail.
                if (_canQcDetails == null)
                {
                    _canQcDetails = Repo.GetByQuery<qc_detail>(q =>
                           q.QC_ID == Order.QC_ID &&
                           q.QC_STATUS_SC == QcStatus.New, true, true);
                }
                return _canQcDetails;
            }
        }

        public void SetCanQcDetail(List<qc_detail> canQcDetails)
        {
            _canQcDetails = canQcDetails;
        }

        /// <summary>
        /// 可质检确认detail
        /// </summary>
        List<qc_detail> CanConfirmDetails
        {
            get
            {
                // Same lazy pattern for lines in Processing, the only lines MainQcConfirm works on
                // further.
                if (_canConfirmDetails == null)
                {
                    _canConfirmDetails = Repo.GetByQuery<qc_detail>(q =>
                           q.QC_ID == Order.QC_ID &&
                           q.QC_STATUS_SC == QcStatus.Processing, true, true);
                }
                return _canConfirmDetails;
            }
        }

        /// <summary>
        /// 验证质检单状态 质检录入
        /// </summary>
        void CheckOrderStatus()
        {
            // Results can be entered only while the order is New or Processing.
            if (!new List<int> { QcStatus.New, QcStatus.Processing }.Contains(Order.QC_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("QcProcessService_Check1"), Order.QC_ID));
            }
        }

        /// <summary>
        /// 验证质检单状态 质检确认  new能真接确认
        /// </summary>
        void CheckOrderStatus2()
        {
            // Confirmation needs the order in Processing; after SetNotCheckConfirmStatus any
            // status passes until Reset.
            if (isCheckConfirmStatus && Order.QC_STATUS_SC != QcStatus.Processing)
            {
                throw new BusinessException(string.Format(C.R("QcProcessService_Check2"), Order.QC_ID));
            }
        }

        int nowStep
        {
            get
            {
                // Picks the receipt_process_list step that matches the order's QC flow; any flow
                // other than PtQc or PreQc maps to the Qc step.
                if (Order.QC_FLOW_SC == QcFlow.PtQc)
                {
                    return ReceiptStep.PtQC;
                }
                else if (Order.QC_FLOW_SC == QcFlow.PreQc)
                {
                    return ReceiptStep.PreQc;
                }
                return ReceiptStep.Qc;
            }
        }

        public List<qc_detail_history> QcHistoryDatas => _qcHistoryDatas;

        /// <summary>
        /// 录入质检信息，保存至质检明细历史表表
        /// </summary>
        /// <returns></returns>
        public void MainManualEntryQcInfo(List<QcInputDetailHistoryDTO> qcDatas)
        {
            // Existence, order status and the pre-QC lock are all checked before any line is read.
            CheckExist();
            CheckOrderStatus();

            //前置质检锁 为锁定时不能进入质检录入
            _inboundFunction.CheckPrecQcLock(Order.QC_ID, unity);
            //检查质检状态是否新建
            List<decimal> lineIds = qcDatas.Select(s => s.LINE_ID).ToList();
            // Only requested lines that are still New take part; the check below throws only when
            // none of them is New.
            var canQcDetail = CanQcDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            CheckHasCanQcDetail(canQcDetail);
            // The histories are kept in the field because CreateQcDetailHistories inserts whatever
            // _qcHistoryDatas holds.
            var qcHistoryDatas = GenrateDetailHistoryDatas(qcDatas, canQcDetail);
            _qcHistoryDatas = qcHistoryDatas;
            CreateQcDetailHistories();
        }

        void CheckHasCanQcDetail(List<qc_detail> canQcDetail)
        {
            if (canQcDetail.Count == 0)
            {
                throw new BusinessException(C.R("未查询到未质检状态的质检明细"));
            }
        }

        public void SetProcessData(List<qc_detail_history> histories)
        {
            // Lets a caller plant ready-made histories and call CreateQcDetailHistories without
            // going through MainManualEntryQcInfo.
            _qcHistoryDatas = histories;
        }

        public void CreateQcDetailHistories()
        {
            // _qcHistoryDatas must be set first. Each history is inserted and gets its own event
            // log, which carries the history mapped to its DTO as JSON.
            unitOfWork.Insert(_qcHistoryDatas);
            _qcHistoryDatas.ForEach(f =>
            unitOfWork.Insert(_messageTool.GenerateEventLog("WMS", C.R("QC_RESULT_CREATE"), JsonConvert.JsonSerializer(AutoMapperTool.Map<qc_detail_history, QcDetailHistoryEditDTO>(f), false))));

            // The receipt's process row for the current step is set to Processing, and its begin
            // date is overwritten with now on every entry.
            unitOfWork.BatchUpdate<receipt_process_list>(new QueryModel
            {
                Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field = "RECEIPT_ID",
                                Method = QueryMethod.EQ,
                                Value = Order.RECEIPT_ID
                            },
                            new ConditionItem
                            {
                                Field = "EXECUTE_RPSTEP_SC",
                                Method = QueryMethod.EQ,
                                Value = nowStep
                            }
                        }
            }, u => new receipt_process_list
            {
                EXECUTE_B_DATE = DateTime.Now,
                PROCESS_STATUS = ProcessStatus.Processing,
                UPDATED_BY = userId,
                UPDATED_DATE = DateTime.Now,
            });

            // The order itself moves to Processing, whether it was New or already Processing.
            unitOfWork.BatchUpdate<qc>(new QueryModel
            {
                Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field = "QC_ID",
                                Method = QueryMethod.EQ,
                                Value = Order.QC_ID
                            }
                        }
            }, u => new qc
            {
                QC_STATUS_SC = QcStatus.Processing,
                UPDATED_BY = userId,
                UPDATED_DATE = DateTime.Now,
            });

            _inboundCommonMethod.ReceiptOperationNew(Order.RECEIPT_ID, string.Empty, "InboundInfoService_000358", string.Empty, "InboundInfoService_000359", unity, unitofWorkWrap: unitOfWork);
        }

        void CheckQcQty(qc_detail qcDetail, QcInputDetailHistoryDTO history)
        {
            // Good, damage and concession together may not exceed the line's QC_QTY; the skipped
            // quantity is not part of this sum. Example: QC_QTY 10 with 6 good, 3 damage and 2
            // concession totals 11 and throws.
            var historyQty = CommonMethod.GetDecPlus(history.GOOD_QTY, history.DAMAGE_QTY, history.CONCESSION_QTY);

            if (qcDetail.QC_QTY < historyQty)
            {
                throw new BusinessException($"{C.R("QC_ID")}{qcDetail.QC_ID}，{C.R("LINE_ID")}{qcDetail.LINE_ID},良品数量+不良品数量+让步数量的总和不能大于待质检数量");
            }
        }

        List<qc_detail_history> GenrateDetailHistoryDatas(List<QcInputDetailHistoryDTO> qcDatas, List<qc_detail> detailDatas)
        {
            // Input properties whose names start with "QCD_UDF" are copied onto the line update,
            // and those starting with "UDF" onto each history. Because of the two prefixes, the
            // sets never overlap.
            var skuProperty = typeof(QcInputDetailHistoryDTO).GetProperties().Select(s => s.Name).Where(w => w.StartsWith("QCD_UDF")).ToList();
            var udf = typeof(QcInputDetailHistoryDTO).GetProperties().Select(s => s.Name).Where(w => w.StartsWith("UDF"))
                .ToList();
            List<qc_detail_history> histories = new List<qc_detail_history>();


            // Example: a line with QC_QTY 10 and QC_SKIP_QTY 90, entered with 7 good and 3 damage,
            // yields histories OK 7, DAMAGE 3 and a skip row of 90. It leaves GOOD_QTY 7,
            // DAMAGE_QTY 3, QCD_QTY 10 and QCD_SKIP_QTY 90 on the line.
            foreach (var item in qcDatas)
            {
                // Every input LINE_ID must be among the lines passed in, otherwise First throws.
                var detail = detailDatas.First(f => f.LINE_ID == item.LINE_ID);
                CheckQcQty(detail, item);
                // The history mapped from the line is a template. The good, damage and concession
                // rows are copies of it, and the template itself becomes the skip row at the end,
                // so shared fields must be set before any copy is taken.
                var historyModel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(detail);
                historyModel.GUID = Guid.NewGuid().ToString("N");
                historyModel.QC_LINE_ID = detail.LINE_ID;
                historyModel.STATUS_SC = QcStatus.Processing;
                historyModel.TO_CASE_ID = detail.CASE_ID;
                historyModel.TO_KEY_LOT = detail.KEY_LOT;
                historyModel.TO_LOC = detail.LOC;
                historyModel.TO_LOT = detail.LOT;
                historyModel.TO_LPN_ID = detail.LPN_ID;
                // Copies inherit IS_SKIP_QC "N" because it is flipped to "Y" only after they are
                // made.
                historyModel.IS_SKIP_QC = "N";
                // QC_BY and CONFIRM_BY both take the entered operator, falling back to the current
                // user; both dates fall back to now.
                historyModel.QC_BY = string.IsNullOrEmpty(item.QC_BY) ? LoginUser.UserID : item.QC_BY;
                historyModel.QC_DATE = item.QC_DATE ?? DateTime.Now;
                historyModel.CONFIRM_BY = string.IsNullOrEmpty(item.QC_BY) ? LoginUser.UserID : item.QC_BY;
                historyModel.CONFIRM_DATE = item.QC_DATE ?? DateTime.Now;
                historyModel.EXTERNAL_RECEIPT_ID = Order.EXTERNAL_RECEIPT_ID;

                historyModel.QC_HISTORY_FROM = "10";
                historyModel.QC_RESULT_SC = "OK";
                // A good row uses "OK" unless SKU_PROPERTY is entered, in which case that value
                // becomes both its property and its result code.
                if (item.GOOD_QTY > 0)
                {
                    var goodModel = WmsAutoMapper.Mapper.Map<qc_detail_history, qc_detail_history>(historyModel);
                    goodModel.GUID = CommonMethod.GenerateGUID();
                    goodModel.QC_RESULT_SC = "OK";
                    goodModel.QC_QTY = item.GOOD_QTY;
                    goodModel.REMARK = item.QCD_REMARK;
                    // When there is no concession row, the concession reason is kept on the good
                    // row.
                    if (item.CONCESSION_QTY <= 0)
                    {
                        goodModel.CONCESSION_REASON = item.CONCESSION_REASON;
                    }
                    goodModel.ConvertNULL();
                    goodModel.AutoFillModelData(unity);
                    goodModel.CheckQty();
                    goodModel.Extend(item, fields: udf.ToArray());
                    if (!string.IsNullOrEmpty(item.SKU_PROPERTY))
                    {
                        goodModel.SKU_PROPERTY = item.SKU_PROPERTY;
                        goodModel.QC_RESULT_SC = item.SKU_PROPERTY;
                    }
                    histories.Add(goodModel);
                    // Totals accumulate on the in-memory line, which may be the cached
                    // CanQcDetails object, so successive entries on one instance keep adding to
                    // it.
                    detail.GOOD_QTY = detail.GOOD_QTY + goodModel.QC_QTY;
                }
                if (item.DAMAGE_QTY > 0)
                {
                    var gAmage = WmsAutoMapper.Mapper.Map<qc_detail_history, qc_detail_history>(historyModel);
                    gAmage.GUID = CommonMethod.GenerateGUID();
                    // The damage code comes from SetQcResultSc when one was planted, else it is
                    // "DAMAGE".
                    gAmage.QC_RESULT_SC = qcResultSc ?? "DAMAGE";
                    gAmage.QC_QTY = item.DAMAGE_QTY;
                    gAmage.REMARK = item.QCD_REMARK;
                    gAmage.DAMAGE_REASON_SC = item.DAMAGE_REASON_SC;
                    gAmage.ConvertNULL();
                    gAmage.AutoFillModelData(unity);
                    gAmage.CheckQty();
                    gAmage.Extend(item, fields: udf.ToArray());
                    histories.Add(gAmage);
                    detail.DAMAGE_QTY = detail.DAMAGE_QTY + gAmage.QC_QTY;
                }
                // Concession is stored as "OK" and added to GOOD_QTY, so it counts as good in
                // every total below. Example: 6 good and 2 concession leave GOOD_QTY 8.
                if (item.CONCESSION_QTY > 0)
                {
                    var statistics = WmsAutoMapper.Mapper.Map<qc_detail_history, qc_detail_history>(historyModel);
                    statistics.GUID = CommonMethod.GenerateGUID();
                    statistics.QC_RESULT_SC = "OK";
                    statistics.QC_QTY = item.CONCESSION_QTY;
                    statistics.REMARK = item.QCD_REMARK;
                    statistics.CONCESSION_REASON = item.CONCESSION_REASON;
                    statistics.ConvertNULL();
                    statistics.AutoFillModelData(unity);
                    statistics.CheckQty();
                    statistics.Extend(item, fields: udf.ToArray());
                    histories.Add(statistics);
                    detail.GOOD_QTY = detail.GOOD_QTY + statistics.QC_QTY;
                }
                // The remaining skipped quantity is recorded once as a skip history, and
                // QCD_SKIP_QTY then equals QC_SKIP_QTY. GOOD_SKIP_QTY grows by the quantity of
                // this skip history.
                var skipQty = detail.QC_SKIP_QTY - detail.QCD_SKIP_QTY;
                // Example: QC_SKIP_QTY 90 with QCD_SKIP_QTY 0 gives one skip row of 90. The next
                // entry on the same line finds a difference of 0 and adds no skip row.
                if (skipQty > 0)
                {
                    historyModel.IS_SKIP_QC = "Y";
                    historyModel.QC_QTY = CommonMethod.GetDecReduce(detail.QC_SKIP_QTY, detail.QCD_SKIP_QTY);
                    detail.QCD_SKIP_QTY = detail.QCD_SKIP_QTY + CommonMethod.GetDecReduce(detail.QC_SKIP_QTY, detail.QCD_SKIP_QTY);
                    detail.GOOD_SKIP_QTY = detail.GOOD_SKIP_QTY + historyModel.QC_QTY;

                    historyModel.ConvertNULL();
                    historyModel.AutoFillModelData(unity);
                    historyModel.CheckQty();
                    historyModel.Extend(item, fields: udf.ToArray());
                    histories.Add(historyModel);
                }

                // Concession is already inside GOOD_QTY, so QCD_QTY is good plus damage only.
                detail.QCD_QTY = CommonMethod.GetDecPlus(detail.GOOD_QTY, detail.DAMAGE_QTY); // 已经进行质检数量
                detail.QC_STATUS_SC = QcStatus.Processing;
                // Only quantities, status and update stamps go on a fresh object. That object is
                // written by QC_ID and LINE_ID through BatchUpdate instead of saving the line
                // itself.
                var newsModel = new qc_detail()
                {
                    QC_QTY = detail.QC_QTY,
                    GOOD_QTY = detail.GOOD_QTY,
                    DAMAGE_QTY = detail.DAMAGE_QTY,
                    QCD_QTY = detail.QCD_QTY,
                    QCD_SKIP_QTY = detail.QCD_SKIP_QTY,
                    GOOD_SKIP_QTY = detail.GOOD_SKIP_QTY,
                    QC_STATUS_SC = detail.QC_STATUS_SC,

                    UPDATED_BY = userId,
                    UPDATED_DATE = DateTime.Now,
                };
                // The QCD_UDF values from the input ride on the same update.
                newsModel.Extend(item, fields: skuProperty.ToArray());
                newsModel.RECEIVED_ID = detail.RECEIVED_ID;
                unitOfWork.BatchUpdate(new QueryModel
                {
                    Items = new List<ConditionItem>
                       {
                           new ConditionItem
                           {
                               Field = "QC_ID",
                               Method = QueryMethod.EQ,
                               Value = Order.QC_ID
                           },
                           new ConditionItem
                           {
                               Field = "LINE_ID",
                               Method = QueryMethod.EQ,
                               Value = detail.LINE_ID
                           }
                       }
                }, newsModel);
            }
            return histories;
        }

        /// <summary>
        /// 设置不检查状态
        /// </summary>
        public void SetNotCheckConfirmStatus()
        {
            // Stays off until Reset sets the flag back to true.
            isCheckConfirmStatus = false;
        }

        public void SetIsUpdateOrderStaus()
        {
            isUpdateOrderStaus = true;
        }

        /// <summary>
        /// 正装上架混合质检 MA
        /// </summary>
        public void SetQcCompulsoryCompletion()
        {
            qcCompulsoryCompletion = true;
        }

        public void SetConfirmDetails(List<qc_detail> qcDetails)
        {
            // Planted lines replace the Processing query, so only these lines get status,
            // receiving and inventory handling in MainQcConfirm.
            _canConfirmDetails = qcDetails;
        }

        /// <summary>
        /// 质检确认
        /// </summary>
        /// <param name="qdhs"></param>
        public void MainQcConfirm(List<qc_detail_history> qdhs)
        {
            // The entities are only mapped to DTOs. The overload re-reads the histories by GUID,
            // so the passed objects matter only through the copied DTO fields.
            MainQcConfirm(WmsAutoMapper.Mapper.Map<List<qc_detail_history>, List<QcDetailHistoryEditDTO>>(qdhs));
        }

        /// <summary>
        /// 质检确认
        /// </summary>
        /// <param name="qcDatas"></param>
        public void MainQcConfirm(List<QcDetailHistoryEditDTO> qcDatas)
        {
            // Existence, status and pre-QC lock are checked first; qcStep is captured before the
            // order status is changed further down.
            CheckExist();
            CheckOrderStatus2();

            //前置质检锁 为锁定时不能进入质检录入
            _inboundFunction.CheckPrecQcLock(Order.QC_ID, unity);
            int qcStep = nowStep;

            var confirmQcHistoryDatas = new List<qc_detail_history>();
            List<qc_detail_history> nowConfirmQcHistoryDatasAllLines = new List<qc_detail_history>();
            List<qc_detail> nowConfirmDetailDatas = new List<qc_detail>();

            // With DTOs, only their GUIDs that are still Processing in this order are confirmed;
            // with none, every Processing history of the order is confirmed.
            if (qcDatas != null && qcDatas.Any())
            {
                var guids = qcDatas.Select(s => s.GUID).ToList();
                // Histories are read both through Repo and through the unit of work, and the two
                // results are concatenated.
                confirmQcHistoryDatas = Repo.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && guids.Contains(q.GUID) && q.STATUS_SC == QcStatus.Processing);
                var ll = unitOfWork.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && guids.Contains(q.GUID) && q.STATUS_SC == QcStatus.Processing);
                confirmQcHistoryDatas.AddRange(ll);
                confirmQcHistoryDatas.ForEach(f =>
                {
                    // Every DTO property except QC_LINE_ID overwrites the loaded history. The
                    // caller can change results and quantities, but each history stays on its
                    // line.
                    f.Extend(qcDatas.First(q => q.GUID == f.GUID), fields: typeof(QcDetailHistoryEditDTO).GetProperties().Select(s => s.Name).Where(w => w != "QC_LINE_ID").ToArray());
                });

                // The all-lines list adds the line's other histories, in any status. Line status
                // and totals below look at every result of a line, not only this batch.
                var lineIds = confirmQcHistoryDatas.Select(s => s.QC_LINE_ID).Distinct().ToList();
                nowConfirmQcHistoryDatasAllLines.AddRange(confirmQcHistoryDatas);
                var confirmGuids = confirmQcHistoryDatas.Select(s => s.GUID).ToList();
                nowConfirmQcHistoryDatasAllLines.AddRange(Repo.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && lineIds.Contains(q.QC_LINE_ID) && !confirmGuids.Contains(q.GUID)));
                nowConfirmQcHistoryDatasAllLines.AddRange(unitOfWork.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && lineIds.Contains(q.QC_LINE_ID) && !confirmGuids.Contains(q.GUID)));

                // Only lines still in Processing are processed further, while DetailHistoryConfirm
                // marks all the selected histories complete.
                nowConfirmDetailDatas = CanConfirmDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            }
            else
            {
                confirmQcHistoryDatas = Repo.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && q.STATUS_SC == QcStatus.Processing);
                var ll = unitOfWork.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && q.STATUS_SC == QcStatus.Processing);
                confirmQcHistoryDatas.AddRange(ll);

                var lineIds = confirmQcHistoryDatas.Select(s => s.QC_LINE_ID).Distinct().ToList();
                nowConfirmQcHistoryDatasAllLines.AddRange(confirmQcHistoryDatas);
                var confirmGuids = confirmQcHistoryDatas.Select(s => s.GUID).ToList();
                nowConfirmQcHistoryDatasAllLines.AddRange(Repo.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && lineIds.Contains(q.QC_LINE_ID) && !confirmGuids.Contains(q.GUID)));
                nowConfirmQcHistoryDatasAllLines.AddRange(unitOfWork.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && lineIds.Contains(q.QC_LINE_ID) && !confirmGuids.Contains(q.GUID)));

                nowConfirmDetailDatas = CanConfirmDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            }
            #region 质检确认
            // Lot consistency checks and the Complete marking run before any receiving or
            // inventory step, so a failed check stops the confirmation before inventory moves.
            DetailHistoryConfirm(confirmQcHistoryDatas);

            #endregion 质检确认

            //前置or样品 质检确认 - 修改入库状态

            Dictionary<qc_detail, List<receipt_detail_history>> nowQcReceivingDatas = new Dictionary<qc_detail, List<receipt_detail_history>>();
            var rGuids = nowConfirmDetailDatas.Select(s => s.RECEIVED_ID).ToList();

            // In the put-away QC flow, a line's RECEIVED_ID can be a putaway_task_detail GUID
            // whose FROM_GUID leads back to receiving rows. RECEIVED_IDs that match no task are
            // read directly as receiving rows.
            if (Order.QC_FLOW_SC == QcFlow.PtQc)
            {
                var ptQcTaskDetails = Repo.GetByQuery<putaway_task_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && rGuids.Contains(n.GUID));
                var putawayGuids = ptQcTaskDetails.Select(w => w.GUID);
                var notPutawayGuids = rGuids.Where(w => !putawayGuids.Contains(w)).ToList();
                if (ptQcTaskDetails.Any())
                {
                    var receivingGuids = ptQcTaskDetails.Select(s => s.FROM_GUID).ToList();
                    var qcReceivingDatas = Repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == Order.RECEIPT_ID && receivingGuids.Contains(n.GUID), isNoTracking: true);
                    nowConfirmDetailDatas.ForEach(f =>
                    {
                        // Each line maps to the receiving rows named by the FROM_GUID of the tasks
                        // carrying its RECEIVED_ID; these rows are read untracked.
                        nowQcReceivingDatas.Add(f, qcReceivingDatas.Where(q => ptQcTaskDetails.Where(w => w.GUID == f.RECEIVED_ID).Select(s => s.FROM_GUID).Contains(q.GUID)).ToList());
                    });
                }

                if (notPutawayGuids.Any())
                {
                    var qcReceivingDatas = Repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == Order.RECEIPT_ID && notPutawayGuids.Contains(n.GUID));
                    nowConfirmDetailDatas.ForEach(f =>
                    {
                        nowQcReceivingDatas.Add(f, qcReceivingDatas.Where(q => q.GUID == f.RECEIVED_ID).ToList());
                    });
                }
            }
            else if (Order.QC_FLOW_SC == QcFlow.Qc)
            {
                // In the plain Qc flow, RECEIVED_ID is the receiving row GUID itself.
                var qcReceivingDatas = Repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == Order.RECEIPT_ID && rGuids.Contains(n.GUID));
                nowConfirmDetailDatas.ForEach(f =>
                {
                    nowQcReceivingDatas.Add(f, qcReceivingDatas.Where(q => q.GUID == f.RECEIVED_ID).ToList());
                });
            }
            else if (Order.QC_FLOW_SC == QcFlow.PreQc)
            {
                // The pre-QC flow adjusts receipt detail lines instead of filling
                // nowQcReceivingDatas. Options with isUpdateReceiptDetailSkuProperty select the
                // split by property; otherwise the damage handling runs.
                if (_options != null && _options.isUpdateReceiptDetailSkuProperty)
                {
                    PreQcUpdateReceiptDetail(confirmQcHistoryDatas, nowConfirmDetailDatas);
                }
                else
                {
                    PreReceivingQc(confirmQcHistoryDatas, nowConfirmDetailDatas);
                }
            }

            nowConfirmDetailDatas.ForEach(f =>
            {
                // The line's status after this confirm, from its results and the quantity checked when
                // they were entered; the lines are read untracked, so it is written by its key.
                int lineStatus = GetQcDetailStatus(f, nowConfirmQcHistoryDatasAllLines.Where(w => w.QC_LINE_ID == f.LINE_ID).ToList());
                f.QC_STATUS_SC = lineStatus;
                unitOfWork.BatchUpdate<qc_detail>(new QueryModel
                {
                    Items = new List<ConditionItem>
                    {
                        new ConditionItem { Field = "QC_ID", Method = QueryMethod.EQ, Value = Order.QC_ID },
                        new ConditionItem { Field = "LINE_ID", Method = QueryMethod.EQ, Value = f.LINE_ID }
                    }
                }, u => new qc_detail { QC_STATUS_SC = lineStatus, UPDATED_BY = userId, UPDATED_DATE = DateTime.Now });
                //质检确认 收货明细 修改 可质检数 质检确认数 质检确认状态
                qc_detail_history historyModel = confirmQcHistoryDatas.Where(c => c.QC_LINE_ID == f.LINE_ID).First();
                // QC_QTY drops by the quantity of the line's first confirmed history only.
                // Example: QC_QTY 10 and a first history of 7 leave 3.
                f.QC_QTY = CommonMethod.GetDecReduce(f.QC_QTY, historyModel.QC_QTY);
                // The totals add the sums over all of the line's histories. Skip rows carry "OK"
                // from the entry template, so they count in GOOD_QTY as well as in QCD_SKIP_QTY.
                // These changes stay on the in-memory line: the status was computed before them,
                // and the BatchUpdate above carries only status and stamps.
                f.GOOD_QTY = f.GOOD_QTY + nowConfirmQcHistoryDatasAllLines.Where(w => w.QC_LINE_ID == f.LINE_ID && w.QC_RESULT_SC == "OK").Sum(s => s.QC_QTY);
                f.QCD_SKIP_QTY = f.QCD_SKIP_QTY + nowConfirmQcHistoryDatasAllLines.Where(w => w.QC_LINE_ID == f.LINE_ID && w.IS_SKIP_QC == "Y").Sum(s => s.QC_QTY);
                f.DAMAGE_QTY = f.DAMAGE_QTY + nowConfirmQcHistoryDatasAllLines.Where(w => w.QC_LINE_ID == f.LINE_ID && w.QC_RESULT_SC == "DAMAGE").Sum(s => s.QC_QTY);
                f.QCD_QTY = CommonMethod.GetDecPlus(f.GOOD_QTY, f.DAMAGE_QTY); //已经进行质检数量

                // For QC_WG orders, QC_QTY is set to -1 on the in-memory line after the totals are
                // added.
                if (Order.ORDER_TYPE == CacheOrderType.QC_WG)
                {
                    f.QC_QTY = -1;
                }
            });

            //查询数据库中质检单明细
            var skuids = nowConfirmDetailDatas.Select(s => s.SKU_ID).Distinct().ToList();
            // A map from "OWNER_ID|SKU_ID" to lot template details is built for the lines' SKUs;
            // ReceivingQc looks up each receiving row's SKU in it.
            var skuDatas = Repo.GetByQuery<sku>(q => q.OWNER_ID == Order.OWNER_ID && skuids.Contains(q.SKU_ID));
            var lottempldateids = skuDatas.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
            var lottemplatedetaillist = Repo.GetByQuery<lot_template_detail>(d => lottempldateids.Contains(d.LOT_TEMPLATE_ID), isNoTracking: true);
            var skulottempldatedic = new Dictionary<string, List<lot_template_detail>>();
            //批次有关的set从select查询的对象属性中 移除
            skuDatas.ForEach(f => skulottempldatedic.Add(f.OWNER_ID + "|" + f.SKU_ID, lottemplatedetaillist.Where(w => w.LOT_TEMPLATE_ID == f.LOT_TEMPLATE_ID).ToList()));
            //查批次数据
            Dictionary<string, string> keyLotCache = new Dictionary<string, string>();
            #region 批次表
            var lotIds = confirmQcHistoryDatas.Select(s => s.LOT).Distinct().ToList();
            var lotDatas = Repo.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), isNoTracking: true);
            // Histories are handled in LOT, LPN_ID, CASE_ID order, which fixes how histories of
            // one lot draw on the shared CacheInvDatas in ReceivingQc. keyLotCache is shared
            // across all of them. The lot attributes passed in are those of the line's LOT, not
            // the history's.
            confirmQcHistoryDatas.OrderBy(o => o.LOT).ThenBy(o => o.LPN_ID).ThenBy(o => o.CASE_ID).ToList().ForEach(f =>
            {
                var detail = nowConfirmDetailDatas.FirstOrDefault(s => s.LINE_ID == f.QC_LINE_ID);
                ReceivingQc(f, detail, nowQcReceivingDatas[detail], lotDatas.FirstOrDefault(a => a.LOT == detail.LOT), skulottempldatedic, keyLotCache);

            });
            #endregion 批次表

            // 质检确认后记录确认质检结果的事件
            confirmQcHistoryDatas.ForEach(f =>
            {
                // One event log is written per confirmed history, carrying it as JSON.
                unitOfWork.Insert(_messageTool.GenerateEventLog("WMS", C.R("碧桂园质检结果创建"), JsonConvert.JsonSerializer(AutoMapperTool.Map<qc_detail_history, QcDetailHistoryEditDTO>(f), false)));
            });

            // For the status roll-up, the distinct statuses of the order's other lines, read from
            // storage, are joined with the statuses of this confirmation's lines.
            var nowLineIds = nowConfirmDetailDatas.Select(s => s.LINE_ID).ToList();

            //检查状态 非本次确认的明细状态是否为处理中或者新建 根据条件修正状态
            var pendingQcDetailLineStatusInfo = Repo.GetQueryableByQuery<qc_detail>(q =>
                        q.QC_ID == Order.QC_ID && !nowLineIds.Contains(q.LINE_ID))
                        .Select(s => s.QC_STATUS_SC).Distinct().ToList();
            pendingQcDetailLineStatusInfo.AddRange(nowConfirmDetailDatas.Select(s => s.QC_STATUS_SC).Distinct().ToList());
            // && binds tighter than ||, so the block runs when all collected statuses are
            // Complete, or whenever the order is still New. Example: other lines Complete and a
            // confirmed line still Processing skip the block on a Processing order, but enter it
            // on a New order.
            if (pendingQcDetailLineStatusInfo.Any() && pendingQcDetailLineStatusInfo.All(a => a == QcStatus.Complete) || Order.QC_STATUS_SC == QcStatus.New)//订单质检状态为新建时
            {
                //质检状态改为完成 质检改为部分确认

                int qcStatus = pendingQcDetailLineStatusInfo.Distinct().Count() == 1 && pendingQcDetailLineStatusInfo.First() == QcStatus.Complete ? QcStatus.Complete : QcStatus.Processing;

                // qcStatus is Complete only when the single distinct status is Complete, otherwise
                // Processing. Order changes in memory in every case; the qc row is written only
                // after SetIsUpdateOrderStaus.
                Order.QC_STATUS_SC = qcStatus;
                if (isUpdateOrderStaus)
                {
                    unitOfWork.BatchUpdate<qc>(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field = "QC_ID",
                                Method = QueryMethod.EQ,
                                Value = Order.QC_ID
                            }
                        }
                    }, u => new qc
                    {
                        QC_STATUS_SC = qcStatus,
                        UPDATED_BY = userId,
                        UPDATED_DATE = DateTime.Now,
                    });
                }

                //质检过程改为完成 质检流程整体改为完成
                List<receipt_process_list> processListDatas = Repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == Order.RECEIPT_ID, isNoTracking: true);
                // Process rows are read untracked. The step row for qcStep gets an end date only
                // on Complete and has it cleared otherwise.
                var qcStepProcessData = processListDatas.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == qcStep);
                if (qcStepProcessData != null)
                {
                    qcStepProcessData.EXECUTE_E_DATE = qcStatus == QcStatus.Complete ? DateTime.Now : (DateTime?)null;
                    // The begin date is set only in memory: the update below writes end date and
                    // status, and the changed in-memory list feeds GetOperationFlowStatus.
                    qcStepProcessData.EXECUTE_B_DATE = qcStepProcessData.EXECUTE_B_DATE ?? DateTime.Now;
                    qcStepProcessData.PROCESS_STATUS = qcStatus;
                    unitOfWork.BatchUpdate<receipt_process_list>(new QueryModel
                    {
                        Items = new List<ConditionItem>
                       {
                           new ConditionItem
                           {
                               Field = "RECEIPT_ID",
                               Method = QueryMethod.EQ,
                               Value = Order.RECEIPT_ID
                           },
                           new ConditionItem
                           {
                               Field = "EXECUTE_RPSTEP_SC",
                               Method = QueryMethod.EQ,
                               Value = qcStep
                           }
                       }
                    }, u => new receipt_process_list
                    {
                        EXECUTE_E_DATE = qcStepProcessData.EXECUTE_E_DATE,

                        PROCESS_STATUS = qcStepProcessData.PROCESS_STATUS,
                        UPDATED_BY = userId,
                        UPDATED_DATE = DateTime.Now,
                    });
                }

                var receiptProcess = Repo.Get<receipt_process>(q => q.RECEIPT_ID == Order.RECEIPT_ID);
                if (receiptProcess != null)
                {
                    // The receipt's operation flow is recomputed from the in-memory process rows
                    // and written by RECEIPT_ID.
                    receiptProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.RECEIPT_ID, receiptProcess.RECEIPT_OPERATION_FLOW, processListDatas, "IN", false);
                    unitOfWork.BatchUpdate<receipt_process>(new QueryModel
                    {
                        Items = new List<ConditionItem>
                       {
                           new ConditionItem
                           {
                               Field = "RECEIPT_ID",
                               Method = QueryMethod.EQ,
                               Value = Order.RECEIPT_ID
                           }
                       }
                    }, u => new receipt_process
                    {
                        RECEIPT_OPERATION_FLOW = receiptProcess.RECEIPT_OPERATION_FLOW,
                        UPDATED_BY = userId,
                        UPDATED_DATE = DateTime.Now,
                    });
                }
            }
            // After this operation record, the confirmed histories go as one list to
            // PutawayConfirmUpdateQcReverse, each having already gone through it alone in
            // ReceivingQc.
            _inboundCommonMethod.ReceiptOperationNew(Order.RECEIPT_ID, string.Empty, "InboundInfoService_000358", string.Empty, "InboundInfoService_000274", unity, unitofWorkWrap: unitOfWork);

            //质检单确认 质检结果 上架修改
            _inboundFunction.PutawayConfirmUpdateQcReverse(unity, _unitOfWork, qdhs: confirmQcHistoryDatas, unitOfWorkWrap: unitOfWork);

            // The event code is registered before one standard post event is saved per confirmed
            // history.
            _messageTool.RegisterStandardPostEventCode(StandardPostEventCode.QC_DETAIL_HISTORY_CONFIRM);
            confirmQcHistoryDatas.ForEach(f =>
            {
                _messageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<qc_detail_history, QcDetailHistoryEditDTO>(f), f.QC_ID, f.QC_ID);
            });
            // After confirmation, the two fields expose the confirmed histories and lines instead
            // of the entered ones.
            _qcHistoryDatas = confirmQcHistoryDatas;
            _qcDetailsDatas = nowConfirmDetailDatas;
        }

        int GetQcDetailStatus(qc_detail detail, List<qc_detail_history> qcDetailHistoryLists)
        {
            // A line is Complete only when it has histories, every one of them is Complete, and
            // checked plus skipped quantity reaches EXPECTED_QTY. Otherwise, including when it has
            // no histories, it stays Processing. Example: expected 100 with QCD_QTY 10 and
            // QCD_SKIP_QTY 90 is Complete once all its histories are.
            int status = QcStatus.Processing;

            if (qcDetailHistoryLists.Any())
            {
                if (qcDetailHistoryLists.All(s => s.STATUS_SC == QcStatus.Complete) &&
                    (detail.QCD_QTY + detail.QCD_SKIP_QTY) >= detail.EXPECTED_QTY)
                {
                    status = QcStatus.Complete;
                }
                else
                {
                    status = QcStatus.Processing;
                }
            }
            return status;
        }

        /// <summary>
        /// 检查质检结果所选的收货明细的批次信息
        /// </summary>
        /// <param name="datas">收货明细结果内容</param>
        void CheckQcHistoryLotData(List<qc_detail_history> datas)
        {
            // SYS-10205 reads as "Y" or "Y|fields"; the check runs only when the part before '|'
            // is exactly "Y".
            var setting = CacheSysSetting.GetSettingValue(unity, "SYS-10205", Order.OWNER_ID);

            //只有启用时执行
            if (!(setting.Contains("|") ? setting.Split("|").First() : setting).Equals("Y"))
            {
                return;
            }
            List<string> groupFields = new List<string> { "LOT", "LPN_ID", "CASE_ID", "LOC" };
            List<string> ignoreInfo;
            // A plain "Y" ignores LOC, CASE_ID and LPN_ID, so grouping is by LOT alone. With '|',
            // the comma list after it names the ignored fields. Example: "Y|LOC" groups by LOT,
            // LPN_ID and CASE_ID.
            if (!setting.Contains("|"))
            {
                ignoreInfo = new List<string>();
                ignoreInfo.Add(new string("LOC"));
                ignoreInfo.Add(new string("CASE_ID"));
                ignoreInfo.Add(new string("LPN_ID"));
            }
            else
            {
                ignoreInfo = setting.Split("|").Last().Split(",").ToList();
            }

            if (ignoreInfo != null && ignoreInfo.Any())
            {
                groupFields = groupFields.Where(w => !ignoreInfo.Contains(w)).ToList();
            }

            var groupDatas = datas.GroupBy(g => g.GenerateUniqueKey(groupFields.ToArray()));

            // Within one group of this batch, all histories must share one result code; otherwise
            // the lots of the mixed groups are listed in the error.
            IEnumerable<IGrouping<String, qc_detail_history>> receivingGroupDatas;
            List<qc_detail_history> qcLotExceptionReceivingDatas;
            List<string> lgLines;
            //同一收获行存在不同质检结果
            if (groupDatas.Any(a => a.Select(s => s.QC_RESULT_SC).Distinct().Count() > 1))
            {
                lgLines = groupDatas.Where(w => w.Select(s => s.QC_RESULT_SC).Distinct().Count() > 1).SelectMany(s => s.Select(s1 => s1.LOT)).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("QcProcessService_Check3"), string.Join(",", lgLines.ToArray())));
            }

            //本次质检所有具有批次的批次信息
            var lotIds = groupDatas.SelectMany(s => s.Select(s1 => s1.LOT)).Distinct().ToList();
            var guids = datas.Select(s => s.GUID).ToList();

            #region 检查质检过程中同一批次 不同库存位置 是否存在 不同质检结果

            // Other histories of the order on the same lots are merged with this batch, and each
            // group must still agree on one result. These are histories still Processing, or
            // Complete without a lot change.
            qcLotExceptionReceivingDatas = Repo.GetByQuery<qc_detail_history>(q => q.QC_ID == Order.QC_ID && !guids.Contains(q.GUID) && lotIds.Contains(q.LOT) && ((q.LOT == q.TO_LOT && q.STATUS_SC == QcStatus.Complete) || q.STATUS_SC == QcStatus.Processing), isNoTracking: true);
            if (qcLotExceptionReceivingDatas.Any())
            {
                qcLotExceptionReceivingDatas.AddRange(datas);
                receivingGroupDatas = qcLotExceptionReceivingDatas.GroupBy(g => g.GenerateUniqueKey(groupFields.ToArray()));
                if (receivingGroupDatas.Any(a => a.Select(s => s.QC_RESULT_SC).Distinct().Count() > 1))
                {
                    lgLines = receivingGroupDatas.Where(w => w.Select(s => s.QC_RESULT_SC).Distinct().Count() > 1).SelectMany(s => s.Select(s1 => s1.LOT)).Distinct().ToList();
                    throw new BusinessException(string.Format(C.R("QcProcessService_Check3"), string.Join(",", lgLines.ToArray())));
                }
            }
            #endregion 检查质检过程中同一批次 不同库存位置 是否存在 不同质检结果

            #region 检查质检批次更改后 是否会产生质检总数大于库存数的问题
            lotIds = groupDatas.SelectMany(s => s.Select(s1 => s1.LOT)).Distinct().ToList();
            // Stock rows with positive quantity for the batch's lots are grouped with the same
            // key.
            var nowInvLotDatas = Repo.GetByQuery<vinventory>(g => lotIds.Contains(g.LOT) && g.INV_QTY > 0, isNoTracking: true).GroupBy(g => g.GenerateUniqueKey(groupFields.ToArray()));

            var nowINVGuids = groupDatas.Select(s => s.Key).ToList();
            foreach (var item in nowInvLotDatas)
            {
                if (nowINVGuids.Contains(item.Key))
                {
                    // For each group found both in the batch and in stock, no stock row may differ
                    // between INV_QTY and AVAILABLE_QTY. The group's QC_QTY sum must also equal
                    // its stock exactly. Example: 7 + 3 against 10 in stock passes, against 8 it
                    // throws. Groups with no stock are not compared.
                    if (item.ToList().Where(w => w.INV_QTY != w.AVAILABLE_QTY).Any())
                    {
                        throw new BusinessException(string.Format(C.R("QcProcessService_Check4"), item.Key));
                    }
                    var qcQty = groupDatas.First(w => w.Key == item.Key).Sum(s => s.QC_QTY);
                    var itemQty = item.Sum(s => s.INV_QTY);
                    if (qcQty != itemQty)
                    {
                        throw new BusinessException(string.Format(C.R("QcProcessService_Check5"), item.Key));
                    }
                }
            }


            #endregion 检查质检批次更改后 是否会产生质检总数大于库存数的问题
        }

        void DetailHistoryConfirm(List<qc_detail_history> datas)
        {
            // Validation runs first, so a failing lot check leaves every history unchanged.
            CheckQcHistoryLotData(datas);

            datas.ForEach(f =>
            {
                f.STATUS_SC = QcStatus.Complete;
                // In memory an existing confirmer and date are kept, but the stored update below
                // always writes userId and now.
                f.CONFIRM_BY = (string.IsNullOrEmpty(f.CONFIRM_BY) ? LoginUser.UserID : f.CONFIRM_BY);
                f.CONFIRM_DATE = f.CONFIRM_DATE == null ? DateTime.Now : f.CONFIRM_DATE;
            });
            var guids = datas.Select(s => s.GUID).ToList();
            // GUIDs go into IN conditions of at most 200 each. Example: 450 give chunks of 200,
            // 200 and 50, and the loop ends on the short chunk; 400 give two full chunks and end
            // on the empty third.
            if (guids.Count > 200)
            {
                int skipCount = 0;
                int takeCount = 200;
                while (true)
                {
                    var guidDatas = guids.Skip(takeCount * skipCount).Take(takeCount).ToList();

                    if (!guidDatas.Any())
                    {
                        break;
                    }
                    unitOfWork.BatchUpdate<qc_detail_history>(new QueryModel
                    {
                        Items = new List<ConditionItem>
                       {
                           new ConditionItem
                           {
                               Field = "QC_ID",
                               Method = QueryMethod.EQ,
                               Value = Order.QC_ID
                           },
                           new ConditionItem
                           {
                               Field = "GUID",
                               Method = QueryMethod.IN,
                               Value = guidDatas.ToArray()
                           }
                       }
                    }, u => new qc_detail_history
                    {
                        STATUS_SC = QcStatus.Complete,
                        CONFIRM_BY = userId,
                        CONFIRM_DATE = DateTime.Now,

                        UPDATED_BY = userId,
                        UPDATED_DATE = DateTime.Now,
                    });

                    if (guidDatas.Count < takeCount)
                    {
                        break;
                    }
                    skipCount = skipCount + 1;
                }
            }
            else
            {
                unitOfWork.BatchUpdate<qc_detail_history>(new QueryModel
                {
                    Items = new List<ConditionItem>
                       {
                           new ConditionItem
                           {
                               Field = "QC_ID",
                               Method = QueryMethod.EQ,
                               Value = Order.QC_ID
                           },
                           new ConditionItem
                           {
                               Field = "GUID",
                               Method = QueryMethod.IN,
                               Value = guids.ToArray()
                           }
                       }
                }, u => new qc_detail_history
                {
                    STATUS_SC = QcStatus.Complete,
                    CONFIRM_BY = userId,
                    CONFIRM_DATE = DateTime.Now,

                    UPDATED_BY = userId,
                    UPDATED_DATE = DateTime.Now,
                });
            }
        }

        /// <summary>
        /// 只是扣减库存
        /// </summary>
        /// <param name="detailHistoryModel"></param>
        /// <param name="detail"></param>
        /// <param name="receivingDatas"></param>
        void ReceivingQc(qc_detail_history detailHistoryModel, qc_detail detail, List<receipt_detail_history> receivingDatas, lot_attribute lotData, Dictionary<string, List<lot_template_detail>> skulottempldatedic, Dictionary<string, string> keyLotCache)
        {
            // For orders with IS_RECEIVED "N" nothing happens: no lot, inventory or receiving row
            // changes.
            if (Order.IS_RECEIVED == "N")
            { return; }

            // Reflection handles for the history's LPN_ID, CASE_ID and LOC; they filter stock by
            // whichever of these position fields SYS-10205 does not ignore.
            List<string> ignoreFields = new List<string> { "LPN_ID", "CASE_ID", "LOC" };
            var properties = typeof(qc_detail_history).GetProperties().Where(w => ignoreFields.Contains(w.Name)).ToList();
            foreach (var receiptDetailModel in receivingDatas)
            {
                // SKU_PROPERTY is set to the result only for lot generation and restored before
                // UpdateRDH, so the receiving row keeps its property.
                var oriSkuProperty = receiptDetailModel.SKU_PROPERTY;

                receiptDetailModel.SKU_PROPERTY = string.IsNullOrEmpty(detailHistoryModel.QC_RESULT_SC) ? "OK" : detailHistoryModel.QC_RESULT_SC;
                string lot;
                string keyLot;
                // A new lot is generated when the result changes the property or custom lot
                // attributes are planted. Otherwise the history keeps its lot and no inventory
                // moves.
                if (oriSkuProperty != receiptDetailModel.SKU_PROPERTY || lotAttribute != null)
                {
                    #region 生成批次属性

                    if (lotAttribute != null)
                    {
                        receiptDetailModel.Extend(lotAttribute);
                    }

                    lot_attribute lotAtrributeModel = null;
                    // Lot generation runs in a child container's work context. The lot row is
                    // inserted into this instance's unitOfWork, and so is the extra row when its
                    // flag is true.
                    using (var scop = _whModel.GetCreateChildContainer())
                    {
                        var worWmsContext = scop.WorkContext as Quantum.Framework.IWmsWorkContext;
                        try
                        {
                            var zcn = CommonMethod.ZCGetCheckLotAndKeyLot(GenerateAttributeDataSource(detail, detailHistoryModel), lotData, skulottempldatedic[receiptDetailModel.OWNER_ID + "|" + receiptDetailModel.SKU_ID], keyLotCache, "", true, _whModel, worWmsContext);
                            if (zcn.Keys.Count > 0 && zcn.Keys.First() != null)
                            {
                                lotAtrributeModel = zcn.Keys.First();

                                unitOfWork.Insert(lotAtrributeModel);
                                if (zcn.Values.Any())
                                {
                                    if (zcn.Values.First().Values.Any() && zcn.Values.First().Values.First())
                                    {
                                        unitOfWork.Insert(zcn.Values.First().Keys.First());
                                    }
                                }
                                else
                                {
                                    throw new BusinessException(C.R("QcProcessService_Check6"));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R("QcProcessService_Check7"));
                            }
                        }
                        catch (Exception e)
                        {
                            // On failure the child unit of work is reset and the error is logged;
                            // the null check after the catch then turns a missing lot into Check7.
                            UnitOfWorkExtension.Reset(worWmsContext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>());
                            LogEx.LogError(e);
                            CommonMethod.InsertTxt("批次生成异常,Message，" + e.Message);
                            CommonMethod.InsertTxt("批次生成异常,StackTrace，" + e.StackTrace);
                            CommonMethod.InsertTxt("批次生成异常,InnerException，" + e.InnerException);
                        }
                        if (lotAtrributeModel == null)
                        {
                            throw new BusinessException(C.R("QcProcessService_Check7"));
                        }
                        lot = lotAtrributeModel.LOT;
                        keyLot = lotAtrributeModel.KEY_LOT;
                    }
                    #endregion 生成批次属性
                }
                else
                {
                    lot = detailHistoryModel.LOT;
                    keyLot = detailHistoryModel.KEY_LOT;
                }
                //库存批次
                detailHistoryModel.TO_LOT = lot;
                // When a line has several receiving rows, TO_LOT and TO_KEY_LOT end up with the
                // values from the last row.
                detailHistoryModel.TO_KEY_LOT = keyLot;

                detailHistoryModel.VIRD_GUID = receiptDetailModel.VIRD_GUID;  //存储质检结果中的带码原数据 

                // Inventory is transferred only when the target lot differs from the source lot.
                if (detailHistoryModel.LOT != detailHistoryModel.TO_LOT)
                {
                    var setting = CacheSysSetting.GetSettingValue(unity, "SYS-10205", Order.OWNER_ID);
                    //只有启用时执行
                    if ((setting.Contains("|") ? setting.Split("|").First() : setting).Equals("Y"))
                    {
                        List<string> ignoreInfo;
                        #region 启用的情况下 根据设置值进行调整
                        if (!setting.Contains("|"))
                        {
                            ignoreInfo = new List<string>();
                            ignoreInfo.Add(new string("LOC"));
                            ignoreInfo.Add(new string("CASE_ID"));
                            ignoreInfo.Add(new string("LPN_ID"));
                        }
                        else
                        {
                            ignoreInfo = setting.Split("|").Last().Split(",").ToList();
                        }
                        #endregion 启用的情况下 根据设置值进行调整

                        List<qc_detail_history> qcNeedExecInventoryData = new List<qc_detail_history>();


                        // With SYS-10205 enabled, the history is spread over the stock rows of its
                        // old lot, filtered by the position fields that are not ignored.
                        var lotInvDatas = Repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(q => q.LOT == detailHistoryModel.LOT && q.INV_QTY > 0);
                        if (ignoreInfo != null && ignoreInfo.Any())
                        {
                            var filterFields = new QueryModel
                            {
                                Items = properties
                                    .Where(w => !ignoreInfo.Contains(w.Name))
                                    .Select(f => new ConditionItem
                                    {
                                        Field = f.Name,
                                        Method = QueryMethod.EQ,
                                        Value = f.GetValue(detailHistoryModel).ToString()
                                    }).ToList()
                            };
                            lotInvDatas = lotInvDatas.Where(filterFields);
                        }
                        // Rows are taken in LPN_ID, CASE_ID order. A row already used in this
                        // confirmation takes its remaining quantity from CacheInvDatas, and a new
                        // one is added to the cache; rows used up earlier drop out below.
                        var svc = lotInvDatas.OrderBy(o => o.LPN_ID).ThenBy(o => o.CASE_ID).ToList();
                        if (svc != null && svc.Any())
                        {
                            foreach (var item in svc)
                            {
                                var cacheItem = CacheInvDatas.FirstOrDefault(f => f.LOT == item.LOT && f.LOC == item.LOC && f.LPN_ID == item.LPN_ID && f.CASE_ID == item.CASE_ID);
                                if (cacheItem != null)
                                {
                                    item.INV_QTY = cacheItem.INV_QTY;
                                }
                                else
                                {
                                    CacheInvDatas.Add(item);
                                }
                            }
                        }
                        svc = svc.Where(w => w.INV_QTY > 0).ToList();

                        if (svc.Any())
                        {
                            // The split is greedy: each row gives up to its remaining stock.
                            // Example: 12 against rows of 5 and 10 gives splits of 5 and 7 and
                            // leaves 3 cached for the next history of the lot. Quantity beyond all
                            // rows gets no split.
                            decimal? qty = detailHistoryModel.QC_QTY;
                            foreach (var item in svc)
                            {
                                var splitHistoryModle = AutoMapperTool.Map<qc_detail_history, qc_detail_history>(detailHistoryModel);
                                splitHistoryModle.LOC = item.LOC;
                                splitHistoryModle.TO_LOC = item.LOC;
                                splitHistoryModle.LPN_ID = item.LPN_ID;
                                splitHistoryModle.TO_LPN_ID = item.LPN_ID;
                                splitHistoryModle.CASE_ID = item.CASE_ID;
                                splitHistoryModle.TO_CASE_ID = item.CASE_ID;

                                if (qty > item.INV_QTY)
                                {
                                    //剩余质检数量大于库存数情况下存储质检历史 全部为0时结束质检拆分 剩余库存为0不记录质检历史
                                    splitHistoryModle.QC_QTY = item.INV_QTY;
                                    qty = qty - item.INV_QTY;
                                    item.INV_QTY = 0;
                                }
                                else
                                {
                                    splitHistoryModle.QC_QTY = qty;
                                    item.INV_QTY = CommonMethod.GetDecReduce(item.INV_QTY, qty);
                                    qty = 0;
                                }
                                qcNeedExecInventoryData.Add(splitHistoryModle);
                                var invCache = CacheInvDatas.FirstOrDefault(f => f.LOT == item.LOT && f.LOC == item.LOC && f.LPN_ID == item.LPN_ID && f.CASE_ID == item.CASE_ID);
                                if (invCache != null)
                                {
                                    invCache.INV_QTY = item.INV_QTY;
                                }
                                else
                                {
                                    CacheInvDatas.Add(item);
                                }
                                if (qty <= 0)
                                {
                                    break;
                                }
                            }
                        }
                        if (qcNeedExecInventoryData.Any())
                        {
                            // Each split records a QC inventory transaction and a transfer of its
                            // QC_QTY. Both use an attribute model built from the result property
                            // and any planted lot attributes.
                            foreach (var item in qcNeedExecInventoryData)
                            {
                                lot_attribute attributeModel = new lot_attribute() { SKU_PROPERTY = receiptDetailModel.SKU_PROPERTY };
                                if (lotAttribute != null)
                                {
                                    attributeModel.Extend(lotAttribute);
                                }
                                //扣减只传负数量，质检下,让渡下,样品消耗，样品转质检库存,库存下架，库存更改, 其余的正负数
                                _invTransRecord.InsertQcInvTrans(unity, unitOfWork.UnitOfWork, detail, item, attributeModel, 0, unitOfWork);
                                _invTransRecord.ExecuteSpInventory(unitOfWork.UnitOfWork, item, "qc_detail_history", "Y", InvOperationType.Transfer, CommonMethod.GetDecValue(item.QC_QTY), updateSql: unitOfWork.ExecuteSql);
                            }
                        }
                    }
                    else
                    {
                        // With SYS-10205 disabled, one transfer moves the whole history, with its
                        // empty target position fields filled from the line.
                        detailHistoryModel.TO_LOC = string.IsNullOrEmpty(detailHistoryModel.TO_LOC) ? detail.LOC : detailHistoryModel.TO_LOC;
                        detailHistoryModel.TO_LPN_ID = string.IsNullOrEmpty(detailHistoryModel.TO_LPN_ID) ? detail.LPN_ID : detailHistoryModel.TO_LPN_ID;
                        detailHistoryModel.TO_CASE_ID = string.IsNullOrEmpty(detailHistoryModel.TO_CASE_ID) ? detail.CASE_ID : detailHistoryModel.TO_CASE_ID;

                        lot_attribute attributeModel = new lot_attribute() { SKU_PROPERTY = receiptDetailModel.SKU_PROPERTY };
                        if (lotAttribute != null)
                        {
                            attributeModel.Extend(lotAttribute);
                        }
                        //扣减只传负数量，质检下,让渡下,样品消耗，样品转质检库存,库存下架，库存更改 全部移动, 其余的正负数
                        _invTransRecord.InsertQcInvTrans(unity, unitOfWork.UnitOfWork, detail, detailHistoryModel, attributeModel, 0, unitOfWork);
                        _invTransRecord.ExecuteSpInventory(unitOfWork.UnitOfWork, detailHistoryModel, "qc_detail_history", "Y", InvOperationType.Transfer, CommonMethod.GetDecValue(detailHistoryModel.QC_QTY), updateSql: unitOfWork.ExecuteSql);
                    }
                }

                //质检单确认 质检结果 上架修改
                _inboundFunction.PutawayConfirmUpdateQcReverse(unity, unitOfWork.UnitOfWork, null, new List<qc_detail_history>() { detailHistoryModel }, unitOfWork);
                // By this point PutawayConfirmUpdateQcReverse has received the history alone, for
                // every receiving row whether or not the lot changed. The row then gets its
                // original SKU_PROPERTY back before the update.
                receiptDetailModel.SKU_PROPERTY = oriSkuProperty;
                UpdateRDH(detailHistoryModel, receiptDetailModel);
            }
        }

        /// <summary>
        /// 批次属性数据来源
        /// </summary>
        /// <param name="detail">质检结果来源</param>
        /// <param name="qcDetailHistory"></param>
        /// <returns></returns>
        QcDetailEditDTO GenerateAttributeDataSource(qc_detail detail, qc_detail_history qcDetailHistory)
        {
            // The lot generation source is the line's fields with SKU_PROPERTY replaced by the
            // result, or "OK" when the result is empty.
            var attributeModel = WmsAutoMapper.Mapper.Map<qc_detail, QcDetailEditDTO>(detail);
            attributeModel.SKU_PROPERTY = string.IsNullOrEmpty(qcDetailHistory.QC_RESULT_SC) ? "OK" : qcDetailHistory.QC_RESULT_SC;
            return attributeModel;
        }

        /// <summary>
        /// 修改待上架库存批次
        /// </summary>
        /// <param name="detailHistoryModel"></param>
        /// <param name="rdh"></param>
        void SetRDHLot(qc_detail_history detailHistoryModel, receipt_detail_history rdh)
        {
            // The receiving row records the QC target lot in QC_LOT; its own LOT is left
            // unchanged.
            rdh.QC_LOT = detailHistoryModel.TO_LOT;
        }

        /// <summary>
        /// The receipt history row takes the QC line's target lot (SetRDHLot) and is updated with the unit of work.
        /// </summary>
        void UpdateRDH(qc_detail_history detailHistoryModel, receipt_detail_history rdh)
        {
            // ReceivingQc calls this after restoring SKU_PROPERTY, so the update carries QC_LOT
            // and any merged lot attributes.
            SetRDHLot(detailHistoryModel, rdh);
            unitOfWork.Update(rdh);
        }

        /// <summary>
        /// 前置仓外  预质检质检确认后收货明细  更新质检结果为非OK的货品负责修改收货明细
        ///----最后质检结果为坏货需修改对应质检批次的InspectionResult
        /// </summary>
        /// <param name="qcDetails"></param>
        void PreQcUpdateReceiptDetail(List<qc_detail_history> histories, List<qc_detail> qcDetails)
        {
            //1.判断单据是否为前置仓
            if (RelatedData.GetOrderProcess()?.IS_RECEIPT_PREQC != "Y") { return; }

            // Runs only for pre-QC receipts. RelatedData supplies the receipt lines and their lot
            // rows, which are changed in place; this method inserts only the new split rows.
            List<receipt_detail> receivingDetailDatas = RelatedData.GetDetails();
            List<receipt_detail_lot> receivingDetailLotDatas = RelatedData.GetDetailLots();

            List<receipt_detail> splitReceivingDetailDatas = new List<receipt_detail>();
            List<receipt_detail_lot> splitReceivingDetailLotDatas = new List<receipt_detail_lot>();
            // Split lines take numbers after the receipt's highest LINE_ID.
            var lineId = receivingDetailDatas.Max(m => m.LINE_ID);
            foreach (var item in qcDetails.GroupBy(n => n.RECEIPT_LINE_ID)) //同一个收货明细多次质检保持在同一个收货明细拆分结果，防止相同收货明细出现多个拆分收货明细
            {
                decimal? rejectedQty = 0;
                //查询出关联的收货明细与批次属性
                var receivingDetailModel = receivingDetailDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                var receivingDetailLotModel = receivingDetailLotDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                decimal[] qcLineIds = item.Select(f => f.LINE_ID).Distinct().ToArray();

                // Histories with a non-empty SKU_PROPERTY are grouped per property, and only
                // properties that differ from the lot row's property are acted on.
                foreach (var gItem in histories.Where(n => qcLineIds.Contains(n.QC_LINE_ID) && !string.IsNullOrEmpty(n.SKU_PROPERTY)).GroupBy(n => n.SKU_PROPERTY))
                {
                    if (gItem.Key != receivingDetailLotModel.SKU_PROPERTY)
                    {
                        rejectedQty = gItem.Sum(n => n.QC_QTY);
                        // If the group covers what is left after rejects, the whole line takes the
                        // property and the loop stops. Otherwise the group's quantity moves to a
                        // new line. Example: with expected 10 and rejected 0, a DAMAGE group of 10
                        // relabels the line, while a group of 3 leaves 7 and adds a line of 3
                        // marked DAMAGE.
                        if (CommonMethod.GetDecReduce(receivingDetailModel.EXPECTED_QTY, CommonMethod.GetDecPlus(receivingDetailModel.REJECTED_QTY, rejectedQty)) == 0)
                        {
                            receivingDetailLotModel.SKU_PROPERTY = gItem.Key;
                            break;
                        }
                        //拆包
                        var splitReceivingDetailModel = new receipt_detail();
                        splitReceivingDetailModel = receivingDetailModel.MapData(splitReceivingDetailModel);
                        splitReceivingDetailModel.RECEIPT_ID = receivingDetailModel.RECEIPT_ID;
                        splitReceivingDetailModel.LINE_ID = ++lineId;
                        splitReceivingDetailModel.EXPECTED_QTY = rejectedQty;
                        receivingDetailModel.EXPECTED_QTY = CommonMethod.GetDecReduce(receivingDetailModel.EXPECTED_QTY, rejectedQty);
                        // Arrived quantity moves along only when some has arrived.
                        if (receivingDetailModel.ARRIVED_QTY > 0)
                        {
                            splitReceivingDetailModel.ARRIVED_QTY = rejectedQty;
                            receivingDetailModel.ARRIVED_QTY = CommonMethod.GetDecReduce(receivingDetailModel.ARRIVED_QTY, rejectedQty);
                        }

                        //拆批次
                        var splitReceivingDetailLotModel = new receipt_detail_lot();
                        splitReceivingDetailLotModel = receivingDetailLotModel.MapData(splitReceivingDetailLotModel);
                        splitReceivingDetailLotModel.RECEIPT_ID = receivingDetailLotModel.RECEIPT_ID;
                        splitReceivingDetailLotModel.LINE_ID = splitReceivingDetailModel.LINE_ID;
                        splitReceivingDetailLotModel.SKU_PROPERTY = gItem.Key;
                        splitReceivingDetailDatas.Add(splitReceivingDetailModel);
                        splitReceivingDetailLotDatas.Add(splitReceivingDetailLotModel);
                    }

                }
            }
            if (splitReceivingDetailDatas.Any())
            {
                unitOfWork.Insert(splitReceivingDetailDatas);
            }
            if (splitReceivingDetailLotDatas.Any())
            {
                unitOfWork.Insert(splitReceivingDetailLotDatas);
            }
        }

        /// <summary>
        /// Runs only for pre-QC receipts with SYS-10003 on. For each receipt line, the DAMAGE
        /// quantity from the confirmed histories is either rejected, or relabels the line, or is
        /// split off, depending on the QC rule.
        /// </summary>
        void PreReceivingQc(List<qc_detail_history> histories, List<qc_detail> qcDetails)
        {
            #region 2022-02-14 更改 质检工作台调整 前置仓外部 不合格品创建新的预质检单 不跟随此次产生的RDH

            //检查单据是否为前置仓
            if (RelatedData.GetOrderProcess()?.IS_RECEIPT_PREQC != "Y") { return; }
            //预检询问、前置仓预检完成后允许直接入库（IOW-2715）
            if (!CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10003", Order.OWNER_ID)) { return; }

            //查询出关联的收货明细与批次属性
            List<receipt_detail> receivingDetailDatas = RelatedData.GetDetails();
            List<receipt_detail_lot> receivingDetailLotDatas = RelatedData.GetDetailLots();

            #region 按行处理 收货 批次
            List<receipt_detail> splitReceivingDetailDatas = new List<receipt_detail>();
            List<receipt_detail_lot> splitReceivingDetailLotDatas = new List<receipt_detail_lot>();
            var lineId = receivingDetailDatas.Max(m => m.LINE_ID);
            foreach (var item in qcDetails.GroupBy(n => n.RECEIPT_LINE_ID)) //同一个收货明细多次质检保持在同一个收货明细拆分结果，防止相同收货明细出现多个拆分收货明细
            {
                string qcRuleId;

                //查询出关联的收货明细与批次属性
                var receivingDetailModel = receivingDetailDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                var receivingDetailLotModel = receivingDetailLotDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                var qcLineIds = item.Select(f => f.LINE_ID).Distinct().ToArray();
                // Only histories whose result is "DAMAGE" count, so damage rows written under
                // another code through SetQcResultSc are not included here.
                decimal? damageQty = histories.Where(n => qcLineIds.Contains(n.QC_LINE_ID) && n.QC_RESULT_SC == "DAMAGE").Sum(n => n.QC_QTY);

                if (receivingDetailModel != null && damageQty != 0)
                {
                    qc_rule_detail qcRuleDetailModel;
                    // The rule comes from the SKU rule (looked up by SKU_OWNER_ID before
                    // OWNER_ID), else from the owner. A line with no rule or no rule detail is
                    // left alone.
                    qcRuleId = _cacheOwnerInfo.GetSkuRule(receivingDetailModel.SKU_OWNER_ID ?? receivingDetailModel.OWNER_ID, receivingDetailModel.SKU_ID)?.QC_RULE_ID;

                    if (string.IsNullOrEmpty(qcRuleId))
                    {
                        qcRuleId = _cacheOwnerInfo.GetOwner(receivingDetailModel.OWNER_ID)?.QC_RULE_ID;
                    }

                    if (string.IsNullOrEmpty(qcRuleId))
                    {
                        continue;
                    }

                    qcRuleDetailModel = this.Repo.Get<qc_rule_detail>(n => n.QC_RULE_ID == qcRuleId);
                    if (qcRuleDetailModel == null)
                    {
                        continue;
                    }

                    // With IS_REJECT_DAMAGE "Y", the damage is added to REJECTED_QTY and nothing
                    // is split. Otherwise, with expected 10 and rejected 0, damage 10 marks the
                    // line DAMAGE, and damage 4 leaves 6 and adds a DAMAGE line of 4.
                    if ("Y" == qcRuleDetailModel.IS_REJECT_DAMAGE)
                    {
                        receivingDetailModel.REJECTED_QTY += damageQty;
                    }
                    else if (CommonMethod.GetDecReduce(receivingDetailModel.EXPECTED_QTY, CommonMethod.GetDecPlus(receivingDetailModel.REJECTED_QTY, damageQty)) == 0)
                    {
                        receivingDetailLotModel.SKU_PROPERTY = "DAMAGE";
                    }
                    else
                    {
                        //拆包
                        var splitReceivingDetailModel = new receipt_detail();
                        splitReceivingDetailModel = receivingDetailModel.MapData(splitReceivingDetailModel);
                        splitReceivingDetailModel.RECEIPT_ID = receivingDetailModel.RECEIPT_ID;
                        splitReceivingDetailModel.LINE_ID = ++lineId;
                        splitReceivingDetailModel.EXPECTED_QTY = damageQty;
                        receivingDetailModel.EXPECTED_QTY = CommonMethod.GetDecReduce(receivingDetailModel.EXPECTED_QTY, damageQty);
                        if (receivingDetailModel.ARRIVED_QTY > 0)
                        {
                            splitReceivingDetailModel.ARRIVED_QTY = damageQty;
                            receivingDetailModel.ARRIVED_QTY = CommonMethod.GetDecReduce(receivingDetailModel.ARRIVED_QTY, damageQty);
                        }

                        //拆批次
                        var splitReceivingDetailLotModel = new receipt_detail_lot();
                        splitReceivingDetailLotModel = receivingDetailLotModel.MapData(splitReceivingDetailLotModel);
                        splitReceivingDetailLotModel.RECEIPT_ID = receivingDetailLotModel.RECEIPT_ID;
                        splitReceivingDetailLotModel.LINE_ID = splitReceivingDetailModel.LINE_ID;
                        splitReceivingDetailLotModel.SKU_PROPERTY = "DAMAGE";
                        splitReceivingDetailDatas.Add(splitReceivingDetailModel);
                        splitReceivingDetailLotDatas.Add(splitReceivingDetailLotModel);
                    }
                }
            }

            // Only the new split rows are inserted; the changed originals stay on the RelatedData
            // objects.
            if (splitReceivingDetailDatas.Any())
            {
                unitOfWork.Insert(splitReceivingDetailDatas);
            }

            if (splitReceivingDetailLotDatas.Any())
            {
                unitOfWork.Insert(splitReceivingDetailLotDatas);
            }
            #endregion 按行处理 收货 批次
            #endregion 2022-02-14 更改 质检工作台调整 前置仓外部 不合格品创建新的预质检单 不跟随此次产生的RDH
        }

        /// <summary>
        /// 获取可质检明细历史列表
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lineIds"></param>
        /// <param name="isGood"></param>
        /// <returns></returns>
        public List<QcInputDetailHistoryDTO> GenrateDetailHistoryDatas(string qcId, List<decimal> lineIds, bool isGood, string damageReason = null)
        {
            // Builds entry DTOs for the given lines in any status, prefilling the unchecked
            // remainder QC_QTY - QCD_QTY either as good or as damage with the reason. Example:
            // QC_QTY 10 and QCD_QTY 4 give 6.
            var histories = Repo.GetQueryableByQuery<qc_detail>(a => a.QC_ID == qcId && lineIds.Contains(a.LINE_ID))
                .Select(s => new QcInputDetailHistoryDTO
                {
                    LINE_ID = s.LINE_ID,
                    QC_ID = s.QC_ID,
                    QC_QTY = s.QC_QTY,
                    QCD_QTY = s.QCD_QTY,
                }).ToList();
            foreach (var item in histories)
            {
                var useableQty = item.QC_QTY - item.QCD_QTY;
                if (isGood)
                {
                    item.GOOD_QTY = useableQty;
                }
                else
                {
                    item.DAMAGE_QTY = useableQty;
                    item.DAMAGE_REASON_SC = damageReason;
                }
            }
            return histories;
        }

        /// <summary>
        /// 获取可质检明细历史列表
        /// </summary>
        /// <param name="qcId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        public List<QcInputDetailHistoryDTO> GenrateDetailHistoryDatas(string qcId, List<decimal> lineIds = null)
        {
            // Same prefill, but limited to New and Processing lines, and covering all of them when
            // lineIds is null or empty.
            var lambda = new DefaultLambdaExpression<qc_detail>();
            int[] canQcStatus = { QcStatus.New, QcStatus.Processing };
            lambda.Append("QC_ID", qcId)
                .Contains("QC_STATUS_SC", canQcStatus);
            if (lineIds != null && lineIds.Any())
            {
                lambda.Contains("LINE_ID", lineIds);
            }

            var histories = Repo.GetQueryableByQuery(lambda.GetExpression())
                .Select(s => new QcInputDetailHistoryDTO
                {
                    LINE_ID = s.LINE_ID,
                    QC_ID = s.QC_ID,
                    QC_QTY = s.QC_QTY,
                    QCD_QTY = s.QCD_QTY,
                }).ToList();
            foreach (var item in histories)
            {
                var useableQty = CommonMethod.GetDecReduce(item.QC_QTY, item.QCD_QTY);
                // SetOptions decides good or damage; without options the remainder is good, and no
                // damage reason is filled.
                if (_options == null || _options.IsGood)
                {
                    item.GOOD_QTY = useableQty;
                }
                else
                {
                    item.DAMAGE_QTY = useableQty;
                }
            }
            return histories;
        }

        void CheckSysSetting()
        {
            // Throws unless the IS_SPLIT_RDH_AFTER_QC_CONFIRM switch is on.
            if (!CacheSysSetting.IsSettingSwitchOn(this.unity, SCM.WMS7.Service.Common.Cache.CacheSysSetting.IS_SPLIT_RDH_AFTER_QC_CONFIRM))
            {
                throw new BusinessException(C.R("请维护系统设置SYS-10199值为Y"));
            }
        }

        void CheckQcDetailHistorys(List<qc_detail_history> details)
        {
            // The histories must exist, and every one of them must carry the result "DAMAGE".
            if (StringHelper.IsEmpty(details))
            {
                throw new BusinessException(C.R("未查找到质检中的质检结果"));
            }
            if (details.Any(x => x.QC_RESULT_SC != "DAMAGE"))
            {
                throw new BusinessException(C.R("只能选择货品属性为坏货的质检结果"));
            }
        }

        void CheckReceiptDetailHistorys(List<receipt_detail_history> rdhs)
        {
            // Throws when no receiving rows were matched.
            if (StringHelper.IsEmpty(rdhs))
            {
                throw new BusinessException(C.R("质检结果未匹配到对应的收货明细"));
            }
        }

        public void SetOptions(QcOptions options)
        {
            // Options stay in place until they are replaced; Reset does not clear them.
            _options = options;
        }
    }
}
