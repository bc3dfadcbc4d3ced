/*
 * Builds the receipt detail histories for an ASN receipt from cached receipt data. Init stores the
 * receive type, LPN, location and cache and initialises the pre-process, and GetProcessData must
 * come after it. GetProcessData runs the pre-process, builds histories from serial details, then
 * from scale (equipment) rows, and lets the processor build histories for the other SKUs from
 * their remaining quantity. The shared skuIds list tells that last step which SKUs the first two
 * already covered. The combined list is then checked and normalised for lot attribute 5 (a
 * year-week date code) and production date, given LPN, location and SKU property, and finally
 * given an expiry date from shelf-life days.
 */
#region 引用命名空间
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.IWMS7.Interface;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Base.Abstract;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.DataConvert;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
#endregion 引用命名空间

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public partial class ASNReceivingGenerateDataProcess : IDataProcessor<receipt_detail_history>, IGenerateReceiptDetailHistoryProcess
    {
        /// <summary>
        /// Work context handed in by the caller; the constructor resolves the repository from it.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Repository used only by SetRdhExpireDate to read shelf-life days from sku_rule, sku and
        /// sku_class.
        /// </summary>
        private CrudRepositoryBase _repo;
        #region 参数申明

        protected CacheReceiptRelatedDataExtension relatedDataExt;

        /// <summary>
        /// 收货相关的缓存数据
        /// </summary>
        protected CacheReceiptRelatedData relatedData;

        private string receiptId = null;

        /// <summary>
        /// 收货类型
        /// </summary>
        private string receiveType;
        /// <summary>
        /// 托盘条码
        /// </summary>
        private string lpnId;
        /// <summary>
        /// 库位条码
        /// </summary>
        private string loc;
        /// <summary>
        /// 复合器
        /// </summary>
        private ReceivingProcessor processor;

        /// <summary>
        /// SKU ids already covered by the serial and scale paths; GetProcessData resets it, and the
        /// fallback loop skips every detail whose SKU is listed.
        /// </summary>
        private List<string> skuIds;

        /// <summary>
        /// Serial numbers taken from scale-generated histories before those histories are grouped,
        /// since grouping drops SERIAL_NO.
        /// </summary>
        private List<string> serialNos;

        /// <summary>
        /// Pre-process that Init configures and GetProcessData runs before any history is built.
        /// </summary>
        private ASNReceivingPreProcess preProcess;

        /// <summary>
        /// Keeps the processor and pre-process supplied by the caller and resolves the repository
        /// once, so all later calls share them.
        /// </summary>
        public ASNReceivingGenerateDataProcess(IWmsWorkContext unity, ReceivingProcessor processor, ASNReceivingPreProcess preProcess)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            this.processor = processor;
            this.preProcess = preProcess;
        }

        #endregion 参数申明

        #region 初始化参数

        /// <summary>
        /// Must be called before GetProcessData, because every generation step reads
        /// relatedDataExt, receiveType, lpnId and loc set here.
        /// </summary>
        public void Init(string receiptId, string _receiveType, string _lpnId, string _loc,  CacheReceiptRelatedDataExtension _relatedDataExt, List<string> _skuIds, List<string> _caseId)
        {
            this.receiveType = _receiveType;
            //如果是只收lpn,则_lpn需要置为null,因为收货中会用到占用或创建lpn的的方法，入参为null表示不更新或重新生成LPN
            //如果是收lpn+case 则为有值
            this.lpnId = _lpnId;

            this.loc = _loc;

            this.relatedDataExt = _relatedDataExt;

            // A fresh list per Init keeps serial numbers from a previous run out of this one.
            serialNos = new List<string>();
            // Passes the same receive type, SKUs, LPN, cases and cache to the pre-process that
            // GetProcessData later runs.
            preProcess.Init(_receiveType, _skuIds, _lpnId, _caseId, _relatedDataExt);
        }

        #endregion 初始化参数

        #region 生成收货履历
        /// <summary>
        /// Step order matters: the serial and scale steps must fill skuIds before the fallback
        /// loop, the DC check must normalise LOT_ATTR05 and PRODUCE_DATE before SetRdhDetails
        /// derives one from the other, and expiry is computed last because it needs PRODUCE_DATE.
        /// </summary>
        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Runs before anything is read from relatedDataExt, so the details used below are
            // whatever state the pre-process leaves.
            preProcess.CustomerExecute();
            // Reset here, not in Init, so each call starts with no SKUs marked as handled.
            skuIds = new List<string>();
            var retList = new List<ReceiptDetailHistoryEditDTO>();
            //序列号：根据收货明细生成的每笔库存关联一条序列号生成收货履历
            retList.AddRange(GenerateHistoryBySerial());
            //秤台：根据秤台生成收货履历
            retList.AddRange(GenerateHistoryByEquipment());

            // Details whose SKU was already handled by serial or scale data are skipped so they do
            // not get a second history.
            foreach (var itemDetail in relatedDataExt.GetDetails().Where(c => !skuIds.Contains(c.SKU_ID)))
            {
                // The quantity passed is the gap GetDecReduce gives between expected and received
                // quantity for that line.
                retList.AddRange(processor.GenerateRDH(itemDetail, CommonMethod.GetDecReduce(itemDetail.EXPECTED_QTY, itemDetail.RECEIVED_QTY)));
            }
            //校验批属性5
            CheckeRdhLotAttr05(retList);
            // Runs after the DC check, so records reaching it already have a normalised LOT_ATTR05
            // and matching production date where one was given.
            SetRdhDetails(retList);
            //对无效期的收货履历设置有效期
            SetRdhExpireDate(retList);
            // Returns histories only; nothing is written here, and Exceute does nothing with its
            // data.
            return retList;
        }

        /// <summary>Message keys of this process: their texts are shown nowhere, so each key is its name (C.R returns the key).</summary>
        private const string Desc16 = nameof(Desc16), Desc17 = nameof(Desc17), Desc21 = nameof(Desc21), R16 = nameof(R16);

        /// <summary>Keeps the serial numbers the weighing data gave to the histories (serialNos, cleared in Init).</summary>
        private void SetSerialDetail(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            serialNos.AddRange(rdhs.Select(c => c.SERIAL_NO));
        }

        /// <summary>
        /// Splits the scale quantity over receipt details SKU by SKU: serial SKUs get one history
        /// per scale row used, others are split across scale rows only when some detail lacks an
        /// LPN or case id, depending on receiveType.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateHistoryByEquipment()
        {
            var result = new List<ReceiptDetailHistoryEditDTO>();
            // No scale rows means an empty result and no SKUs added to skuIds, so all details fall
            // through to the other paths.
            if (relatedDataExt.GetEquipmentDetails() == null || relatedDataExt.GetEquipmentDetails().Count == 0)
            {
                return result;
            }
            // SKU rules decide per SKU whether the serial branch below applies (IS_SERIAL "Y"); a
            // SKU with no rule takes the non-serial branch.
            var skuRuleList = relatedDataExt.GetSkuRule();
            // Mapped list built before the loops change TOTAL_PACKAGE; it only supplies the
            // EQUIPMENT_UDF1 values added to skuIds at the end.
            var tempEquipmentDetails = AutoMapperTool.Map<List<receipt_equipment_detail>, List<ReceiptEquipmentDetailEditDTO>>(
                    relatedDataExt.GetEquipmentDetails(), new List<ReceiptEquipmentDetailEditDTO>());
            // Scale rows are matched to a SKU through EQUIPMENT_UDF1, so details are grouped by
            // SKU_ID first.
            var skuGroup = relatedDataExt.GetDetails().GroupBy(n => n.SKU_ID);
            foreach (var itemKey in skuGroup)
            {
                if (skuRuleList.FirstOrDefault(x => x.SKU_ID == itemKey.Key)?.IS_SERIAL == "Y")
                {
                    #region 序列号+称台 生成数据
                    foreach (var item_detail in itemKey)
                    {
                        // Remaining quantity for this line; a line already fully received is
                        // skipped.
                        decimal total_qty = CommonMethod.GetDecReduce(item_detail.EXPECTED_QTY, item_detail.RECEIVED_QTY);
                        if (total_qty == 0) { continue; }
                        // Only scale rows for this SKU that still have packages left can be drawn
                        // from.
                        var item_equipments = relatedDataExt.GetEquipmentDetails()
                            .Where(c => c.EQUIPMENT_UDF1 == item_detail.SKU_ID && c.TOTAL_PACKAGE > 0).ToList();
                        if (!item_equipments.IsEmpty())
                        {
                            // A detail with an LPN only takes scale rows whose EQUIPMENT_UDF7
                            // equals it; a detail with a case id also needs EQUIPMENT_UDF3 to
                            // match.
                            if (!CommonMethod.CheckIsNull(item_detail.LPN_ID))
                            {
                                item_equipments = item_equipments
                                    .Where(w => w.EQUIPMENT_UDF7 != null && w.EQUIPMENT_UDF7 == item_detail.LPN_ID).ToList();
                            }
                            if (!CommonMethod.CheckIsNull(item_detail.CASE_ID))
                            {
                                item_equipments = item_equipments
                                    .Where(w => w.EQUIPMENT_UDF3 != null && w.EQUIPMENT_UDF3 == item_detail.CASE_ID).ToList();
                            }
                            // Greedy draw over the scale rows in order: with 10 remaining and rows
                            // of 6 and 8, the first gives 6 (row left at 0), the second 4 (row
                            // left at 4), giving two histories.
                            foreach (var item_equi in item_equipments)
                            {
                                if (total_qty == 0) { break; }
                                // TOTAL_PACKAGE is decreased on the row object itself, so the
                                // amount taken is no longer available to later draws on that
                                // object.
                                var tmpQty = Math.Min(total_qty, item_equi.TOTAL_PACKAGE.Value);
                                item_equi.TOTAL_PACKAGE = CommonMethod.GetDecReduce(item_equi.TOTAL_PACKAGE, tmpQty);
                                total_qty = CommonMethod.GetDecReduce(total_qty, tmpQty);
                                var rdhFirst = processor.GenerateRDH(item_detail, tmpQty).FirstOrDefault();
                                FullReceiptHistoryDTO(rdhFirst, item_equi);
                                result.Add(rdhFirst);
                            }
                        }
                    }
                    #endregion 序列号+称台 生成数据
                }
                else
                {
                    #region 称台 生成数据
                    // Only lines with quantity still to receive take part in the non-serial split.
                    var itemDetail = itemKey.Where(x => (x.EXPECTED_QTY - x.RECEIVED_QTY) > 0).ToList();
                    var item_equipments = relatedDataExt.GetEquipmentDetails()
                        .Where(x => x.EQUIPMENT_UDF1 == itemKey.Key && x.TOTAL_PACKAGE > 0).ToList();
                    var rdhTmp = new List<ReceiptDetailHistoryEditDTO>();
                    // For "lpn" receiving the LPN decides: if any detail of the SKU lacks an
                    // LPN_ID the scale rows are split over the lines, otherwise the processor
                    // builds histories from the lines alone; other types use CASE_ID the same way.
                    if (receiveType == "lpn")
                    {
                        rdhTmp = itemKey.Any(x => CommonMethod.CheckIsNull(x.LPN_ID))
                            ? GenerateReceiptHistory(itemDetail, item_equipments)
                            : processor.GenerateRDH(itemDetail);
                    }
                    else
                    {
                        rdhTmp = itemKey.Any(x => CommonMethod.CheckIsNull(x.CASE_ID))
                            ? GenerateReceiptHistory(itemDetail, item_equipments)
                            : processor.GenerateRDH(itemDetail);
                    }
                    result.AddRange(rdhTmp);
                    #endregion 称台 生成数据



                }
            }
            // Serial numbers must be saved now, because the grouping below does not keep
            // SERIAL_NO.
            if (result.Count > 0)
            {
                if (result.Any(c => !string.IsNullOrEmpty(c.SERIAL_NO)))
                {
                    SetSerialDetail(result.Where(c => !string.IsNullOrEmpty(c.SERIAL_NO)).ToList());
                }
            }
            // Merges histories with equal keys into one record summing RECEIVED_QTY, e.g. two rows
            // of 4 and 6 for the same line, LPN, case and lot values become one of 10; pack fields
            // come from the first row and fields outside the key are left unset.
            result = result.GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID, g.OWNER_ID, g.SKU_ID, g.SKU_NAME, g.LPN_ID, g.CASE_ID, g.EXTERNAL_LOT, g.PRODUCE_DATE, g.LOT_ATTR05, g.LOT_ATTR06 })
               .Select(s => new ReceiptDetailHistoryEditDTO()
               {
                   RECEIPT_ID = s.Key.RECEIPT_ID,
                   RECEIPT_LINE_ID = s.Key.RECEIPT_LINE_ID,
                   OWNER_ID = s.Key.OWNER_ID,
                   SKU_ID = s.Key.SKU_ID,
                   SKU_NAME = s.Key.SKU_NAME,
                   LPN_ID = s.Key.LPN_ID,
                   CASE_ID = s.Key.CASE_ID,
                   EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                   PRODUCE_DATE = s.Key.PRODUCE_DATE,
                   LOT_ATTR05 = s.Key.LOT_ATTR05,
                   LOT_ATTR06 = s.Key.LOT_ATTR06,
                   RECEIVED_QTY = s.Sum(a => a.RECEIVED_QTY),
                   PACK_ID = s.First().PACK_ID,
                   UOM_ID = s.First().UOM_ID,
                   EA_UOM_ID = s.First().EA_UOM_ID,
                   PACK_QTY = s.First().PACK_QTY
               }).ToList();
            // Marks every SKU present in the scale data as handled, even those that produced no
            // history, so the fallback loop skips them.
            skuIds.AddRange(tempEquipmentDetails.Select(c => c.EQUIPMENT_UDF1).Distinct().ToList());
            return result;
        }


        /// <summary>
        /// Splits each detail's remaining quantity over the given scale rows in list order,
        /// decreasing TOTAL_PACKAGE on the rows as it goes.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateReceiptHistory(List<receipt_detail> details, List<receipt_equipment_detail> equipmentDetails)
        {
            var itemDetail = details;
            var retList = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item_detail in itemDetail)
            {
                // Re-filtered per detail, so rows drained by an earlier detail drop out: rows of 5
                // and 5 with lines needing 3 and 4 give 3 from row one, then 2 from row one and 2
                // from row two.
                var equipmentDetailList = equipmentDetails
                  .Where(x => x.TOTAL_PACKAGE > 0).ToList();
                // Unlike the serial branch there is no skip for zero; the inner loop simply breaks
                // at once.
                decimal total_qty = CommonMethod.GetDecReduce(item_detail.EXPECTED_QTY, item_detail.RECEIVED_QTY);
                foreach (var item_equi in equipmentDetailList)
                {
                    if (total_qty == 0) { break; }
                    var tmpQty = Math.Min(total_qty, item_equi.TOTAL_PACKAGE.Value);
                    item_equi.TOTAL_PACKAGE = CommonMethod.GetDecReduce(item_equi.TOTAL_PACKAGE, tmpQty);
                    total_qty = CommonMethod.GetDecReduce(total_qty, tmpQty);
                    var rdhFirst = processor.GenerateRDH(item_detail, tmpQty).FirstOrDefault();
                    FullReceiptHistoryDTO(rdhFirst, item_equi);
                    retList.Add(rdhFirst);
                }
            }
            return retList;
        }

        /// <summary>
        /// Copies scale-row values onto a generated history; fields the row leaves empty keep the
        /// processor's values, except CASE_ID and EXTERNAL_LOT, which are always overwritten.
        /// </summary>
        private void FullReceiptHistoryDTO(ReceiptDetailHistoryEditDTO rdhFirst, receipt_equipment_detail item_equi)
        {
            List<sku_rule> skuRule = relatedDataExt.GetSkuRule();
            // EQUIPMENT_UDF2 replaces the SKU name only when it is non-empty.
            rdhFirst.SKU_NAME = !string.IsNullOrEmpty(item_equi.EQUIPMENT_UDF2) ? item_equi.EQUIPMENT_UDF2 : rdhFirst.SKU_NAME;
            rdhFirst.CASE_ID = item_equi.EQUIPMENT_UDF3;
            rdhFirst.EXTERNAL_LOT = item_equi.EQUIPMENT_UDF10;
            // An empty EQUIPMENT_UDF7 keeps the LPN the processor assigned.
            rdhFirst.LPN_ID = CommonMethod.CheckIsNull(item_equi.EQUIPMENT_UDF7) ? rdhFirst.LPN_ID : item_equi.EQUIPMENT_UDF7;
            // Only SKUs whose rule has IS_SERIAL "Y" take a serial number from EQUIPMENT_UDF8.
            if (skuRule.FirstOrDefault(x => x.SKU_ID == rdhFirst.SKU_ID)?.IS_SERIAL == "Y")
            {
                rdhFirst.SERIAL_NO = item_equi.EQUIPMENT_UDF8;
            }
            //设备未传批次属性5时，保留原有的批次属性5，不做覆盖
            rdhFirst.LOT_ATTR05 = !string.IsNullOrEmpty(item_equi.EQUIPMENT_UDF5) ? item_equi.EQUIPMENT_UDF5 : rdhFirst.LOT_ATTR05;
            // Lot attribute 6 follows the same rule as attribute 5: a non-empty EQUIPMENT_UDF6
            // replaces it, an empty one keeps it.
            rdhFirst.LOT_ATTR06 = !string.IsNullOrEmpty(item_equi.EQUIPMENT_UDF6) ? item_equi.EQUIPMENT_UDF6 : rdhFirst.LOT_ATTR06;
        }

        #region 根据序列号生成收货履历
        /// <summary>
        /// 根据序列号生成收货履历
        /// </summary>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateHistoryBySerial()
        {
            var retLst = new List<ReceiptDetailHistoryEditDTO>();
            // Without serial details nothing is generated and skuIds is not touched.
            if (relatedDataExt.GetSerialDetails() == null || relatedDataExt.GetSerialDetails().Count == 0)
            {
                return retLst;
            }
            // Every detail gets a history whose quantity is the count of serial details on its
            // line, so a line with 3 serials gets quantity 3 and one with none is passed 0.
            foreach (var item in relatedDataExt.GetDetails())
            {
                // Serial details are matched to lines by RECEIPT_LINE_ID against LINE_ID.
                int total = Convert.ToInt32(relatedDataExt.GetSerialDetails()
                    .Where(c => c.RECEIPT_LINE_ID == item.LINE_ID).ToList().Count);
                retLst.AddRange(processor.GenerateRDH(item, total));
            }
            // SKUs found in the serial details are marked handled so the fallback loop skips them.
            skuIds.AddRange(relatedDataExt.GetSerialDetails().Select(c => c.SKU_ID).Distinct().ToList());
            return retLst;
        }
        #endregion 根据序列号生成收货履历

        public void Exceute(List<receipt_detail_history> data)
        { }

        #region 私有方法

        /// <summary>
        /// 设置输入库位、收货类型、批属性
        /// </summary>
        /// <param name="rdhs"></param>
        private void SetRdhDetails(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            // Applies per-record settings after the DC check, on the histories from every path.
            foreach (var detailHistory in rdhs)
            {
                // Only "lpn_case" receiving overwrites each history's LPN with the one given to
                // Init.
                if (receiveType == "lpn_case")
                {
                    detailHistory.LPN_ID = lpnId;
                }
                detailHistory.LOC = loc;
                // SKU property comes from the lot detail with the same line id, or stays null when
                // none matches.
                detailHistory.SKU_PROPERTY = relatedDataExt.GetLotDetails()
                    .FirstOrDefault(c => c.LINE_ID == detailHistory.RECEIPT_LINE_ID)?.SKU_PROPERTY;
                SetRdhLotAttr05(detailHistory);
                SetRdhProduceDate(detailHistory);
            }
        }

        /// <summary>
        /// 生产日期为空时,由批属性5(DC)换算生产日期
        /// </summary>
        /// <param name="detailHistory"></param>
        private void SetRdhLotAttr05(ReceiptDetailHistoryEditDTO detailHistory)
        {
            // Fills a missing production date from the DC; records with a DC have already passed
            // CheckeRdhLotAttr05, which ran TryParse on the same completed string.
            if (detailHistory.PRODUCE_DATE == null && !string.IsNullOrEmpty(detailHistory.LOT_ATTR05))
            {
                // DateTime.Parse throws on a string it cannot read, which would stop the whole
                // generation.
                detailHistory.PRODUCE_DATE = DateTime.Parse(CompletionProduceDate(detailHistory.LOT_ATTR05));
            }
        }

        /// <summary>
        /// 如果批属性5为空,没有传入DC,由生产日期自动计算DC
        /// </summary>
        /// <param name="detailHistory"></param>
        private void SetRdhProduceDate(ReceiptDetailHistoryEditDTO detailHistory)
        {
            // The reverse case: a production date with no DC yields a DC built from year and week.
            if (detailHistory.PRODUCE_DATE != null && string.IsNullOrEmpty(detailHistory.LOT_ATTR05))
            {
                var pDate = Convert.ToDateTime(detailHistory.PRODUCE_DATE);
                // Weeks use CalendarWeekRule.FirstFourDayWeek with Sunday as the first day, the
                // same rule as ConvertProduceDateToDC.
                var dc = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(pDate, CalendarWeekRule.FirstFourDayWeek,
                    DayOfWeek.Sunday);
                // Last two digits of the calendar year plus a two-digit week, e.g. a year ending
                // 23 in week 5 gives "2305".
                detailHistory.LOT_ATTR05 = (pDate.Year.ToString()).Substring(2, 2) + dc.ToString("D2");
            }
        }

        /// <summary>
        /// 设置有效期
        /// </summary>
        /// <param name="rdhList"></param>
        private void SetRdhExpireDate(List<ReceiptDetailHistoryEditDTO> rdhList)
        {
            // Null or empty input is a no-op.
            if (rdhList == null || rdhList.Count() == 0)
            {
                return;
            }
            // Only records with a real production date and no expiry date are changed; an existing
            // expiry date is kept.
            var filterRdhs = rdhList
                .Where(h => h.PRODUCE_DATE != null && h.PRODUCE_DATE != DateTime.MinValue &&
                     (h.EXPIRE_DATE == null || h.EXPIRE_DATE == DateTime.MinValue));
            if (filterRdhs.Count() == 0)
            {
                return;
            }

            // Distinct SKU/owner pairs bound the repository queries below.
            var skuOwners = filterRdhs.Select(h => new { h.SKU_ID, h.OWNER_ID }).Distinct().ToList();
            //生成数据查询sku效期 (料号，库存类型)
            var skuIds = skuOwners.Select(h => h.SKU_ID).Distinct();
            var ownerIds = skuOwners.Select(h => h.OWNER_ID).Distinct();
            // SKU rule shelf-life days keyed "SKU_OWNER"; ToDictionary throws if two rules share
            // the same SKU and owner.
            Func<Dictionary<string, decimal>> getSkuRuleFunc = () =>
            {
                return _repo.GetList<sku_rule>(c => skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID))
                    .Where(w => w.SHELF_LIFE_DAYS != null)
                    .Select(r => new { r.SKU_ID, r.OWNER_ID, r.SHELF_LIFE_DAYS })
                    .ToDictionary(k => k.SKU_ID + "_" + k.OWNER_ID, v => v.SHELF_LIFE_DAYS.Value);
            };

            // Fallback: SC_UDF6 of the SKU's class read as days, keeping only values above zero;
            // an empty SKU or class result gives an empty dictionary.
            Func<Dictionary<string, decimal>> getSkuClassFunc = () =>
            {
                var skuClassList = _repo.GetList<sku>(c => skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID))
                    .Select(s => new {s.OWNER_ID, s.SKU_CLASS_ID, s.SKU_ID }).ToList();
                if (skuClassList.IsEmpty()) { return new Dictionary<string, decimal>(); }
                var skuClassTemp = skuClassList.Select(t => t.SKU_CLASS_ID).ToList();
                //获取效期
                var sku_class_rule = _repo.GetList<sku_class>(e => skuClassTemp.Contains(e.SKU_CLASS_ID))
                    .Select(st => new { st.SKU_CLASS_ID, st.SC_UDF6 }).ToList();
                if (sku_class_rule.IsEmpty()) { return new Dictionary<string, decimal>(); }
                // Joins SKUs to their class rows on SKU_CLASS_ID to pair each SKU/owner with its
                // class value.
                var result = skuClassList.Join(sku_class_rule, sku => sku.SKU_CLASS_ID, skuClass => skuClass.SKU_CLASS_ID,
                   (sku, skuClass) => new { sku.SKU_ID, sku.OWNER_ID, skuClass.SC_UDF6 }).ToList();
                // Keys are "SKU_OWNER"; two SKUs with the same key make ToDictionary throw.
                return result.Where(r => r.SC_UDF6.ToDecimal() > 0)
                        .ToDictionary(k => k.SKU_ID + "_" + k.OWNER_ID, v => v.SC_UDF6.ToDecimal());
            };
            //存储料号效期信息 (料号_库存类型)
            var skuRuleShelfLifeDays = new Lazy<Dictionary<string, decimal>>(getSkuRuleFunc);
            //存储料号类型效期信息 (料号_库存类型)
            var skuClassShelfLifeDays = new Lazy<Dictionary<string, decimal>>(getSkuClassFunc);
            // Both dictionaries are Lazy, so the class queries run only when some record's key is
            // missing from the rule dictionary.
            Func<ReceiptDetailHistoryEditDTO, DateTime?> calculateExpireDate = (h) =>
            {
                var key = h.SKU_ID + "_" + h.OWNER_ID;
                decimal? days = null;
                // The SKU rule takes priority over the class value for the same key.
                if (skuRuleShelfLifeDays.Value.ContainsKey(key))
                {
                    days = skuRuleShelfLifeDays.Value[key];
                }
                else if (skuClassShelfLifeDays.Value.ContainsKey(key))
                {
                    days = skuClassShelfLifeDays.Value[key];
                }
                if (days != null)
                {
                    // Expiry is production date plus shelf-life days, e.g. production date plus
                    // 365 days; with no value in either source EXPIRE_DATE becomes null.
                    return h.PRODUCE_DATE.Value.AddDays((double)days.Value);
                }
                return null;
            };
            // filterRdhs is a deferred query, so it is evaluated again here over the same list.
            filterRdhs
                .ForEach(h => h.EXPIRE_DATE = calculateExpireDate(h));
        }

        /// <summary>
        /// 校验传入的批属性5是否有效.如果无效,则抛错误
        /// </summary>
        /// <param name="rdhs"></param>
        private void CheckeRdhLotAttr05(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            // Records with an empty DC are left as they are; any other DC must complete to a
            // parseable date or the whole call fails with Desc17.
            foreach (var detailHistory in rdhs)
            {
                if (!string.IsNullOrEmpty(detailHistory.LOT_ATTR05))
                {
                    DateTime lot_attr05Date = DateTime.MinValue;
                    // The parse only validates; ConvertDCAndProductDate then normalises both
                    // values.
                    if (!DateTime.TryParse(CompletionProduceDate(detailHistory.LOT_ATTR05), out lot_attr05Date))
                    {
                        throw new BusinessException(C.R(Desc17));
                    }
                    //批属性5 ,DC和生产日期的转换
                    ConvertDCAndProductDate(detailHistory);
                }
            }
        }

        /// <summary>
        ///批属性5 与生产日期的双向转换
        /// </summary>
        /// <param name="detailHistory"></param>
        public void ConvertDCAndProductDate(ReceiptDetailHistoryEditDTO detailHistory)
        {
            // Reconciles lot attribute 5 and production date on one record and throws
            // BusinessException when they cannot be parsed, disagree, or the DC lies in the
            // future.
            if (detailHistory == null)
            {
                return;
            }
            // Both flags are captured once at the start, so the branches below follow the record's
            // original state even after one of them fills PRODUCE_DATE.
            bool produce_dateIsNull = detailHistory.PRODUCE_DATE == null;
            bool lot_attr05IsNull = string.IsNullOrEmpty(detailHistory.LOT_ATTR05) ? true : false;
            //两个都为空,直接返回
            if (produce_dateIsNull == true && lot_attr05IsNull == true)
            {
                return;
            }
            //有批属性5,而且长度为4,用DC覆盖生产日期
            if (!produce_dateIsNull && !lot_attr05IsNull && detailHistory.LOT_ATTR05.Length == 4)
            {
                // With both values present and a 4-character DC, the DC-derived date replaces the
                // production date; the else-if branch then rebuilds the DC from it.
                DateTime produce_dateDC = DateTime.MinValue;
                if (!DateTime.TryParse(CompletionProduceDate(detailHistory.LOT_ATTR05), out produce_dateDC))
                {
                    throw new BusinessException(C.R(Desc16));
                }
                detailHistory.PRODUCE_DATE = produce_dateDC;
            }

            //生产日期为空,批属性5不为空
            if (produce_dateIsNull == true && lot_attr05IsNull == false)
            {
                // Production date missing but DC given: the completed DC must parse, else Desc16
                // is thrown.
                DateTime produce_dateTmp = DateTime.MinValue;
                if (!DateTime.TryParse(CompletionProduceDate(detailHistory?.LOT_ATTR05), out produce_dateTmp))
                {
                    throw new BusinessException(C.R(Desc16));
                }

                // A parse result of DateTime.MinValue does not replace the production date.
                if (produce_dateTmp != DateTime.MinValue)
                {
                    detailHistory.PRODUCE_DATE = produce_dateTmp;
                }

                //批属性5不为空且长度为4,用生产日期换算DC
                if (detailHistory.LOT_ATTR05.Length == 4)
                {
                    // A 4-character DC must equal the DC recomputed from the date it produced;
                    // otherwise Desc21 is thrown with the DC, the year before the production date,
                    // and the DC from its third character.
                    if (ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value) != detailHistory?.LOT_ATTR05)
                    {
                        // The message arguments are filled in order: LOT_ATTR05, that year as
                        // "yyyy", and LOT_ATTR05.Substring(2).
                        throw new BusinessException(
                            string.Format(C.R(Desc21), detailHistory.LOT_ATTR05,
                            detailHistory.PRODUCE_DATE.Value.AddYears(-1).ToString("yyyy"),
                            detailHistory.LOT_ATTR05.Substring(2)));
                    }
                }
                //批属性5不为空而且不为4时,计算出DC,并把批属性5和生产日期相互覆盖
                if (detailHistory.LOT_ATTR05.Length != 4)
                {
                    // A DC of any other length is replaced by the computed one, and the production
                    // date is reset to the date that DC completes to.
                    detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);

                    DateTime produce_dateTmp1 = DateTime.MinValue;
                    // The return value of this TryParse is ignored; on failure the date becomes
                    // DateTime.MinValue.
                    DateTime.TryParse(CompletionProduceDate(detailHistory.LOT_ATTR05), out produce_dateTmp1);
                    detailHistory.PRODUCE_DATE = produce_dateTmp1;
                }
                //用生产日期更换成标准的DC
                detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);
            }
            //生产日期不为空
            else if (produce_dateIsNull == false)
            {
                // Called from CheckeRdhLotAttr05, this branch is reached only with a non-empty
                // LOT_ATTR05.
                DateTime produce_dateTmp2 = DateTime.MinValue;

                //批属性5不为空且长度为8,把批属性5转换成DC,收货履历展示DC
                if (detailHistory.LOT_ATTR05.Length == 8)
                {
                    // An 8-character DC is turned into a 4-character year-week code and the
                    // production date reset to that code's completed date.
                    detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);

                    DateTime.TryParse(CompletionProduceDate(detailHistory.LOT_ATTR05), out produce_dateTmp2);
                    detailHistory.PRODUCE_DATE = produce_dateTmp2;
                }
                // The DC is always rebuilt from the production date, so the stored value ends up
                // in the standard year-week form.
                detailHistory.LOT_ATTR05 = ConvertProduceDateToDC(detailHistory.PRODUCE_DATE.Value);
            }

            //限制年代号不能超过当前的年代号
            if (Convert.ToInt32(detailHistory.LOT_ATTR05) > Convert.ToInt32(ConvertProduceDateToDC(DateTime.Now)))
            {
                // Compared as integers: a DC of "2530" against a current DC of "2510" is greater
                // and throws R16.
                throw new BusinessException(C.R(R16));
            }
        }

        /// <summary>
        /// 把生产日期转换为DC格式
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private string ConvertProduceDateToDC(DateTime date)
        {
            // Year and week come from the current culture's calendar, so the result follows that
            // calendar's year.
            CultureInfo culture = CultureInfo.CurrentCulture;
            int year = culture.Calendar.GetYear(date);
            // Week numbering uses FirstFourDayWeek with Sunday as the first day of the week.
            int weekOfYear = culture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Sunday);

            // Steps back to the Sunday that starts the date's week.
            DateTime dateDayWeek = date.AddDays(-(int)date.DayOfWeek); //星期日
            DateTime dateYearMonthDay = new DateTime(year, 1, 1);
            // If that Sunday is in the previous year and January 1 falls on Thursday to Saturday,
            // the week belongs to the previous year, so its year is used for the prefix.
            if (dateDayWeek.Year < date.Year && (int)dateYearMonthDay.DayOfWeek >= 4 && (int)dateYearMonthDay.DayOfWeek <= 6)
            {
                year = dateDayWeek.Year;
            }

            // Two-digit year plus zero-padded week, e.g. a year ending 21 with week 7 gives
            // "2107".
            return year.ToString().Substring(2, 2) + (weekOfYear < 10 ? "0" : "") + weekOfYear;
        }

        /// <summary>
        /// 补全为空的日期数据
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string CompletionProduceDate(string str)
        {
            // Delegates completion of the DC or date string; every caller here parses the returned
            // string as a date.
            return LorrovexCommonMethod.CompletionProduceDate(str);
        }

        //序列号时，修改信息
        private void UpdateSerialDetail(receipt_serial_detail c)
        {
            // Marks the serial detail as new and sets its LPN only when an LPN was given to Init.
            c.SERIAL_STATUS = CommonStatus.New; ;
            if (!CommonMethod.CheckIsNull(lpnId)) { c.LPN_ID = lpnId; }
        }
        #endregion 私有方法

        #endregion 生成收货履历
    }
}
