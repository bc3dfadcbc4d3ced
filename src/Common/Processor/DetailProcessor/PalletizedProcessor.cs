/*
 * Records the palletizing step of an inbound receipt line as receipt_detail_lpn rows, and on
 * cancel removes the rows not yet received. Callers pass row data through SetProcessData, or build
 * it with GenerateRDLByRule. GenerateRDLByRule splits the line's remaining quantity into pallets
 * and cases by the palletizing rule found for the SKU or owner, and sets IsNewPalletized. Process
 * then writes the rows through ProcessNew or ProcessOld and keeps them in Data. The update
 * overrides later read Data to add to or subtract from the line's palletized quantity and to
 * refresh line and order status.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.ServiceController.Validate;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using Quantum.SqlSugar.Utilities;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.DataStroage.DetailData;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    public class PalletizedProcessor : InboundDetailAbstractProcessor,IHasLocRelatedData, IAssignData<ReceiptDetailLpnEditDTO>
    {
        private GenerateLotAttribute<receipt_detail_lpn> _generateLotAttribute = null;

        /// <summary>
        /// Rows written or removed by the last Process or Cancel; UpdateDetailInfo sums their
        /// PALLETIZED_QTY.
        /// </summary>
        private List<receipt_detail_lpn> _data;
        /// <summary>
        /// Input rows for Process, set by SetProcessData; when null, Process builds one row with
        /// GenerateRDL.
        /// </summary>
        private List<ReceiptDetailLpnEditDTO> _dealData;
        private LocationRelatedData _locData = null;
        private LotAttributeInfo _lotInfo = null;

        /// <summary>
        /// Receipt line ids gathered by SetProcessData and passed to GetAllDetailStatus;
        /// RssetProcessLineIds empties the list.
        /// </summary>
        private List<decimal> lineIds = new List<decimal>();
        private receipt_detail _detail;
        /// <summary>
        /// Rows handed in by SetCancelProcessorData; Cancel drops those already received before
        /// removing the rest.
        /// </summary>
        private List<receipt_detail_lpn> _cancelData;

        private CacheOwnerInfo _cacheOwnerInfo;
        private CacheRuleInfo _cacheRuleInfo;

        /// <summary>
        /// Palletizing rule cached by the Rule property after its first lookup.
        /// </summary>
        private palletized_rule _rule;
        /// <summary>
        /// Cached quantities; zero means "not resolved yet", so a lookup that yields zero is
        /// repeated on the next read.
        /// </summary>
        private decimal _packQty = 0;
        private decimal _packCaseQty = 0;

        private ISkuPackService _skuPackService;

        /// <summary>Resolves a service from the work context.</summary>
        private T Resolve<T>() => _unity.Resolve<T>();

        /// <summary>
        /// The owner and rule caches and the pack service are resolved once here and shared by the
        /// rule and pack properties below.
        /// </summary>
        public PalletizedProcessor(IWmsWorkContext unity) : base(unity)
        {
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _cacheRuleInfo = unity.Resolve<CacheRuleInfo>();
            _skuPackService = unity.Resolve<ISkuPackService>();
        }

        private decimal excessQty;

        /// <summary>
        /// 是否在增加数量是通过LPN_ID、LotAttr01、RDL_UDF1组合，一致的进行累加数据(主要应用于发货终止后重新出库操作)
        /// </summary>
        public bool IsAppendQtyByLpn { get; set; }

        /// <summary>
        /// 是否为减少实操数量
        /// </summary>
        public bool IsDeduct { get; set; }

        /// <summary>
        /// 是否需要回写明细实操数量及入库时间，通过外部调用时设置
        /// </summary>
        public bool IsUpdateSourceDetail { get; set; }
        /// <summary>
        /// 是否以异步方式回写订单状态
        /// </summary>
        public bool IsAsyncUpdatePrce { get; set; }
        /// <summary>
        /// 是否使用新更新入庫状态的方式
        /// </summary>
        public bool IsNewUpdateStatus { get; set; }

        /// <summary>
        /// Chooses between ProcessNew and ProcessOld in Process; GenerateRDLByRule sets it to true.
        /// </summary>
        public bool IsNewPalletized { get; set; }

        public override string Description
        {
            get
            {
                return "码盘";
            }
        }

        public override int Step
        {
            get
            {
                return ReceiptStep.Palletized;
            }
        }

        public List<receipt_detail_lpn> Data
        {
            get
            {
                return _data;
            }

            private set
            {
                _data = value;
            }
        }
        /// <summary>
        /// True when any step in AllOrderProcess is the palletizing step; the value is computed on
        /// first read, and the setter can override it.
        /// </summary>
        public bool HasPalletizedFlow
        {
            get
            {
                if (!_hasPalletizedFlow.HasValue)
                {
                    _hasPalletizedFlow = AllOrderProcess.Any(n => n.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                }
                return _hasPalletizedFlow.Value;
            }set
            {
                _hasPalletizedFlow = value;
            }
        }


         private bool? _hasPalletizedFlow=null;

        /// <summary>
        /// Looks up the rule for the SKU first, using SKU_OWNER_ID or OWNER_ID when that is empty,
        /// then falls back to the owner's rule; stays null when neither has one, which CheckRule
        /// turns into an error.
        /// </summary>
        private palletized_rule Rule
        {
            get
            {
                if (_rule == null)
                {
                    var skuRule = _cacheOwnerInfo.GetSkuRule(string.IsNullOrEmpty(Detail.SKU_OWNER_ID)? Detail.OWNER_ID: Detail.SKU_OWNER_ID, Detail.SKU_ID);
                    if (skuRule != null && !string.IsNullOrWhiteSpace(skuRule.PALLETIZED_RULE_ID))
                    {
                        _rule = _cacheRuleInfo.GetPalletizedRule(skuRule.PALLETIZED_RULE_ID);
                    }
                    if (_rule == null)
                    {
                        var owner = _cacheOwnerInfo.GetOwner(Detail.OWNER_ID, false);
                        if (owner != null && !string.IsNullOrWhiteSpace(owner.PALLETIZED_RULE_ID))
                        {
                            _rule = _cacheRuleInfo.GetPalletizedRule(owner.PALLETIZED_RULE_ID);
                        }
                    }
                }
                return _rule;
            }
        }


        /// <summary>
        /// Maps the rule's mode to the pack level passed to GetPackDetailData: SkuCasePack gives
        /// "3", SkuUdf gives "1", and any other mode gives "4".
        /// </summary>
        private string PackLevel
        {
            get
            {
                switch (Rule.PALLETIZED_MODE_SC)
                {
                    case "SkuCasePack":
                        return "3";
                    case "SkuUdf":
                        return "1";
                    default:
                       return "4";
                }
            }
        }
        /// <summary>
        /// These flags compare PALLETIZED_FIELD_SC exactly, so only one of them can be true; each
        /// reads Rule and needs a non-null rule.
        /// </summary>
        private bool isGenerateLpnCaseId
        {
            get { return Rule.PALLETIZED_FIELD_SC.Equals("LPN_ID/CASE_ID"); }
        }
        private bool isGenerateCaseId
        {
            get { return Rule.PALLETIZED_FIELD_SC.Equals("CASE_ID"); }
        }
        private bool isGenerateLpnId
        {
            get { return Rule.PALLETIZED_FIELD_SC.Equals("LPN_ID"); }
        }

        /// <summary>
        /// With a SKU_UDF name in the rule, reads that property of the SKU's sku_udf record by
        /// reflection and parses it; a blank or unparsable value leaves the quantity at 0. Without
        /// one, reads the pack detail at PackLevel from the line's pack.
        /// </summary>
        private decimal PackQty
        {
            get
            {
                if (_packQty <= 0)
                {
                    if (!string.IsNullOrWhiteSpace(Rule.SKU_UDF))
                    {
                        var skuUdf = _cacheOwnerInfo.GetSkuUdf(string.IsNullOrEmpty(Detail.SKU_OWNER_ID) ? Detail.OWNER_ID : Detail.SKU_OWNER_ID, Detail.SKU_ID);
                        if (skuUdf!=null)
                        {
                            var skuUdfValue = typeof(sku_udf).GetProperty(Rule.SKU_UDF)?.GetValue(skuUdf);
                            if (skuUdfValue != null && !string.IsNullOrWhiteSpace(skuUdfValue.ToString().Trim()))
                            {
                                decimal.TryParse(Convert.ToString(skuUdfValue), out _packQty);
                            }
                        }
                    }
                    else
                    {
                        _skuPackService.Init(Detail.PACK_ID);
                        var packDetail = _skuPackService.GetPackDetailData(PackLevel);
                        _packQty = CommonMethod.GetDecValue(packDetail?.PACK_QTY);
                    }
                }
                return _packQty;
            }
        }
        /// <summary>
        /// Only for the LPN_ID/CASE_ID field at pack level "4": reads the level "3" pack detail
        /// from the pack service that PackQty initialised, so PackQty must be read first; in other
        /// cases it stays 0.
        /// </summary>
        private decimal PackCaseQty {
            get {
                if (isGenerateLpnCaseId && PackLevel == "4" && _packCaseQty <= 0)
                {
                    var packDetail = _skuPackService.GetPackDetailData("3");
                    _packCaseQty = CommonMethod.GetDecValue(packDetail?.PACK_QTY);
                }
                    return _packCaseQty;
                }
            }

        private void CheckRule()
        {
            if (Rule == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("PALLETIZED_RULE") + Quantum.FrameWorkCore.WebUI.C.R("IS_NOT_NULL"));
            }
        }

        protected override int GetProcessStatus()
        {
            // A null expected or palletized quantity counts as complete; otherwise the line is
            // still processing while palletized is below expected.
            if (Detail.PALLETIZED_QTY < Detail.EXPECTED_QTY && Detail.PALLETIZED_QTY != null && Detail.EXPECTED_QTY != null)
            {
                return ProcessStatus.Processing;
            }
            else
            {
                return ProcessStatus.Complete;
            }
        }

        /// <summary>
        /// A palletizing cancel (IsForward) takes the line back to the status its quantities give, as the receiving twin
        /// does (nothing palletized left: the arrival status); palletizing sets the step's status.
        /// </summary>
        protected override void UpdateDetailStatus()
        {
            if (IsForward)
            {
                Detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(Detail.RECEIPT_ID, Detail.LINE_ID, Unity, Detail, usedDetailParam: true);
                return;
            }
            base.UpdateDetailStatus();
        }

        /// <summary>
        /// Must be called before Cancel, which does nothing on a null or empty list.
        /// </summary>
        public void SetCancelProcessorData(List<receipt_detail_lpn> data)
        {
            _cancelData = data;
        }

        protected override void Process()
        {
            // IsNewPalletized is set by GenerateRDLByRule, so data built by rule takes the batch
            // path in ProcessNew.
            if (IsNewPalletized)
            {
                ProcessNew();
                return;
            }
            ProcessOld();
        }
        private void ProcessOld()
        {
            // Without caller data, one row for the line is built with GenerateRDL's defaults.
            if (_dealData == null)
            {
                _dealData = GenerateRDL();
            }

            CheckExist();

            CheckReceiptStatus();
            SetIsForward(false);
            var numGen = Resolve<NextNumGenService>();
            receipt receipt = Resolve<CrudRepository<receipt>>().GetByID(_dealData[0].RECEIPT_ID);
            CrudRepository<receipt_detail_lpn> repo = Resolve<CrudRepository<receipt_detail_lpn>>();
            CrudRepository<receipt_detail> detailRepo = Resolve<CrudRepository<receipt_detail>>();
            var palletizedRuleRepo = Resolve<CrudRepository<palletized_rule>>();
            var ownerRepo = Resolve<CrudRepository<owner>>();
            List<receipt_detail_lpn> rdlList = new List<receipt_detail_lpn>();
            // This check runs only after CheckExist and CheckReceiptStatus have passed; the step
            // must be part of the order's process flow.
            if (!HasPalletizedFlow)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000002"));
            }
            // The rule is looked up again for each input row, through the repositories and not the
            // cache used by the Rule property.
            foreach (var _lpnModel in _dealData)
            {
                palletized_rule palletizedRule = null;
                sku_rule skuRule = CacheMethod.GetSkuRule(Detail.SKU_OWNER_ID, Detail.SKU_ID, Unity);
                if (skuRule != null && !string.IsNullOrEmpty(skuRule.PALLETIZED_RULE_ID))
                {
                    palletizedRule = palletizedRuleRepo.GetByID(skuRule.PALLETIZED_RULE_ID);
                }
                if (palletizedRule == null)
                {
                    var Owner = ownerRepo.GetByID(Detail.OWNER_ID);
                    if (Owner != null && !string.IsNullOrEmpty(Owner.PALLETIZED_RULE_ID))
                    {
                        palletizedRule = palletizedRuleRepo.GetByID(Owner.PALLETIZED_RULE_ID);
                    }
                }
                receipt_detail_lpn receiptDetailLpn = new receipt_detail_lpn();
                // The row starts as a copy of the receipt line's fields, then takes the quantity,
                // ids, tally and UDF values from the input row.
                receiptDetailLpn = Detail.MapData<receipt_detail, receipt_detail_lpn>(receiptDetailLpn);
                receiptDetailLpn.WH_ID = CommonMethod.GetWhGid(Unity);
                receiptDetailLpn.RECEIPT_LINE_ID = _lpnModel.RECEIPT_LINE_ID ?? 0;
                receiptDetailLpn.PALLETIZED_QTY = _lpnModel.PALLETIZED_QTY;
                if (!CommonMethod.CheckIsNull(_lpnModel.LPN_ID))
                {
                    receiptDetailLpn.LPN_ID = _lpnModel.LPN_ID;
                }
                if (!CommonMethod.CheckIsNull(_lpnModel.CASE_ID))
                {
                    receiptDetailLpn.CASE_ID = _lpnModel.CASE_ID;
                }
                receiptDetailLpn.IS_RECEIVED = "N";
                receiptDetailLpn.MATCH_STATUS = 10;
                receiptDetailLpn.IS_ATTACHMENT = "N";
                receiptDetailLpn.IS_UPDATE_PALLET_QTY = "N";
                receiptDetailLpn.TALLY_GROUP_ID = _lpnModel.TALLY_GROUP_ID;
                receiptDetailLpn.TALLY_RULES_ID = _lpnModel.TALLY_RULES_ID;
                receiptDetailLpn.LOT_ATTR01 = _lpnModel.LOT_ATTR01;
                receiptDetailLpn.RDL_UDF1 = _lpnModel.RDL_UDF1;
                receiptDetailLpn.RDL_UDF3 = _lpnModel.RDL_UDF3;
                receiptDetailLpn.RDL_UDF4 = _lpnModel.RDL_UDF4;
                if (palletizedRule != null)
                {
                    // An empty PALLETIZED_FIELD_SC is treated as "N/A", which means no number is
                    // generated.
                    if (StringHelper.IsEmpty(palletizedRule.PALLETIZED_FIELD_SC))
                        palletizedRule.PALLETIZED_FIELD_SC = "N/A";

                    if (!palletizedRule.PALLETIZED_FIELD_SC.Equals("N/A"))
                    {
                        // The generated number fills CASE_ID when the field is CASE_ID. For a
                        // field other than CASE_ID and LPN_ID it fills OTHER_ID. In either case it
                        // is used only when the row's own value is empty.
                        string upperIdValue = numGen.GenNextNumStr(palletizedRule.PALLETIZED_FIELD_SC, null);
                        receiptDetailLpn.CASE_ID = CommonMethod.CheckIsNull(receiptDetailLpn.CASE_ID) ? (palletizedRule.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? upperIdValue : "") : receiptDetailLpn.CASE_ID;
                        receiptDetailLpn.OTHER_ID = CommonMethod.CheckIsNull(receiptDetailLpn.OTHER_ID) ? (!palletizedRule.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !palletizedRule.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? upperIdValue : "") : receiptDetailLpn.OTHER_ID;
                    }
                }
                receiptDetailLpn.IS_RECEIVED = "N";
                // Pack id, pack quantity and unit of measure fall back to the receipt line's
                // values when the row has none or a zero pack quantity.
                receiptDetailLpn.PACK_ID = string.IsNullOrEmpty(receiptDetailLpn.PACK_ID) ? this.Detail.PACK_ID : receiptDetailLpn.PACK_ID;
                receiptDetailLpn.PACK_QTY = receiptDetailLpn.PACK_QTY == null || receiptDetailLpn.PACK_QTY == 0 ? this.Detail.PACK_QTY : receiptDetailLpn.PACK_QTY;
                receiptDetailLpn.UOM_ID = string.IsNullOrEmpty(receiptDetailLpn.UOM_ID) ? this.Detail.UOM_ID : receiptDetailLpn.UOM_ID;
                if (DetailLot != null)
                {
                    // Lot values overwrite the row, with the row's LINE_ID carried into the lot
                    // copy so that it survives the overlay.
                    var detailLot = DetailLot.MapData<receipt_detail_lot, receipt_detail_lpn>(new receipt_detail_lpn());
                    detailLot.LINE_ID = receiptDetailLpn.LINE_ID;
                    receiptDetailLpn = detailLot.MapData<receipt_detail_lpn, receipt_detail_lpn>(receiptDetailLpn);
                }
                // These values are applied after the lot overlay so the input row's dates,
                // property and LOT_ATTR01 win over the lot's.
                receiptDetailLpn.PRODUCE_DATE = _lpnModel.PRODUCE_DATE;
                receiptDetailLpn.EXPIRE_DATE = _lpnModel.EXPIRE_DATE;
                receiptDetailLpn.SKU_PROPERTY = _lpnModel.SKU_PROPERTY;
                receiptDetailLpn.LOT_ATTR01 = _lpnModel.LOT_ATTR01;
                receiptDetailLpn.LOT_ATTR02 = null;
                receiptDetailLpn.ConvertNULL(true);
                receiptDetailLpn.AutoFillModelData(Unity, true);
                if (IsAppendQtyByLpn)
                {
                    // Append mode looks for an existing row with the same receipt, line, SKU, LPN,
                    // LOT_ATTR01 and RDL_UDF1. If found, that row is merged into; otherwise a new
                    // row is inserted.
                    receipt_detail_lpn updateRDL = repo.GetByQuery(x => x.RECEIPT_ID == _lpnModel.RECEIPT_ID && x.RECEIPT_LINE_ID == _lpnModel.RECEIPT_LINE_ID && x.SKU_ID == _lpnModel.SKU_ID && x.LPN_ID == _lpnModel.LPN_ID && x.LOT_ATTR01 == _lpnModel.LOT_ATTR01 && x.RDL_UDF1 == _lpnModel.RDL_UDF1).FirstOrDefault();
                    if (updateRDL != null)
                    {
                        updateRDL.TALLY_GROUP_ID = _lpnModel.TALLY_GROUP_ID;
                        updateRDL.TALLY_RULES_ID = _lpnModel.TALLY_RULES_ID;
                        updateRDL.LOT_ATTR01 = _lpnModel.LOT_ATTR01;
                        updateRDL.RDL_UDF1 = _lpnModel.RDL_UDF1;
                        updateRDL.PRODUCE_DATE = _lpnModel.PRODUCE_DATE;
                        updateRDL.EXPIRE_DATE = _lpnModel.EXPIRE_DATE;
                        updateRDL.RDL_UDF3 = _lpnModel.RDL_UDF3;
                        updateRDL.RDL_UDF4 = _lpnModel.RDL_UDF4;
                        // For example, an existing 10 and an incoming 4 give 14, or 6 when
                        // IsDeduct is set.
                        updateRDL.PALLETIZED_QTY = GetPalletizedQty(updateRDL.PALLETIZED_QTY, receiptDetailLpn.PALLETIZED_QTY);
                        CommonMethod.CheckQty(updateRDL);
                        // A merge that brings the quantity to zero deletes the row instead of
                        // keeping an empty one.
                        if (updateRDL.PALLETIZED_QTY == 0)
                        {
                            if (IsEnableUnitOfWorkWrap)
                            {
                                _unitofWorkWrap.Delete(updateRDL);
                            }
                            else
                            {
                                repo.Delete(updateRDL.RECEIPT_ID, updateRDL.LINE_ID);
                            }
                        }
                        else
                        {
                            repo.Update(updateRDL);
                        }
                    }
                    else
                    {
                        receiptDetailLpn.LINE_ID = numGen.GenNextNumStr("RECEIPT_DETAIL_LPN", null);

                        CommonMethod.CheckQty(receiptDetailLpn);
                        if (IsEnableUnitOfWorkWrap)
                        {
                            _unitofWorkWrap.Insert(receiptDetailLpn);
                        }
                        else
                        {
                            repo.Insert(receiptDetailLpn);
                        }
                    }

                }
                else
                {
                    receiptDetailLpn.LINE_ID = numGen.GenNextNumStr("RECEIPT_DETAIL_LPN", null);
                    CommonMethod.CheckQty(receiptDetailLpn);
                    if (IsEnableUnitOfWorkWrap)
                    {
                        _unitofWorkWrap.Insert(receiptDetailLpn);
                    }
                    else
                    {
                        repo.Insert(receiptDetailLpn);
                    }
                }
                // The new row is added even when an existing one was merged, so Data carries the
                // incoming amount. UpdateDetailInfo then adds that amount to the line once, and
                // not the merged total.
                rdlList.Add(receiptDetailLpn);
            }


            // One commit after the loop covers all inserts, updates and deletes of the batch.
            Commit(false);
            Data = rdlList;
        }
        private void ProcessNew()
        {
            CheckExist();

            CheckReceiptStatus();
           
            SetIsForward(false);
            if (!HasPalletizedFlow)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000002"));
            }
            // Unlike ProcessOld, the checks run before any data is built, and empty data is
            // rejected.
            if (_dealData == null)
            {
                _dealData = GenerateRDL();
            }
            if (_dealData == null || !_dealData.Any())
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("没有可码盘的数据"));
            }
            // Rows are mapped straight from the DTOs, so ids and quantities come only from the
            // input data, with no per-row rule lookup or number generation here.
            var detailLpns = WmsAutoMapper.Mapper.Map<List<ReceiptDetailLpnEditDTO>, List<receipt_detail_lpn>>(_dealData);
            if (IsEnableUnitOfWorkWrap)
            {
                _unitofWorkWrap.Insert(detailLpns);
            }
            else
            {
                _repo.BatchInsertAsync(detailLpns.ToArray()).GetAwaiter().GetResult();
            }
            // Each new row's LPN_ID also gets an lpn record with zero inventory before the commit.
            SaveLpns(detailLpns);
            Commit(false);
            Data = detailLpns;
        }


        public override void Cancel()
        {
            if (StringHelper.IsEmpty(_cancelData))
            {
                return;
            }
            // Marks the processor as deducting and forward, so UpdateDetailInfo subtracts the
            // removed quantities and UpdateDetailStatus recomputes the status from them.
            IsDeduct = true;
            SetIsForward(true);
            // Rows already received are kept and are not counted in Data.
            _cancelData = _cancelData.Where(w => w.IS_RECEIVED != "Y").ToList();
            if (_cancelData.Any())
            {
                _unitofWork.DataContext.receipt_detail_lpn.RemoveRange(_cancelData);
                Data = _cancelData;
            }
        }


        #region 发货


        /// <summary>
        /// 校验包装信息
        /// </summary>
        private void CheckPackQty()
        {
            // The second condition applies only with the LPN_ID/CASE_ID field; the message reports
            // both values so a missing pack level can be seen.
            if (PackQty <= 0 || ( isGenerateLpnCaseId && PackCaseQty <= 0))
            { 
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000161") + $"PackQty:{PackQty},PackCaseQty:{PackCaseQty}");
            }
        }

        /// <summary>
        /// Splits the line's remaining quantity into whole pallets (num) and the part left over
        /// (remainder), and moves a line below Palletized to PartPalletized or Palletized.
        /// </summary>
        private void CheckIsCanPalletized(out decimal num, out decimal remainder)
        {
            //除整数
            num = Math.Floor((CommonMethod.GetDecValue(Detail.EXPECTED_QTY) - CommonMethod.GetDecValue(Detail.PALLETIZED_QTY)) / PackQty);

            //取余
            remainder = (CommonMethod.GetDecValue(Detail.EXPECTED_QTY) - CommonMethod.GetDecValue(Detail.PALLETIZED_QTY)) % PackQty;

            // Only raises the status; a line already at or above Palletized keeps its status.
            if (Detail.RECEIPT_STATUS_SC < ReceiptStatus.Palletized)
            {
                Detail.RECEIPT_STATUS_SC = remainder != 0 ? ReceiptStatus.PartPalletized : ReceiptStatus.Palletized;
            }

            // For example, 105 remaining with PackQty 20 gives 5 pallets and 5 over. With
            // IS_HANDLE_MANTISSA "Y" that becomes 6 pallets and status Palletized. Otherwise the 5
            // stay unpalletized and remainder is reset to 0.
            if (Rule.IS_HANDLE_MANTISSA.Equals("Y") && remainder > 0)
            {
                num++;
                if (Detail.RECEIPT_STATUS_SC < ReceiptStatus.Palletized)
                {
                    Detail.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                }
            }
            else
            {
                remainder = 0;
            }

            // With fewer than one full pallet and no remainder handling, for example 15 remaining
            // with PackQty 20, nothing can be palletized and the line is rejected.
            if (num < 1)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000052") + " " + Detail.LINE_ID.ToString() + Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000162"));
            }
        }

        /// <summary>
        /// Returns null when no detail is set. Otherwise it validates the rule and pack quantities
        /// and builds the rows; setting IsNewPalletized makes a later Process insert them through
        /// ProcessNew.
        /// </summary>
        public List<ReceiptDetailLpnEditDTO> GenerateRDLByRule()
        {
            if (Detail == null)
            {
                return null;
            }
            CheckRule();
            CheckPackQty();

            IsNewPalletized = true;

            CheckIsCanPalletized(out decimal num, out decimal remainder);

            return CalculationPalletizedDatas(num, remainder);

        }

        /// <summary>
        /// Builds the pallet and case rows. It assigns LINE_IDs, then CASE_IDs or LPN_IDs, and for
        /// LPN_ID/CASE_ID one real LPN_ID per pallet.
        /// </summary>
        private List<ReceiptDetailLpnEditDTO> CalculationPalletizedDatas(decimal num,decimal remainder)
        {
            // totalNum and processNum track the quantity not yet given to a pallet; hasPackCaseQty
            // is the leftover that does not fill a whole case.
            var totalNum = Math.Floor(CommonMethod.GetDecValue(Detail.EXPECTED_QTY) - CommonMethod.GetDecValue(Detail.PALLETIZED_QTY));
   
            decimal hasPackCaseQty = 0;
            if (PackCaseQty > 0)
            {
                hasPackCaseQty = hasPackCaseQty =  CommonMethod.GetDecValue(totalNum) % PackCaseQty;
            }
            string upperIdValue = "PL01";

            List<ReceiptDetailLpnEditDTO> data = new List<ReceiptDetailLpnEditDTO>();
            var processNum = totalNum;
            // Dropping the first digit gives a zero-padded pallet key, "0000000000001" for the
            // first pallet, "0000000000002" for the next. It is stored as a temporary LPN_ID that
            // groups the case rows of one pallet.
            decimal customSecNumber = new decimal(10000000000001);
            for (int n = 1; n <= num; n++)
            {
                decimal packCaseNum = 0;
                // LPN_ID/CASE_ID mode makes one row per case. For example, 105 remaining, PackQty
                // 50, PackCaseQty 10, with mantissa handling, gives 3 pallets. The first two
                // pallets get 5 rows of 10. The last, where processNum 5 is at most PackQty, gets
                // floor(5/10)+1 = 1 row of hasPackCaseQty 5.
                if ( isGenerateLpnCaseId && PackCaseQty > 0)
                {
                    packCaseNum = Math.Floor(CommonMethod.GetDecValue(PackQty) / CommonMethod.GetDecValue(PackCaseQty));

                    if (processNum <= PackQty)
                    {
                        packCaseNum = Math.Floor(CommonMethod.GetDecValue(processNum) / CommonMethod.GetDecValue(PackCaseQty));

                        if (Rule.IS_HANDLE_MANTISSA.Equals("Y") && hasPackCaseQty > 0)
                        {
                            packCaseNum++;
                        }
                    }
                    for (int i = 1; i <= packCaseNum; i++)
                    {
                        data.AddRange(GenerateRDL(i == packCaseNum && processNum <= PackQty && hasPackCaseQty > 0?hasPackCaseQty:PackCaseQty, customSecNumber.ToString().Substring(1), null, null, null, upperIdValue));
                    }
                    // Moves on to the next pallet by taking one full pallet off the remaining
                    // quantity, e.g. 105 to 55 to 5.
                    if (totalNum > PackQty)
                    {
                        processNum = totalNum = totalNum - PackQty;
                    }
                    customSecNumber += 1;
                }
                else
                {
                    // Other modes make one row per pallet, each of PackQty, with the last one
                    // taking the remainder when there is one; e.g. 105 with PackQty 20 gives 5
                    // rows of 20 and 1 of 5.
                    data.AddRange(GenerateRDL(n == num && remainder > 0 ? remainder : PackQty, null,null,null,null, upperIdValue));
                }
            }
            int count = data.Count;
            // One batch of numbers, as many as there are rows, handed out in row order.
            var lineIds = NextNumGenService.GetInstance().GenNextNumStr("RECEIPT_DETAIL_LPN", count, null, CommonMethod.GetWh(_unity));
            data.ForEach(f =>
            {
                f.LINE_ID = lineIds.First();
                lineIds.RemoveAt(0);
            });
            // Both the CASE_ID and the LPN_ID/CASE_ID fields number cases; LPN_ID numbers each
            // row; other fields get no generated id here.
            var fieldValue = isGenerateLpnCaseId || isGenerateCaseId ? "CASE_ID" : isGenerateLpnId ? "LPN_ID" : "";
            //生成LPN_ID和CASE_ID
            if (!string.IsNullOrWhiteSpace(fieldValue))
            {
                var nowIds = NextNumGenService.GetInstance().GenNextNumStr(fieldValue, count, null, CommonMethod.GetWh(_unity));
                data.ForEach(f =>
                {
                    if (isGenerateLpnCaseId || isGenerateCaseId)
                        f.CASE_ID = nowIds.First();
                    if (isGenerateLpnId)
                        f.LPN_ID = nowIds.First();
                    nowIds.RemoveAt(0);
                });
            }

            if (isGenerateLpnCaseId && data.Any())
            {
                //LpnCaseId规则时生成GenerateLpnIdCount的数量的LPN_ID
                if (data.All(a => !string.IsNullOrWhiteSpace(a.LPN_ID)))
                {
                    // The temporary keys run from 1 to the pallet count, so the highest key, e.g.
                    // "0000000000003" giving 3, is the number of LPN_IDs to generate.
                    var maxId = data.Max(m => Convert.ToInt32(m.LPN_ID));
                    var meetLpnIdRules = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", maxId, null, CommonMethod.GetWh(_unity));

                    // Groups come in order of first appearance, so pallets get the generated ids
                    // in the same order, and every case row of a pallet shares one LPN_ID.
                    foreach (var lpn in data.GroupBy(g => g.LPN_ID))
                    {
                        var lpnId = meetLpnIdRules.First();
                        lpn.ToList().ForEach(f => f.LPN_ID = lpnId);

                        meetLpnIdRules.RemoveAt(0);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Creates an lpn record per row with zero inventory, status OK and active, through raw
        /// insert statements built with LPN_ID as the key column.
        /// </summary>
        private void SaveLpns(List<receipt_detail_lpn> detailLpns)
        {
            if (detailLpns == null)
            {
                return;
            }
            List<lpn> lpns = new List<lpn>();
            foreach (var item in detailLpns)
            {
                lpn tempLpn = new lpn() { LPN_ID = item.LPN_ID, INV_QTY = 0, STATUS = "OK", IS_ACTIVE = "Y" };
                tempLpn.AutoFillModelData(_unity, true);
                lpns.Add(tempLpn);
            }
            var sqls = CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr(_unitofWork.DataContext.Database.IsOracle(), lpns, true, null, new string[] { "LPN_ID" });
            if (IsEnableUnitOfWorkWrap)
            {
                sqls.ForEach(f => _unitofWorkWrap.ExecuteSqlRaw(f));
            }
            else
            {
                // Under Oracle without the unit-of-work wrapper, the generated text is split on
                // ';' so that each statement is executed on its own.
                if (_unitofWork.DataContext.Database.IsOracle())
                    sqls = sqls.SelectMany(s => s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).ToList();

                sqls.ForEach(f => _repo.ExecuteSqlCommand(f));
            }
        }
        #endregion 发货

        /// <summary>
        /// 生成码盘数据
        /// </summary>
        public List<ReceiptDetailLpnEditDTO> GenerateRDL(decimal? qty = null, string lpnId = null, string caseId = null, string locId = null, ReceivingSkuDTO receivingSkuDto = null, string lineId = null)
        {
            // Builds one row from the receipt line and its lot, then overrides quantity, LPN,
            // case, location and pack data only where a value is given; the list always has one
            // item, or is null without a detail.
            if (Detail == null)
            {
                return null;
            }
            ReceiptDetailLpnEditDTO rdl = _inboundfunction.GenerateReceiptDetailLpn(Detail, DetailLot, qty, lineId);
            if (qty != null)
            {
                rdl.PALLETIZED_QTY = qty.Value;
            }
            if (!string.IsNullOrEmpty(lpnId))
            {
                rdl.LPN_ID = lpnId;
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                rdl.CASE_ID = caseId;
            }
            if (!string.IsNullOrEmpty(locId))
            {
                rdl.LOC = locId;
            }
            if (receivingSkuDto == null)
            {
                receivingSkuDto = new ReceivingSkuDTO();
            }
            if (!string.IsNullOrEmpty(receivingSkuDto.PackId))
                rdl.PACK_ID = receivingSkuDto.PackId;
            if (!string.IsNullOrEmpty(receivingSkuDto.UomId))
                rdl.UOM_ID = receivingSkuDto.UomId;
            if (receivingSkuDto.PackQty > 0)
                rdl.PACK_QTY = receivingSkuDto.PackQty;
            return new List<ReceiptDetailLpnEditDTO> { rdl };
        }

        public void SetLocData(LocationRelatedData locData)
        {
            this._locData = locData;
        }

        public void SetLotAttributeInfo(LotAttributeInfo lotInfo)
        {
            _lotInfo = lotInfo;
            // Lot information without a Lot is dropped, so LotInfo is either null or has a Lot.
            if (_lotInfo != null && _lotInfo.Lot == null)
            {
                _lotInfo = null;
            }
        }

        public LotAttributeInfo LotInfo
        {
            get
            {
                return _lotInfo;
            }
        }

        protected override void UpdateDetailInfo()
        {
            if (IsUpdateSourceDetail)
            {
                // The line's receipt date becomes the latest received date among the processed
                // rows; the palletized quantity goes down on cancel or deduct, and up otherwise.
                Detail.RECEIPT_DATE = Data.Select(n => n.RECEIVED_DATE).Max();
                if (IsDeduct)
                {
                    Detail.PALLETIZED_QTY = Detail.PALLETIZED_QTY - Data.Sum(n => n.PALLETIZED_QTY);
                }
                else
                {
                    Detail.PALLETIZED_QTY = Detail.PALLETIZED_QTY + Data.Sum(n => n.PALLETIZED_QTY);
                }
            }
        }
        protected override void UpdateReceiptInfo()
        {
           
        }

        /// <summary>
        /// With IsNewUpdateStatus the base status update runs. Otherwise the receipt status is
        /// recomputed for the palletizing step, in a background task or inline.
        /// </summary>
        protected override void UpdateOrderStatus()
        {
            if (IsNewUpdateStatus)
            {
                base.UpdateOrderStatus();
                return;
            }

            string wh_gid = CommonMethod.GetWhGid(Unity);
            var wh = SCMRoleManageClinet.GetInstance().GetWHConfigByWHGID(wh_gid);

            if (IsAsyncUpdatePrce)
            {
                var task = new TaskContext();
                // Receipt id, user and session are read here on the calling thread and captured by
                // the task body.
                var receiptId = Detail.RECEIPT_ID;
                var loginUser = Utility.GetLoginUser();
                var sessionId = Utility.GetUserSessionID();
                // The status is updated on a background task, so this call returns before the
                // receipt status changes; the task works in its own scope's work context.
                new ScopedTask(() =>
                {
                    var taskUnity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                    taskUnity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>().UpdateReceiptStatus(receiptId, ReceiptStep.Palletized, true,
                        loginUser, sessionId, taskUnity);
                })
                    .Start();
            }
            else
            {
                _incommonmethod.UpdateReceiptStatus(Detail.RECEIPT_ID, ReceiptStep.Palletized, true,
                                       Utility.GetLoginUser(), Utility.GetUserSessionID(), Unity);
            }
        }
        public void UpdateReceiptInfo(decimal totalQty, receipt_detail detail)
        {
           
        }
        /// <summary>
        /// Without IsNewUpdateStatus no order process update is made.
        /// </summary>
        protected override void UpdateOrderProcess()
        {
            if (IsNewUpdateStatus)
            {
                base.UpdateOrderProcess();
            }
            
        }

        protected override List<int> GetAllDetailStatus()
        {
            return RelatedData.GetOtherDetailStatus(lineIds.ToArray());
        }

        public void UpdateDetailField(string tallyRulesId, string tallyGroupId)
        {
           
            Dictionary<string, string> updateFields = new Dictionary<string, string>();
            updateFields.Add("TALLY_RULES_ID", tallyRulesId);
            updateFields.Add("TALLY_GROUP_ID", tallyGroupId);
        }

        /// <summary>
        /// Owner setting ids for this processor; SYS-10030, SYS-10011 and SYS-10018 are read
        /// further down.
        /// </summary>
        protected override string[] GenerateSysIds()
        {
            return new string[] { "SYS-10007", "SYS-10030", "SYS-10011", "SYS-10018", "SYS-10047" };
        }

        public override void DoSomethingAftherReceipt()
        {
        }

        public void SetProcessData(List<ReceiptDetailLpnEditDTO> processData)
        {
           
            // Detail must already be set, since its LINE_ID is recorded.
            _dealData = processData;
            // The processed lines gather in lineIds until RssetProcessLineIds empties it.
            lineIds.Add(Detail.LINE_ID);
        }

        public void SetProcessData(receipt_detail detail, receipt receipt = null, bool isAutoCommit = true)
        {
            // Sets the line to work on and whether processing commits by itself.
            _detail = detail;
            SetIsAutoCommit(isAutoCommit);
        }

        private void CheckReceiptStatus()
        {
            var errorMsg = $"";
            // Unless IsProcessIgnoreStatus is set, a closed or cancelled order is rejected.
            // Order-level checks then run for non-deduct calls, and any failure there is rethrown
            // as a BusinessException with the same message.
            if (!IsProcessIgnoreStatus)
            {
                if (Order.RECEIPT_STATUS_SC == CommonStatus.Closed || Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000003"));
                }
                try
                {
                    if(!IsDeduct)
                        _inboundfunction.CheckReceiptStatus(_unity, Detail.RECEIPT_ID, Step, IsDeduct, AllOrderProcess);
                }
                catch (Exception ex)
                {
                    throw new BusinessException(ex.Message);
                }
            }

            if (IsForward)
            {
                return;
            }

            // A line at status 40 may be palletized only when the owner's SYS-10030 value is set
            // and not "N"; lines at 150 or 160 are always rejected.
            switch (Detail.RECEIPT_STATUS_SC)
            {
                case 40:
                    var setting = CacheOwnerInfo.GetOwnerWorkSetting(Detail.OWNER_ID, "SYS-10030");
                    if (setting == null || string.IsNullOrEmpty(setting.VALUE) || setting.VALUE == "N")
                    {
                        errorMsg += Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000004") + ";";
                    }
                    break;
                case 150:
                    errorMsg += Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000005") + ";";
                    break;
                case 160:
                    errorMsg += Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000006") + ";";
                    break;
            }
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new BusinessException(errorMsg);
            }
        }

        /// <summary>
        /// Append mode applies the change to the stored quantity. Otherwise the result is the
        /// change itself, negative when deducting, e.g. -4 for an incoming 4.
        /// </summary>
        private decimal GetPalletizedQty(decimal? oldPalletizedQty, decimal? newPalletizedQty)
        {
            decimal oldQty = oldPalletizedQty == null ? 0 : oldPalletizedQty.Value;
            decimal newQty = newPalletizedQty == null ? 0 : newPalletizedQty.Value;

            if (IsAppendQtyByLpn)
            {
                if (IsDeduct)
                {
                    return oldQty - newQty;
                }
                else
                {
                    return oldQty + newQty;
                }
            }

            if (IsDeduct)
            {
                return 0 - newQty;
            }
            else
            {
                return newQty;
            }
        }

        /// <summary>
        /// Uses the given time or now. When SYS-10011 has a value, it formats the time with that
        /// value as a format string and parses it back, e.g. "yyyy-MM-dd" drops the time of day; a
        /// format that cannot be parsed back raises a business error.
        /// </summary>
        private DateTime GetReceiptDate(DateTime? date)
        {
            DateTime currentTime = date == null ? DateTime.Now : date.Value;

            owner_work_setting ows = SysSetting.Get(Detail.OWNER_ID, "SYS-10011");
            if (!string.IsNullOrWhiteSpace(ows.VALUE))
            {
                try
                {
                    currentTime = Convert.ToDateTime(currentTime.ToString(ows.VALUE));
                }
                catch
                {
                    throw new BusinessException("SYS-10011" + Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000007"));
                }
            }
            return currentTime;
        }

        /// <summary>
        /// Only when a date is given, the option is on and SYS-10018 is "Y": compares dates without
        /// time and rejects a date earlier than today.
        /// </summary>
        private void CheckReceiptDate(DateTime? date)
        {
            if (date != null && Options.IsReceiptDateOverCurrentDate)
            {
                var setting = SysSetting.Get(Detail.OWNER_ID, "SYS-10018");
                if (setting != null && setting.VALUE == "Y")
                {
                    DateTime d = Convert.ToDateTime(date.GetDateTimeValue().ToString("yyyy-MM-dd"));
                    DateTime now = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    if (d < now)
                    {
                        throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000008"));
                    }
                }
            }
        }

        protected CacheReceiptInfo GenerateCacheReceiptInfo()
        {
            CacheReceiptInfo cacheReceiptInfo = new CacheReceiptInfo(Unity);
            cacheReceiptInfo.SetData(Order, null, null, Transport, Partner, Udf);
            return cacheReceiptInfo;
        }
        /// <summary>
        /// Empties the line ids collected by SetProcessData, so the next batch starts without them.
        /// </summary>
        public void RssetProcessLineIds()
        {
            lineIds = new List<decimal>();
        }
        protected override void UpdateQtyWithSql()
        {
            
        }
    }
}
