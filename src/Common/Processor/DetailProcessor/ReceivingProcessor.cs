/*
 * Posts goods receipt against one receipt detail line and reverses such receipts. Process turns
 * the input history DTOs (supplied by SetProcessData, or one built by GenerateRDH) into
 * receipt_detail_history rows. It fills location, lot attributes, dates and pack data, validates
 * them, inserts the rows, generates lot keys, writes inventory transactions and adds stock. Cancel
 * takes the rows given to SetCancelProcessorData, checks that stock is still available, and
 * deletes the QC, putaway and serial records they produced. It then subtracts the stock, archives
 * the rows into the cancel history table and removes them. Both paths leave their rows in Data,
 * which UpdateDetailInfo, UpdateReceiptInfo, UpdateQtyWithSql and the after-receipt messaging read
 * to roll quantities and dates up to the line and the order.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.LocationManage;
using Quantum.Applications;
using Quantum.Core;
using Quantum.Core.Extensions;
using Quantum.Framework;
using Quantum.Framework.Core.ServiceTracker;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.QueryExpression;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.PathEx.Extension;
using Quantum.FrameWorkCore.TypeEx;
using Quantum.FrameWorkCore.TypeEx.Extension;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Dtos;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.DataStroage.ComplexData;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    /// <summary>
    /// 收货处理器
    /// </summary>
    public partial class ReceivingProcessor : InboundDetailAbstractProcessor, IHasLocRelatedData, IHasLotAttributeInfo, IAssignData<ReceiptDetailHistoryEditDTO>
    {
        /// <summary>
        /// Created in Process once the rows are inserted, and used by GenerateLotAttribute to build
        /// and attach KEY_LOT and LOT.
        /// </summary>
        private GenerateLotAttribute<receipt_detail_history> _generateLotAttribute;
        /// <summary>
        /// Backing store for Data: the rows inserted by the last Process or removed by the last
        /// Cancel.
        /// </summary>
        private List<receipt_detail_history> _data;
        /// <summary>
        /// Input DTOs for Process. After the rows are built, the generated GUID, date, lots, LPN,
        /// case and pack values are copied back into these objects, so callers holding the list see
        /// the final values.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> _dealData;
        private LocationRelatedData _locData;
        // The location data SetLocData hands in; without one, the warehouse's location cache.
        private LocationRelatedData LocData => _locData ??= _unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
        /// <summary>
        /// Caller-supplied lot mode. SetLotAttributeInfo drops it when it has no Lot and NoUsedLot
        /// is off, which sends Process down the detail-lot branch.
        /// </summary>
        private LotAttributeInfo _lotInfo;
        /// <summary>
        /// History rows to reverse, set by SetCancelProcessorData. Cancel, the serial lookups and
        /// LoadPutawayData/LoadInvData all read it, so it must be set before Cancel runs.
        /// </summary>
        private List<receipt_detail_history> _cancelData;
        private List<receipt_serial_detail_history> _cancelSerialData;
        /// <summary>
        /// Stock rows loaded once by LoadInvData and matched per history row by CheckInventory,
        /// which avoids one query per row.
        /// </summary>
        private List<inv_lot_loc_lpn_case> _nowInvDatas;
        private ICustomizeReceivingProcess customizeProcess;
        private DataDefaultRuleReceiveDetailProcessor _dataDefaultReceiveDetailProcessor;
        /// <summary>
        /// Resolved on first use and re-initialised with each row's owner inside Process.
        /// </summary>
        private DataDefaultRuleReceiveDetailProcessor dataDefaultRuleReceiveDetailProcessor => _dataDefaultReceiveDetailProcessor ??= _unity.Resolve<DataDefaultRuleReceiveDetailProcessor>();
        private ILocationService locationService;
        private receipt_detail _detail;
        private List<receipt_serial_detail> _receiptSerialDetails;
        private MessageTool _detailMessageTool;
        /// <summary>
        /// Null until HasPalletizedFlow is first read or set; after that the cached answer is
        /// reused.
        /// </summary>
        private bool? _hasPalletizedFlow;
        /// <summary>
        /// Excess quantity reported by the receiving rule check in Process, passed on to the line
        /// update in UpdateQtyWithSql.
        /// </summary>
        private decimal excessQty;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public ReceivingProcessor(IWmsWorkContext unity) : base(unity)
        {

        }
        /// <summary>
        /// 设置定制化流程类
        /// </summary>
        /// <param name="customizeProcess"></param>
        public void SetCustomizeProcess(ICustomizeReceivingProcess customizeProcess)
        {
            this.customizeProcess = customizeProcess;
        }
        /// <summary>
        /// Created lazily from the work context and warehouse, so Cancel, SaveMessage and the OMS
        /// sync share one instance unless a caller replaces it through the setter.
        /// </summary>
        protected MessageTool DetailMessageTool
        {
            get
            {
                if (_detailMessageTool == null)
                {
                    _detailMessageTool = new MessageTool(Unity, _wh);
                }
                return _detailMessageTool;
            }
            set
            {
                _detailMessageTool = value;
            }
        }

        /// <summary>
        /// 步骤描述
        /// </summary>
        public override string Description => C.R("Processor_DetailProcessor_000009");
        /// <summary>
        /// 当前处理步骤
        /// </summary>
        public override int Step => ReceiptStep.Receiving;

        /// <summary>
        /// Resolved through LocData, in which Process registers every row's LOC before CheckLoc
        /// reads this.
        /// </summary>
        private location Location => LocData.GetLocation();

        /// <summary>
        /// 本次收货的明细行
        /// </summary>
        public List<receipt_detail_history> Data
        {
            get
            {
                return _data;
            }
            private set { _data = value; }
        }

        /// <summary>
        /// Inbound validation rule detail. When it is null, UpdateQtyWithSql treats over-receipt as
        /// something to check.
        /// </summary>
        private validation_in_rule_detail ValidationInRuleDetail => _inboundfunction.ValidationInRuleDetail;
        /// <summary>
        /// 是否存在收货托盘化流程
        /// </summary>
        public bool HasPalletizedFlow
        {
            get
            {
                if (!_hasPalletizedFlow.HasValue)
                {
                    // True when any step in the order's process flow is the palletizing step. This
                    // switches on exact-quantity checks and the updates to the LPN IS_RECEIVED
                    // flag.
                    _hasPalletizedFlow = AllOrderProcess.Any(n => n.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                }
                return _hasPalletizedFlow.Value;
            }
            set
            {
                _hasPalletizedFlow = value;
            }
        }

        List<receipt_serial_detail_history> ReceiptSerialHistoryDetails
        {
            get
            {
                if (_cancelSerialData == null)
                {
                    // Serial history is looked up by the GUIDs of the rows being cancelled, in a
                    // single query for the whole batch.
                    var guids = _cancelData.Select(s => s.GUID).ToList();
                    _cancelSerialData = _repo.GetByQuery<receipt_serial_detail_history>(p => guids.Contains(p.RDH_GUID));
                }
                return _cancelSerialData;
            }
        }

        private List<receipt_serial_detail> ReceiptSerialDetails
        {
            get
            {
                if (_receiptSerialDetails == null)
                {
                    var serialNos = ReceiptSerialHistoryDetails.Select(x => x.SERIAL_NO).ToList();
                    // Restricted to the current order and to the serial numbers found in the
                    // serial history, so only those receipt serial rows are reset.
                    _receiptSerialDetails = _repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == RelatedData.OrderId && serialNos.Contains(x.SERIAL_NO));
                }
                return _receiptSerialDetails;
            }
        }

        private GenerateLotAttribute<receipt_detail_history> GenerateLotAttributeService { get => _generateLotAttribute; set => _generateLotAttribute = value; }

        /// <summary>
        /// 触发动作属性
        /// </summary>
        public LotAttributeInfo LotInfo => _lotInfo;

        /// <summary>
        /// Clears both serial caches so the next run re-queries them against its own cancel data.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            _cancelSerialData = null;
            _receiptSerialDetails = null;
        }
        /// <summary>
        /// Compares received with expected quantity. For example, expected 10 and received 0 gives
        /// New, received 4 gives Processing, and 10 or more gives Complete.
        /// </summary>
        protected override int GetProcessStatus()
        {
            if (Detail.RECEIVED_QTY <= 0)
            {
                return ProcessStatus.New;
            }
            else if (Detail.RECEIVED_QTY < Detail.EXPECTED_QTY)
            {
                return ProcessStatus.Processing;
            }
            else
            {
                return ProcessStatus.Complete;
            }
        }
        protected override void UpdateDetailStatus()
        {
            // On the IsForward path the status comes from the shared inbound helper with
            // receivedQty 0. Otherwise it is mapped from this step and GetProcessStatus.
            if (IsForward)
            {
                Detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(Detail.RECEIPT_ID, Detail.LINE_ID, Unity, Detail, receivedQty: 0);
                return;
            }
            Detail.RECEIPT_STATUS_SC = _stepManager.GetStepStatus(Step, GetProcessStatus());
        }
        protected override void Process()
        {
            // Fallback pack quantity for rows whose PACK_QTY is zero or negative.
            var packQtyDefault = 1;
            if (_dealData == null)
            {
                //不传数据就为SKU匹配规则数据，但数量会默认置为0.
                _dealData = GenerateRDH();
                // Only the first generated row is checked, because GenerateRDH returns a list with
                // one row.
                if (_dealData.First().RECEIVED_QTY <= 0)
                    throw new BusinessException(C.R("Processor_DetailProcessor_000010"));
            }
            var newdata = new List<receipt_detail_history>();

            // Existence, SKU status and receipt status checks run before any row is built, so a
            // failure here writes nothing.
            CheckExist();
            CheckSkuStatus();
            CheckReceiptStatus();
            var sku = CacheOwnerInfo.GetSku(Detail.SKU_OWNER_ID, Detail.SKU_ID, false);
            var lotTemplateDetails = CacheOwnerInfo.GetLotTemplateDetails(sku.LOT_TEMPLATE_ID);
            LogEx.LogInfo("WMSYLYFL-CacheOwnerInfo.GetLotTemplateDetails完成");
            foreach (var model in _dealData)
            {
                // Quantity and date are validated per input row before any defaults are applied.
                CheckReceivedQty(model.EXPECTED_QTY, model.RECEIVED_QTY, model.PACK_QTY);
                CheckReceiptDate(model.RECEIPT_DATE);
                // With no location given, the receiving location is resolved from setting
                // SYS-10007 together with the SKU, its SKU location, its SKU rule and the owner.
                if (string.IsNullOrEmpty(model.LOC))
                {
                    var skuLoc = CacheOwnerInfo.GetSkuLoc(Detail.SKU_OWNER_ID, Detail.SKU_ID);
                    var syssetting = SysSetting.Get(Detail.OWNER_ID, "SYS-10007");
                    model.LOC = _inboundfunction.GetReceivingLoc(_unity, syssetting, sku, skuLoc, CacheOwnerInfo.GetSkuRule(Detail.SKU_OWNER_ID, Detail.SKU_ID), CacheOwnerInfo.GetOwner(Detail.OWNER_ID));
                }
                receipt_detail_lot detail_lot = null;
                // Registers the row's location with LocData so that Location can resolve it later
                // in CheckLoc.
                LocData.Register(model.LOC);
                dataDefaultRuleReceiveDetailProcessor.Init(model.OWNER_ID);
                // Owner-specific default rules fill fields on the DTO only when a rule exists for
                // that owner, and before the DTO is mapped to the entity.
                if (dataDefaultRuleReceiveDetailProcessor.HasSetting)
                {
                    dataDefaultRuleReceiveDetailProcessor.SetReceiptDetailHistoryData(model);
                    dataDefaultRuleReceiveDetailProcessor.SetDataDefault(model);
                }

                var rdhmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(model);
                // The condition reduces to NoUsedLot or not OnlyPartLot. With NoUsedLot the lot
                // starts from the detail and takes the row's own values; otherwise it starts from
                // the detail and takes the caller's Lot. The else branch covers no lot info and
                // part-lot mode.
                if (_lotInfo != null && (_lotInfo.NoUsedLot || (!_lotInfo.NoUsedLot && !_lotInfo.OnlyPartLot)))
                {
                    detail_lot = WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail_lot>(Detail);
                    // The mandatory-lot check flag is carried over from DetailLot, because the lot
                    // here is mapped from the detail, not from DetailLot.
                    detail_lot.IS_CHECK_MUSTLOT = DetailLot.IS_CHECK_MUSTLOT;
                    if (_lotInfo.NoUsedLot)
                    {
                        detail_lot.Extend(model, string.Empty, true);
                    }
                    else if (!_lotInfo.OnlyPartLot)
                    {
                        if (_lotInfo.Lot == null)
                        {
                            _lotInfo.Lot = new LotAttributeEditDTO();
                        }

                        detail_lot.Extend(_lotInfo.Lot, string.Empty, true);
                    }
                }
                else
                {
                    // Starts from the line's stored lot values, then lets non-empty values on the
                    // input row override them.
                    detail_lot = new receipt_detail_lot();
                    detail_lot.Extend(DetailLot);
                    detail_lot.Extend(model, string.Empty);
                }

                // Owner, SKU, receipt and line keys are forced from the detail, so an input row
                // cannot post against another line.
                rdhmodel.WH_ID = WhGID;
                rdhmodel.RECEIPT_ID = Detail.RECEIPT_ID;
                rdhmodel.RECEIPT_LINE_ID = Detail.LINE_ID;
                rdhmodel.OWNER_ID = Detail.OWNER_ID;
                rdhmodel.SKU_ID = Detail.SKU_ID;
                rdhmodel.SKU_OWNER_ID = Detail.SKU_OWNER_ID;
                rdhmodel.SKU_NAME = Detail.SKU_NAME;
                if (string.IsNullOrEmpty(rdhmodel.GUID))
                {
                    //一定要先转换GUID
                    rdhmodel.GUID = CommonMethod.GenerateGUID();
                }
                //收货日期=明细行保存收货日期
                rdhmodel.RECEIPT_DATE = GetReceiptDate(rdhmodel.RECEIPT_DATE);
                // Example: a line never received before has FIRST_RECEIPT_DATE null or MinValue,
                // so this row's receipt date becomes the first date. Otherwise the line's existing
                // first date is kept.
                rdhmodel.FIRST_RECEIPT_DATE = (Detail.FIRST_RECEIPT_DATE == null || Detail.FIRST_RECEIPT_DATE == DateTime.MinValue) ? rdhmodel.RECEIPT_DATE : Detail.FIRST_RECEIPT_DATE;//第一次收货日期），有点奇怪，如果是0的话就用当前的收货日期
                // Converts to base units when ConvertPackQuantity is on. For example, 3 received
                // with PACK_QTY 12 becomes 36; with pack 1 it stays 3.
                rdhmodel.RECEIVED_QTY = GetReceiptQty(rdhmodel.RECEIVED_QTY, rdhmodel.PACK_QTY);
                // Links the input DTO to the entity by GUID, so the write-back loop after the lot
                // and location steps can find it.
                model.GUID = rdhmodel.GUID;
                //LOT属性从收货的LOT_ATTR01~LOT_ATTR16
                var lotAttr03 = rdhmodel.LOT_ATTR03;
                var lotAttr04 = rdhmodel.LOT_ATTR04;
                // Copies the assembled lot values over the entity, which overwrites any lot
                // attributes mapped from the DTO.
                WmsAutoMapper.Mapper.Map(detail_lot, rdhmodel);
                //日期转换的原因造成不相等，这里赋回模型里的Lot_AttR03和LOT_ATTR04
                if (!string.IsNullOrWhiteSpace(lotAttr03) && !string.IsNullOrWhiteSpace(lotAttr04))
                {
                    rdhmodel.LOT_ATTR03 = lotAttr03;
                    rdhmodel.LOT_ATTR04 = lotAttr04;
                }
                // In part-lot mode only the supplied lot fields are laid onto the row, after the
                // detail lot has been applied.
                if (_lotInfo != null && _lotInfo.OnlyPartLot)
                {
                    if (_lotInfo.Lot == null)
                    {
                        _lotInfo.Lot = new LotAttributeEditDTO();
                    }
                    rdhmodel.NonMap(_lotInfo.Lot, true, true);
                }
                // Row UDF values are copied from the options using the RDH_ prefix.
                if (Options.RdhUdf != null)
                {
                    rdhmodel.Extend(Options.RdhUdf, "RDH_");
                }

                if (string.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID))
                {
                    rdhmodel.SKU_OWNER_ID = Detail.SKU_OWNER_ID;
                }
                //系统设置的LOTATTR默认值设置
                _inboundfunction.SetLotAttrDefaultValue(_unity, rdhmodel);

                //进行批次属性必填校验
                CheckLotAttribute(rdhmodel, detail_lot, sku, lotTemplateDetails);

                // Blank LPN and case become N/A so these inventory key columns carry a value.
                // LoadInvData and CheckInventory later match on those values.
                rdhmodel.LPN_ID = string.IsNullOrEmpty(rdhmodel.LPN_ID) ? "N/A" : rdhmodel.LPN_ID;
                rdhmodel.CASE_ID = string.IsNullOrEmpty(rdhmodel.CASE_ID) ? "N/A" : rdhmodel.CASE_ID;
                rdhmodel.PACK_ID = string.IsNullOrEmpty(rdhmodel.PACK_ID) ? rdhmodel.PACK_ID : rdhmodel.PACK_ID;
                // For example, PACK_QTY 0 or -2 is stored as 1.
                rdhmodel.PACK_QTY = rdhmodel.PACK_QTY <= 0 ? packQtyDefault : rdhmodel.PACK_QTY;
                rdhmodel.CREATED_BY = null;
                rdhmodel.CREATED_DATE = null;
                CommonMethod.ConvertNULL(rdhmodel, true);
                CommonMethod.AutoFillModelData(rdhmodel, _unity);

                // Total volume and weight fields are filled by the shared helper, passing the
                // entity by reference.
                _inboundfunction.FullReceiptDetailHistoryTotal(ref rdhmodel);

                newdata.Add(rdhmodel);
                model.GUID = rdhmodel.GUID;
            }
            // Runs over the whole batch before any insert. A failing rule throws, and nothing in
            // this call has been written yet.
            excessQty = CheckReceivingRule(newdata);
            foreach (var rdh in newdata)
            {
                // Inserts go through the unit-of-work wrapper when it is enabled, otherwise
                // straight through the repository.
                if (IsEnableUnitOfWorkWrap)
                {
                    _unitofWorkWrap.Insert(rdh);
                }
                else
                {
                    _repo.Insert(rdh);
                }
            }
            //生成批次属性
            GenerateLotAttributeService = new GenerateLotAttribute<receipt_detail_history>(_unity, Detail.RECEIPT_ID, Detail.LINE_ID
                , nameof(receipt_detail_history.OWNER_ID), nameof(receipt_detail_history.SKU_ID), nameof(receipt_detail_history.KEY_LOT), nameof(receipt_detail_history.LOT), TransType.IN);
            // The lot template details loaded for the SKU drive key lot and lot generation for all
            // rows.
            GenerateLotAttributeService.SetData(lotTemplateDetails);
            GenerateLotAttribute(newdata, sku);

            // Custom hooks see the inserted rows with their lots already set. Valid runs before
            // Execute, and both run before the location checks.
            customizeProcess?.Valid(newdata);//执行定制化类
            customizeProcess?.Execute(newdata);//执行定制化类

            //收货检查
            foreach (receipt_detail_history rdhmodel in newdata)
            {
                // The location check uses KEY_LOT, which exists only after lot generation, so it
                // has to come after GenerateLotAttribute.
                CheckLoc(rdhmodel);

                //LOC刷新会根据LPN进行变更，这里把变更的LOC返回过来
                ReceiptDetailHistoryEditDTO dealmodel = _dealData.FirstOrDefault(n => n.GUID == rdhmodel.GUID);
                // The write-back is skipped for a row with no matching input DTO.
                if (dealmodel != null)
                {
                    dealmodel.RECEIPT_DATE = rdhmodel.RECEIPT_DATE;
                    dealmodel.LOT = rdhmodel.LOT;
                    dealmodel.KEY_LOT = rdhmodel.KEY_LOT;
                    dealmodel.GUID = rdhmodel.GUID;
                    dealmodel.LPN_ID = rdhmodel.LPN_ID;
                    dealmodel.CASE_ID = rdhmodel.CASE_ID;
                    dealmodel.PACK_ID = rdhmodel.PACK_ID;
                    dealmodel.PACK_QTY = rdhmodel.PACK_QTY;
                }
            }
            // Marks the receipt LPN rows named by the input rows' RDL_LINE_ID as received.
            if (HasPalletizedFlow)//收货来源来自托盘化
            {
                string[] rdlLineIds = _dealData.Select(n => n.RDL_LINE_ID).Distinct().ToArray();
                List<receipt_detail_lpn> receiptDetailLpn = _repo.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == Order.RECEIPT_ID && rdlLineIds.Contains(n.LINE_ID));
                foreach (var detailLpn in receiptDetailLpn)
                {
                    detailLpn.IS_RECEIVED = "Y";
                    CommonMethod.AutoFillModelData(detailLpn, _unity);
                    _repo.Update(detailLpn);
                }
            }
            // Reserves one transaction id per row, used in row order through the running counter.
            var ids = GetTranIds(newdata.Count);
            int count = 0;
            List<inv_trans> transrds = new List<inv_trans>();
            foreach (receipt_detail_history rdh in newdata)
            {
                // Each row gets its inventory transaction first and stores its TRANS_ID, then its
                // stock is increased by RECEIVED_QTY.
                var trans = GenerateTrans(_invTransRecord, rdh, ids[count++]);
                transrds.Add(trans);
                rdh.TRANS_ID = trans.TRANS_ID;
                UpdateInventory(_invTransRecord, rdh);
            }
            // All transactions are submitted together after every row has been processed.
            if (IsEnableUnitOfWorkWrap)
            {
                _invTransRecord.SubmitReceiptInvTrans(_unitofWorkWrap, transrds);
            }
            else
            {
                _invTransRecord.SubmitReceiptInvTrans(Unity, transrds);
            }
            // The SKU's last inbound location is taken from the last input row.
            UpdataSkuLoc(_dealData.Last().LOC);

            //保存后的操作
            Commit(false);
            // Data is set only after the rows have been saved. The roll-up methods read it from
            // there.
            Data = newdata;
        }

        /// <summary>
        /// 加载上架明细表相关数据
        /// </summary>
        private void LoadPutawayData()
        {
            // Putaway data is loaded only when at least one cancelled row generated putaway.
            // Otherwise the lists are left untouched and CancelReceivingDelPt returns early.
            if (_cancelData.Any(a => a.IS_GENERATE_PT == "Y"))
            {
                var guids = _cancelData.Select(s => s.GUID).ToList();
                // Putaway details are matched by FROM_GUID to the cancelled rows, and their tasks
                // by PT_LINE_ID, in two queries for the whole batch.
                _putawayDetailList = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == Order.RECEIPT_ID && guids.Contains(p.FROM_GUID));
                var ptlineIds = _putawayDetailList.Select(s => s.LINE_ID).Distinct().ToList();
                _putawayTaskDetailList = _repo.GetByQuery<putaway_task_detail>(p => p.RECEIPT_ID == Order.RECEIPT_ID && ptlineIds.Contains(p.PT_LINE_ID));
            }
        }
        /// <summary>
        /// 删除收货历史生成的质检明细
        /// </summary>
        private void CancelReceivingDelQc(receipt_detail_history history)
        {
            // Only rows flagged as having generated QC have QC details to delete. These are found
            // by RECEIVED_ID equal to the row's GUID.
            if (history.IS_GENERATE_QC != "Y")
            {
                return;
            }
            foreach (var qc in _repo.GetByQuery<qc_detail>(q => q.RECEIPT_ID == history.RECEIPT_ID && q.RECEIVED_ID == history.GUID))
            {
                _repo.Delete(qc);
            }
        }

        /// <summary>
        /// 删除收货历史生成的上架明细及其上架任务（LoadPutawayData 已加载）
        /// </summary>
        private void CancelReceivingDelPt(receipt_detail_history history)
        {
            // A row with no putaway flag, or a run in which LoadPutawayData loaded nothing, has
            // nothing to delete.
            if (history.IS_GENERATE_PT != "Y" || _putawayDetailList == null)
            {
                return;
            }
            var pts = _putawayDetailList.Where(p => p.FROM_GUID == history.GUID).ToList();
            // Tasks are deleted before their putaway details.
            foreach (var task in _putawayTaskDetailList.Where(t => pts.Any(p => p.LINE_ID == t.PT_LINE_ID)).ToList())
            {
                _repo.Delete(task);
            }
            foreach (var pt in pts)
            {
                _repo.Delete(pt);
            }
        }

        /// <summary>
        /// 加载库存表相关数据
        /// </summary>
        private void LoadInvData()
        {
            // Each key column is filtered separately, so the query can return rows from
            // combinations that no cancelled row has. CheckInventory matches all four fields
            // exactly.
            var lotIds = _cancelData.Select(s => s.LOT).Distinct().ToList();
            var locIds = _cancelData.Select(s => s.LOC).Distinct().ToList();
            var lpnIds = _cancelData.Select(s => s.LPN_ID).Distinct().ToList();
            var caseIds = _cancelData.Select(s => s.CASE_ID).Distinct().ToList();
            // Blocks on the async query to get the list.
            _nowInvDatas = _repo.GetByQueryAsync<inv_lot_loc_lpn_case>(q => lotIds.Contains(q.LOT) && locIds.Contains(q.LOC) && lpnIds.Contains(q.LPN_ID) && caseIds.Contains(q.CASE_ID)).Result;
        }
        /// <summary>
        /// 取消处理
        /// </summary>
        public override void Cancel()
        {
            // With no rows to cancel nothing is changed, and Data keeps its previous value.
            if (_cancelData.IsEmpty()) return;
            List<inv_trans> transrds = new List<inv_trans>();
            var ids = GetTranIds(_cancelData.Count);
            int count = 0;

            // Putaway and stock data must be loaded before the loop, because CancelReceivingDelPt
            // and CheckInventory read only the loaded lists.
            LoadPutawayData();
            LoadInvData();
            //装载本次要记录的事件
            DetailMessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CANCEL_RECEIVING_HISTORY);
            foreach (receipt_detail_history history in _cancelData)
            {
                // Each row is checked for line status, upstream sync and available stock before
                // anything is deleted for it, so a failing row throws before its own QC, putaway
                // or serial data is removed.
                CheckReceiptHistoryInfo(history);
                CheckInventory(history);
                CancelReceivingDelQc(history);
                CancelReceivingDelPt(history);
                SerialCancelReceiving(history);
                // The reversal transaction uses source type ReceiptSub, where receiving uses the
                // default ReceiptAdd.
                var trans = GenerateTrans(_invTransRecord, history, ids[count++], "ReceiptSub");
                transrds.Add(trans);
                history.TRANS_ID = trans.TRANS_ID;
                //倒库存
                _invTransRecord.ExecuteSpInventory(_unitofWork, history, "receipt_detail_history", "N", InvOperationType.ReceiptReceiving, -1 * CommonMethod.GetDecValue(history.RECEIVED_QTY), updateSql: _unitofWorkWrap?.ExecuteSql);
                //记录事件信息，他是根据GUID来的，所以事件信息也需要先记
                DetailMessageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(history), history.GUID, history.RECEIPT_ID);
            }
            // Cancelled rows are copied into the cancel history table. The old EDI flag is kept as
            // IS_HISTORY_SYNC_FLG and the EDI flag is reset to N.
            var cancelHistorys = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<receipt_detail_cancel_history>>(_cancelData);
            cancelHistorys.ForEach(f =>
            {
                f.IS_HISTORY_SYNC_FLG = f.IS_EDI_SYNC_FLG;
                f.IS_EDI_SYNC_FLG = "N";
                CommonMethod.AutoFillModelData(f, _unity);
            });
            _unitofWork.DataContext.receipt_detail_cancel_history.AddRange(cancelHistorys);
            // Resets the received flag, user and date on the palletized LPN rows named by the
            // cancelled rows.
            if (HasPalletizedFlow)
            {
                string[] rdlLineIds = _cancelData.Select(n => n.RDL_LINE_ID).Distinct().ToArray();
                List<receipt_detail_lpn> receiptDetailLpn = _repo.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == Order.RECEIPT_ID && rdlLineIds.Contains(n.LINE_ID));
                foreach (var detailLpn in receiptDetailLpn)
                {
                    detailLpn.IS_RECEIVED = "N";
                    detailLpn.RECEIVED_BY = null;
                    detailLpn.RECEIVED_DATE = null;
                    CommonMethod.AutoFillModelData(detailLpn, _unity);
                }
            }
            CommonMethod.AutoFillModelData(_detail, _unity);
            // The history rows are removed through the data context after their archive copies
            // have been queued.
            _unitofWork.DataContext.receipt_detail_history.RemoveRange(_cancelData);
            if (IsEnableUnitOfWorkWrap)
            {
                _invTransRecord.SubmitReceiptInvTrans(_unitofWorkWrap, transrds);
            }
            else
            {
                _invTransRecord.SubmitReceiptInvTrans(Unity, transrds);
            }

            // Data holds the cancelled rows, so the IsForward roll-ups subtract their quantities.
            Data = _cancelData;
        }

        /// <summary>
        /// Undoes the serials that were received with one history row: deletes the inventory
        /// serials, resets the receipt serial status and deletes the serial history.
        /// </summary>
        private void SerialCancelReceiving(receipt_detail_history item)
        {
            var serialHistoruys = ReceiptSerialHistoryDetails.Where(n => n.RDH_GUID.Equals(item.GUID)).ToList();
            if (serialHistoruys.Count > 0)
            {
                // The owner falls back to OWNER_ID when the row has no SKU owner.
                var ownerId = item.SKU_OWNER_ID ?? item.OWNER_ID;
                var serialNumberList = serialHistoruys.Select(n => n.SERIAL_NO);
                if (IsEnableUnitOfWorkWrap)
                {
                    // Serials are deleted by serial number, owner and SKU together, so the same
                    // serial number under another owner or SKU is kept.
                    _unitofWorkWrap.BatchDelete<inv_serial>(new QueryModel
                    {
                        Items = new List<ConditionItem>
                            {
                                new ConditionItem
                                {
                                    Field = nameof(inv_serial.SERIAL_NO),
                                    Method=QueryMethod.InList,
                                    Value=serialNumberList.ToArray()
                                },
                                new ConditionItem
                                {
                                    Field = nameof(inv_serial.OWNER_ID),
                                    Method=QueryMethod.Equal,
                                    Value=ownerId
                                },
                                new ConditionItem
                                {
                                    Field = nameof(inv_serial.SKU_ID),
                                    Method=QueryMethod.Equal,
                                    Value=item.SKU_ID
                                },
                            }
                    });
                }
                else
                {
                    _repo.BatchDelete<inv_serial>(n => serialNumberList.Contains(n.SERIAL_NO) && n.OWNER_ID == ownerId && n.SKU_ID == item.SKU_ID);
                }
                ModifyReceiptSerialDetailStatus(serialNumberList);
                serialHistoruys.ForEach(f =>
                {
                    _repo.Delete(f);
                });
            }
        }

        private void ModifyReceiptSerialDetailStatus(IEnumerable<string> SerialNos)
        {
            // Changes only the receipt serial rows loaded by ReceiptSerialDetails whose serial
            // number is in the given set.
            var datas = ReceiptSerialDetails.Where(x =>
                    SerialNos.Contains(x.SERIAL_NO)).ToList();
            if (datas.IsEmpty())
            {
                return;
            }
            datas.ForEach(x =>
            {
                x.SERIAL_STATUS = ReceiptSerialStatus.New;
            });
        }

        private void CheckInventory(receipt_detail_history item)
        {
            // Skipped entirely when the options disable the stock check.
            if (Options != null && Options.IsNoCheckInv)
            {
                return;
            }
            // Matches the stock row on lot, location, LPN and case. A missing row fails the same
            // way as a shortfall.
            var model = _nowInvDatas.FirstOrDefault(f => f.LOT == item.LOT && f.LOC == item.LOC &&
                f.LPN_ID == item.LPN_ID && f.CASE_ID == item.CASE_ID);
            if (model != null)
            {
                //库存可用
                var inventoryqty = model.INV_QTY - model.ALLOCATED_QTY - model.HOLD_QTY - model.PICKED_QTY - model.PUTAWAY_QTY - model.TAKEUP_QTY;
                if (inventoryqty < item.RECEIVED_QTY)
                {
                    throw new BusinessException(C.R("Processor_000095"));
                }
            }
            else
            {
                throw new BusinessException(C.R("Processor_000095"));
            }
        }

        private void CheckReceiptHistoryInfo(receipt_detail_history history)
        {
            // Cancelling is allowed only while the line's distribution status is New or Lock.
            if (Detail.DISTRIBUTE_STATUS_SC != ProcessStatus.New && Detail.DISTRIBUTE_STATUS_SC != ProcessStatus.Lock)
            {
                throw new BusinessException(C.R("Inbound_000006"));
            }
            // A row already flagged as synced upstream cannot be cancelled.
            if (history.IS_EDI_SYNC_FLG == "Y")
            {
                throw new BusinessException(C.R("数据已同步上游系统，禁止取消收货"));
            }
        }

        private inv_trans GenerateTrans(InvTransRecord invTransRecord, receipt_detail_history rdh, string tranId, string sourcetranstype = "ReceiptAdd")
        {
            // Builds one inventory transaction for the line and row, using the supplied
            // transaction id and source type.
            return invTransRecord.GenerateReceiptInvTran(Unity, null, Detail, rdh, sourcetranstype, 0, SysSetting, new List<string> { tranId });
        }
        private void UpdateInventory(InvTransRecord invTransRecord, receipt_detail_history rdh)
        {
            // Adds stock for the row. Cancel calls the same procedure with the negated quantity.
            invTransRecord.ExecuteSpInventory(_unitofWork, rdh, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(rdh.RECEIVED_QTY), updateSql: _unitofWorkWrap?.ExecuteSql);
        }
        /// <summary>
        /// Builds one history DTO from the detail, or from an LPN row when one is given, and
        /// returns it as a single-item list. It returns null when no detail is set.
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> GenerateRDH(decimal? qty = null, string lpnId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null, string caseId = null, receipt_detail_lpn detailLpn = null)
        {
            if (Detail == null)
            {
                return null;
            }
            ReceiptDetailHistoryEditDTO model = null;
            if (detailLpn == null)
            {
                model = _inboundfunction.GenerateReceiptDetailHistory(Detail, DetailLot);
            }
            else
            {
                model = _inboundfunction.GenerateReceiptDetailHistory(Detail, detailLpn, DetailLot);
            }
            if (qty.HasValue)
            {
                model.RECEIVED_QTY = qty.Value;
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                model.LPN_ID = lpnId;
            }
            // An explicit caseId wins over the DTO's CaseId.
            if (!string.IsNullOrEmpty(caseId))
            {
                model.CASE_ID = caseId;
            }
            else if (!string.IsNullOrEmpty(receivingSkuDto?.CaseId))
            {
                model.CASE_ID = receivingSkuDto?.CaseId;
            }
            if (!string.IsNullOrEmpty(locId))
            {
                model.LOC = locId;
            }
            if (receivingSkuDto == null)
            {
                receivingSkuDto = new ReceivingSkuDTO();
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.PackId))
            {
                model.PACK_ID = receivingSkuDto.PackId;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.UomId))
            {
                model.UOM_ID = receivingSkuDto.UomId;
            }
            if (receivingSkuDto.PackQty > 0)
            {
                model.PACK_QTY = receivingSkuDto.PackQty;
            }
            // Totals are received quantity times unit values. For example, quantity 5 and VOLUME
            // 0.2 give TOTAL_VOLUME 1.0; a null quantity counts as 0.
            model.TOTAL_VOLUME = model.RECEIVED_QTY.GetValueOrDefault() * model.VOLUME;
            model.TOTAL_GROSS_WGT = model.RECEIVED_QTY.GetValueOrDefault() * model.GROSS_WGT;
            model.TOTAL_NET_WGT = model.RECEIVED_QTY.GetValueOrDefault() * model.NET_WGT;
            return new List<ReceiptDetailHistoryEditDTO>() { model };

        }
        /// <summary>
        /// LPN variant: always built from the LPN row. It does not compute totals and reads no case
        /// from the receiving DTO.
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> GenerateLpnRDH(receipt_detail_lpn lpnDetail, decimal? qty = null, string lpnId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null, string caseId = null)
        {
            if (Detail == null)
            {
                return null;
            }
            ReceiptDetailHistoryEditDTO model = _inboundfunction.GenerateReceiptDetailHistory(Detail, lpnDetail, DetailLot);
            if (qty.HasValue)
            {
                model.RECEIVED_QTY = qty.Value;
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                model.LPN_ID = lpnId;
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                model.CASE_ID = caseId;
            }
            if (!string.IsNullOrEmpty(locId))
            {
                model.LOC = locId;
            }
            if (receivingSkuDto == null)
            {
                receivingSkuDto = new ReceivingSkuDTO();
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.PackId))
            {
                model.PACK_ID = receivingSkuDto.PackId;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.UomId))
            {
                model.UOM_ID = receivingSkuDto.UomId;
            }
            if (receivingSkuDto.PackQty > 0)
            {
                model.PACK_QTY = receivingSkuDto.PackQty;
            }
            return new List<ReceiptDetailHistoryEditDTO>() { model };

        }
        /// <summary>
        /// Single-DTO variant that overlays the given lot attributes and also takes the EA unit and
        /// case from the receiving DTO.
        /// </summary>
        public ReceiptDetailHistoryEditDTO GenerateRDH(LotAttribute lot, decimal? qty = null, ReceivingSkuDTO receivingSkuDto = null)
        {
            if (Detail == null)
            {
                return null;
            }
            ReceiptDetailHistoryEditDTO model = _inboundfunction.GenerateReceiptDetailHistory(Detail, DetailLot);
            if (qty.HasValue)
            {
                model.RECEIVED_QTY = qty.Value;
            }
            if (lot != null)
            {
                // Non-empty lot values override the ones taken from DetailLot.
                model.Extend(lot, string.Empty);
            }
            if (receivingSkuDto == null)
            {
                receivingSkuDto = new ReceivingSkuDTO();
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.PackId))
            {
                model.PACK_ID = receivingSkuDto.PackId;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.UomId))
            {
                model.UOM_ID = receivingSkuDto.UomId;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.EaUomId))
            {
                model.EA_UOM_ID = receivingSkuDto.EaUomId;
            }
            if (receivingSkuDto.PackQty > 0)
            {
                model.PACK_QTY = receivingSkuDto.PackQty;
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.CaseId))
            {
                model.CASE_ID = receivingSkuDto.CaseId;
            }
            return model;
        }
        public void SetLocData(LocationRelatedData locData)
        {
            _locData = locData;
        }
        public void SetCancelProcessorData(List<receipt_detail_history> data)
        {
            _cancelData = data;
        }
        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            _lotInfo = lotInfo;
            // A lot info that has no Lot and is not in no-lot mode carries nothing to apply, so it
            // is dropped.
            if (_lotInfo != null && _lotInfo.Lot == null && !_lotInfo.NoUsedLot)
            {
                _lotInfo = null;
            }
        }

        protected override void UpdateDetailInfo()
        {
            // The IsForward path subtracts the quantities of the rows in Data. When the line
            // reaches 0, both receipt dates are cleared.
            if (IsForward)
            {
                //将可收货数量进行扣减
                Detail.RECEIVED_QTY = Detail.RECEIVED_QTY - Data.Sum(n => n.RECEIVED_QTY);
                if (Detail.RECEIVED_QTY == 0)
                {
                    Detail.RECEIPT_DATE = null;
                    Detail.FIRST_RECEIPT_DATE = null;
                }
            }
            else
            {
                //第一次收货时间，如果是0的话将最小时间赋值
                if (Detail.FIRST_RECEIPT_DATE == null || Detail.FIRST_RECEIPT_DATE == DateTime.MinValue)
                {
                    // The first receipt date is set only when the line has none. It takes the
                    // earliest first date among the rows.
                    Detail.FIRST_RECEIPT_DATE = Data.Min(m => m.FIRST_RECEIPT_DATE);
                }
                //将最后收货时间赋值，有可能根本就没变
                Detail.RECEIPT_DATE = Data.Select(n => n.RECEIPT_DATE).Max();
                Detail.RECEIVED_QTY = Detail.RECEIVED_QTY + Data.Sum(n => n.RECEIVED_QTY);
            }
        }
        protected override void UpdateReceiptInfo()
        {
            // A sum that is null counts as 0.
            decimal sumqty = Data.Sum(n => n.RECEIVED_QTY) ?? 0;
            UpdateReceiptInfo(sumqty, Detail);
        }

        public void UpdateReceiptInfo(decimal totalQty, receipt_detail detail)
        {
            // The order's receipt date follows the detail's date before the quantity update.
            Order.RECEIPT_DATE = detail.RECEIPT_DATE;
            UpdateOrderInfo(totalQty);
        }
        public void UpdateReceiptInfo(decimal totalQty)
        {
            UpdateOrderInfo(totalQty);
        }
        private void UpdateOrderInfo(decimal totalQty)
        {
            var dicData = new Dictionary<string, decimal>() {
                { "TOTAL_RECEIVED_QTY", totalQty }
            };
            // Updates TOTAL_RECEIVED_QTY on the receipt row keyed by the line's RECEIPT_ID,
            // passing the negation of IsForward to the shared SQL helper.
            CommonMethod.ExecuteUpdateQtySqlCommand((UnitOfWork<scmwmsContext>)_unitofWork, "receipt", dicData, new Dictionary<string, string>()
            {
                { "RECEIPT_ID",Detail.RECEIPT_ID}
            }, !IsForward, _unitofWorkWrap?.ExecuteSql);
        }
        protected override string[] GenerateSysIds()
        {
            // Includes the keys read in this class for the default receiving location (SYS-10007),
            // the receipt date format (SYS-10011), the past-date check (SYS-10018) and the overage
            // option (SYS-10030).
            return new string[] {
                "SYS-10007",
                "SYS-10030",
                "SYS-10011",
                "SYS-10018",
                "SYS-10047",
                "SYS-10157"
            };
        }
        public override void DoSomethingAftherReceipt()
        {
            // After the receipt, the in-transit update, the OMS sync and the receiving message run
            // in that order.
            UpdateIntransit();
            SendMessageToOMS(Data);
            _incommonmethod.SendReceivingMessage(Order, WhGID, IsForward);
        }

        public void SendMessageToOMS(List<receipt_detail_history> histories)
        {
            // OMS is synced only for receipts from OMS that carry an inbound id.
            if (Order.RECEIPT_FROM_SC == "FromOms" && !string.IsNullOrEmpty(Order.INBOUND_ID))
            {
                _incommonmethod.SyncUpdateOMSStatus(Unity, Order, RelatedData.GetDetails(), RelatedData.GetRDHs(), IsForward, ReceiptStep.Receiving, histories, DetailMessageTool);
            }
        }

        public void SaveMessage(List<receipt_detail_history> histories)
        {
            // IsForward selects the cancel event code; otherwise the receiving event is used. Each
            // history row is logged under its GUID.
            DetailMessageTool.RegisterStandardPostEventCode(IsForward ? StandardPostEventCode.IN_POST_CANCEL_RECEIVING_HISTORY : StandardPostEventCode.IN_POST_RECEIVING);
            foreach (var history in histories)
            {
                DetailMessageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(history), history.GUID, history.RECEIPT_ID);
            }
        }
        /// <summary>
        /// 初始化处理数据，一定要先设置，不然收货不会执行
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(List<ReceiptDetailHistoryEditDTO> processData)
        {
            _dealData = processData;
        }
        /// <summary>
        /// 初始化处理数据，一定要先设置，不然收货不会执行
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="receipt"></param>
        /// <param name="isAutoCommit"></param>
        public void SetProcessData(receipt_detail detail, receipt receipt = null, bool isAutoCommit = true)
        {
            // Only the detail is stored; the receipt argument is not used here. The auto-commit
            // flag decides whether UpdateQtyWithSql runs.
            _detail = detail;
            SetIsAutoCommit(isAutoCommit);

        }

        private void CheckReceivedQty(decimal? expectedqty, decimal? receivedQty, decimal? packQty)
        {
            // A null, zero or negative quantity is rejected.
            if (!receivedQty.HasValue || receivedQty <= 0)
            {
                throw new BusinessException(C.R("Processor_DetailProcessor_000015"));
            }
            // With a palletizing step, partial receipt is refused unless the option allows it. For
            // example, expected 10 against received 8 at pack 1 throws.
            if (!IsNoCheckPartReceivingWithPalletizedFlow && HasPalletizedFlow)
            {
                if (GetReceiptQty(expectedqty, packQty) != GetReceiptQty(receivedQty, packQty))
                {
                    throw new BusinessException(C.R("Processor_DetailProcessor_000016"));
                }
            }
        }
        private decimal? GetReceiptQty(decimal? receivedQty, decimal? rdhPackQty)
        {
            // The row's pack quantity is used when present, otherwise the line's, and 0 when the
            // line has none.
            var packQty = decimal.Zero;
            if (rdhPackQty.HasValue)
            {
                packQty = rdhPackQty.Value;
            }
            else
            {
                packQty = Detail.PACK_QTY ?? 0;
            }
            if (Options.ConvertPackQuantity && packQty != 1)
            {
                return receivedQty * CommonMethod.GetDecValue(packQty);
            }
            else
            {
                return receivedQty;
            }
        }
        private DateTime GetReceiptDate(DateTime? date)
        {
            // A missing date becomes the current time. If SYS-10011 holds a format, the date is
            // printed with it and parsed back. A format such as yyyy-MM-dd therefore drops the
            // time.
            DateTime receiptdate = date.HasValue ? date.Value : DateTime.Now;
            var settingModel = SysSetting.Get(Detail.OWNER_ID, "SYS-10011");
            if (!string.IsNullOrWhiteSpace(settingModel.VALUE))
            {
                try
                {
                    receiptdate = Convert.ToDateTime(receiptdate.ToString(settingModel.VALUE));
                }
                catch
                {
                    // A format that cannot be applied or parsed back is reported against the
                    // setting key.
                    throw new BusinessException("SYS-10011" + C.R("Processor_DetailProcessor_000007"));
                }
            }
            return receiptdate;
        }
        private void GenerateLotAttribute(List<receipt_detail_history> rdhs, sku skuModel)
        {
            // With the wrapper enabled, lot generation runs on its own unit of work.
            if (IsEnableUnitOfWorkWrap)
            {
                GenerateLotAttributeService.EnableNewUnitOfWork();
            }
            // Key lots are generated and set on the rows before the full lots.
            var keylots = GenerateLotAttributeService.GenerateAndSetKeyLot(rdhs);
            var lots = GenerateLotAttributeService.GenerateAndSetLot(rdhs);
            // The batch insert through the wrapper needs both the new update order and the
            // wrapper. Otherwise each lot is inserted through the repository.
            if (IsUsedNewUpdateOrder && IsEnableUnitOfWorkWrap)
            {
                _unitofWorkWrap.Insert<lot_key_attribute>(keylots);
                _unitofWorkWrap.Insert<lot_attribute>(lots);
            }
            else
            {
                foreach (var keylot in keylots)
                {
                    _repo.Insert(keylot);
                }
                foreach (var lot in lots)
                {
                    _repo.Insert(lot);
                }
            }
        }
        private void CheckReceiptDate(DateTime? date)
        {
            // Checked only when the options ask for it and SYS-10018 is Y. Both dates are cut to
            // the day, so a date earlier today passes but yesterday throws.
            if (date.HasValue && Options.IsReceiptDateOverCurrentDate)
            {
                var settingModel = SysSetting.Get(Detail.OWNER_ID, "SYS-10018");
                if (settingModel != null && settingModel.VALUE == "Y")
                {
                    var receiptdate = Convert.ToDateTime(CommonMethod.GetDateTimeValue(date).ToString("yyyy-MM-dd"));
                    var currentdate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    if (receiptdate < currentdate)
                    {
                        throw new BusinessException(C.R("Processor_DetailProcessor_000008"));
                    }
                }
            }
        }
        private decimal CheckReceivingRule(List<receipt_detail_history> rdhs)
        {
            var excessQty = decimal.Zero;
            // Shelf checking is passed as the inverse of IsSkipShelfCheck.
            var syncResults = _inboundfunction.ReceivingRuleCheck(_unity, rdhs, Detail, DetailLot, GenerateCacheReceiptInfo(), CacheOwnerInfo, null, !Options.IsSkipShelfCheck, SysSetting);

            // The first failing result's message and code are thrown. When none fail, the excess
            // comes from the first passing result, and 0 is returned when there are no results.
            var syncResult1 = syncResults.FirstOrDefault(f => f.IS_OK == "N");
            if (syncResult1 != null)
            {
                var syncResult = syncResults.FirstOrDefault(f => f.IS_OK == "N");
                throw new BusinessException(syncResult.ERROR_MSG, syncResult.ERROR_MSG_CODE);
            }
            var syncResult2 = syncResults.FirstOrDefault(f => f.IS_OK == "Y");
            if (syncResult2 != null)
            {
                excessQty = syncResults.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty;
            }
            return excessQty;

        }
        protected CacheReceiptInfo GenerateCacheReceiptInfo()
        {
            // Builds a receipt cache for the rule check from the current order and its transport,
            // partner and UDF data.
            var cacheRec = new CacheReceiptInfo(Unity);
            cacheRec.Set(Order?.RECEIPT_ID);
            cacheRec.SetData(Order, null, null, Transport, Partner, Udf);
            return cacheRec;
        }
        private void CheckLoc(receipt_detail_history rdh)
        {
            // The STAGE location is exempt from the existence, mixing and strategy checks.
            if (!rdh.LOC.Equals("STAGE"))
            {
                if (Location == null)
                {
                    throw new BusinessException("[" + rdh.LOC + "]" + C.R("Processor_DetailProcessor_000017"));
                }
                LocValidate(rdh, Location);
                // After the mixing checks, the location strategy is validated as an inbound
                // putaway, with the row's quantity, LPN, case, SKU, owner, location, key lot and
                // order.
                _unity.Resolve<ILocationService>().LocValidateCheck(rdh.LOC, DTO.Enum.LocStrategyOperationType.IN_SHACK, DTO.Enum.LocStrategyBusinessType.IN_PUTAWAY, new DTO.Other.LocStrategyData
                {
                    Qty = rdh.RECEIVED_QTY,
                    LpnId = rdh.LPN_ID,
                    CaseId = rdh.CASE_ID,
                    SkuId = rdh.SKU_ID,
                    OwnerId = rdh.OWNER_ID,
                    Loc = rdh.LOC,
                    KeyLot = rdh.KEY_LOT,
                    OrderId = rdh.RECEIPT_ID
                });
            }
        }
        private void LocValidate(receipt_detail_history rdhmodel, location locationmodel)
        {
            if (!string.IsNullOrEmpty(rdhmodel.LOC) && !rdhmodel.LOC.Equals("STAGE"))
            {
                // A location that forbids mixed SKUs rejects the row if it holds any positive
                // stock of another SKU. Mixed lots are checked the same way using KEY_LOT.
                if (locationmodel.IS_MIXSKU.Equals("N") && locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0
                    && d.SKU_ID != rdhmodel.SKU_ID).Any())
                {
                    throw new BusinessException(rdhmodel.LOC + "," + C.R("Processor_DetailProcessor_000018"));
                }
                if (locationmodel.IS_MIXLOT.Equals("N") && locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0
                    && d.KEY_LOT != rdhmodel.KEY_LOT).Any())
                {
                    throw new BusinessException(rdhmodel.LOC + "," + C.R("Processor_DetailProcessor_000019"));
                }
            }
        }
        private void CheckLotAttribute(receipt_detail_history rdh, receipt_detail_lot detaillot, sku sku, List<lot_template_detail> lotTemplateDetails)
        {
            // Delegates the mandatory lot attribute check, with the detail lot, the SKU and the
            // template details.
            _inboundfunction.CheckMandatoryLotAttribute(detaillot, sku, rdh, null, lotTemplateDetails);
        }
        private void UpdataSkuLoc(string loc)
        {
            // Updates LAST_IN_LOC on an existing SKU location record, otherwise creates one for
            // the owner and SKU.
            var model = CacheOwnerInfo.GetSkuLoc(Detail.OWNER_ID, Detail.SKU_ID);
            if (model != null)
            {
                model.LAST_IN_LOC = loc;
                CommonMethod.AutoFillModelData(model, _unity);
            }
            else
            {
                model = new sku_loc
                {
                    OWNER_ID = Detail.OWNER_ID,
                    SKU_ID = Detail.SKU_ID,
                    LAST_IN_LOC = loc
                };
                CommonMethod.AutoFillModelData(model, _unity);
                if (IsEnableUnitOfWorkWrap)
                {
                    // The wrapper insert takes an owner-and-SKU predicate along with the record.
                    _unitofWorkWrap.Insert(model, (n => n.OWNER_ID == Detail.OWNER_ID && n.SKU_ID == Detail.SKU_ID));
                }
                else
                {
                    _repo.Insert(model);
                }
            }
        }
        public void UpdateIntransit()
        {
            // Runs only for transfer receipts that name a source warehouse.
            if (!string.IsNullOrEmpty(Order.FROM_WH_GID))
            {
                // Line ids and received quantities are joined separately into comma lists, from
                // the keys and the values of DetailReceivedQtyMap.
                var lineids = string.Join(",", DetailReceivedQtyMap.Keys.ToArray());
                var receivingqtys = string.Join(",", DetailReceivedQtyMap.Values.ToArray());
                string intransitStatus = string.Empty;
                string receiptDate = null;
                // The receipt date is sent only when IsForward is false.
                if (!IsForward)
                {
                    receiptDate = Order.RECEIPT_DATE.HasValue ? Order.RECEIPT_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss") : null;
                }

                // Part-received and received map to the matching in-transit status; any other
                // status sends an empty string.
                if (Order.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                {
                    intransitStatus = IntransitStatus.PartReceived;
                }
                else if (Order.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    intransitStatus = IntransitStatus.Received;
                }
                // The event is saved inside ScopedTask.Run, which supplies its own work context to
                // the callback.
                ScopedTask.Run((IWmsWorkContext taskUnity) =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"), new[]
                    {
                        Order.RECEIPT_ID,
                        Order.FROM_WH_GID,
                        intransitStatus,
                        lineids,
                        receivingqtys,
                        receiptDate
                    }.JsonSerializer(), Utility.GetLoginUser(), Utility.GetUserSessionID(), null, null, null, null, CommonMethod.GetWh(taskUnity), false, false);
                });
            }
        }

        protected override void UpdateQtyWithSql()
        {
            // Skipped when auto-commit is off.
            if (!_isAutoCommit)
            {
                return;
            }
            var totalqty = Data.Sum(n => n.RECEIVED_QTY).GetValueOrDefault(0);
            var overoption = SysSetting.Get("SYS-10030");
            // Over-receipt is checked when no validation rule exists or the rule rejects overage.
            var chkRecOverQtyFlag = ValidationInRuleDetail == null || (ValidationInRuleDetail != null && ValidationInRuleDetail.IS_OVERAGE_VALIDATION_REJECTED == "Y");

            // A missing first receipt date takes the line's receipt date, or MinValue when that is
            // also missing.
            if (Detail.FIRST_RECEIPT_DATE == null || Detail.FIRST_RECEIPT_DATE == DateTime.MinValue)
            {
                Detail.FIRST_RECEIPT_DATE = Detail.RECEIPT_DATE.GetValueOrDefault();
            }
            //将汇总保存发出的操作语句进行改造
            var newStateCode = _executeSql.ReceivingUpdateReceiptDetail(Detail.RECEIPT_STATUS_SC, totalqty, Detail.RECEIPT_DATE.GetValueOrDefault(), Detail.FIRST_RECEIPT_DATE.Value, Detail.RECEIPT_ID, Detail.LINE_ID, Utility.GetLoginUser().UserID, chkRecOverQtyFlag, excessQty, overoption != null && overoption.VALUE == "Y");
            // Any result other than 1 from the line update is treated as failure and throws with
            // code IN000004.
            if (newStateCode != 1)
            {
                throw new BusinessException(C.R("Processor_DetailProcessor_000022"), "IN000004");
            }
        }

        public override int? GetAutoExecNextFlow()
        {
            var nextStep = new KeyValuePair<int, string>();
            // QC takes precedence over putaway. The chosen step runs automatically only when its
            // setting (SYS-10004 or SYS-10005) is Y.
            if (OrderProcess.IS_RECEIPT_QC == "Y")
            {
                nextStep = new KeyValuePair<int, string>(ReceiptStep.Qc, "SYS-10004");
            }
            else if (OrderProcess.IS_RECEIPT_PUTAWAY == "Y")
            {
                nextStep = new KeyValuePair<int, string>(ReceiptStep.Putaway, "SYS-10005");
            }
            // A default pair, with key 0 and a null value, means neither step is configured, and
            // null is returned.
            if (!nextStep.Equals(new KeyValuePair<int, string>()))
            {
                var setting = SysSetting.Get(nextStep.Value);
                if (setting?.VALUE == "Y")
                {
                    return nextStep.Key;
                }
            }
            return null;
        }
    }
}
