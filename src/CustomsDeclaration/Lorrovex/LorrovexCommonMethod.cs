/*
 * Turns a batch's production date code into a dashed year-month-day string and, for a shipping
 * order, splits a scanned pick quantity across the order's open stock-up lines of one SKU. The
 * static helpers read a four-digit year-week code as the Saturday that ends that week. They reject
 * week numbers above the year's last week and weeks that have not begun yet. The handler class
 * gets its context from the constructor and its scan from Init, then builds its result once in
 * GetProcessData: it finds the stock-up lines, loads the scanned inventory, checks the LPN UDFs
 * and splits the quantity. The per-line UDFs, inventory keys and inventory set then come from that
 * result, and GetExtraMethod later locks and picks serial numbers on the saved pick details of
 * serial-controlled SKUs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    /// <summary>
    /// 菜鸟报送专用通用方法
    /// </summary>
    public static class LorrovexCommonMethod
    {
        /// <summary>
        /// 补全生产日期,输入4位参数代入周数计算,入8位年月日格式化输出
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CompletionProduceDate(string str)
        {
            // Only a four-character year-week code or an eight-character date is accepted; null,
            // blank or any other length raises a BusinessException.
            if (string.IsNullOrWhiteSpace(str) || (str.Length != 4 && str.Length != 8))
            {
                throw new BusinessException("非4位年周数或者8位年月日");
            }
            // The first two digits of the current year are prefixed to the code's two-digit year,
            // so the century comes from the clock at call time, not from the code.
            string year = DateTime.Now.Year.ToString().Substring(0,2);
            if (str.Length == 4)
            {
                // Characters 0-1 are the year within the century and characters 2-3 the week, e.g.
                // "2410" gives the year ending in 24 of the current century and week 10.
                Int32.TryParse(year + str.Substring(0, 2),out var yearInt);
                Int32.TryParse(str.Substring(2, 2), out var weekOfYear);

                //检查2位周数在当年是否存在
                CheckDcValidate(str, yearInt, weekOfYear);

                // The week is validated before conversion, and the converted date, the Saturday
                // closing that week, is then checked against the current moment.
                var formatDate = ConvertWeekStringToDate(yearInt, weekOfYear);

                //检查当前年周数是否在当年未来6天内
                CheckProduceDateValidate(str, formatDate);

                // The derived date is written back as yyyyMMdd so both input forms go through the
                // same dash-inserting step below.
                str = formatDate.ToString("yyyyMMdd");
            }
            // Dashes go in at fixed positions only and an eight-character input is not parsed as a
            // date, so "12345678" becomes "1234-56-78".
            str = str.Substring(0, 4) + "-" + str.Substring(4, 2) + "-" + str.Substring(6);
            return str;
        }

        /// <summary>
        /// 检查生产日期合法性,生产日期不能超过当前日期+6天
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="produceDate"></param>
        /// <exception cref="BusinessException"></exception>
        private static void CheckProduceDateValidate(string dc,DateTime produceDate)
        {
            // produceDate is the Saturday ending the coded week, so six days earlier is that
            // week's Sunday; the code is rejected only when that Sunday lies after the current
            // moment, so on a Tuesday the current week passes but next week's code fails.
            if (produceDate.AddDays(-6) > DateTime.Now)
            {
                // The message shows the week's Sunday, the earliest moment at which this code
                // would be accepted.
                throw new BusinessException(string.Format(C.R("批次号:{0}生产周数日期未到,生产周数仅限录入当日开始6天前任意7天范围内数据,请检查{1}前的数据"), dc, produceDate.AddDays(-6).ToString("yyyy-MM-dd")));
            }
        }

        /// <summary>
        /// 检查年周数合法性,当年周数超过2位直接异常
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="year"></param>
        /// <param name="weekOfYear"></param>
        /// <exception cref="BusinessException"></exception>
        private static void CheckDcValidate(string dc,int year,int weekOfYear)
        {
            //一年的第一天
            var yearFirst = new DateTime(year, 1, 1);
            //一年的最后一天
            var yearLast = new DateTime(year, 12, 31);
            // lastNum starts as the week number of 31 December under the same Sunday-first,
            // four-day rule, and the coded week is compared against lastNum minus firstNum.
            var firstNum = 0;
            var lastNum = GetWeekOfYear(yearLast);
            if (yearFirst.DayOfWeek >= System.DayOfWeek.Thursday && yearFirst.DayOfWeek < System.DayOfWeek.Sunday)
            {
                firstNum += 1;
            }

            //下一年的第一天
            var nextYearFirst = new DateTime(year+1, 1, 1);
            if (nextYearFirst.DayOfWeek >= System.DayOfWeek.Thursday && nextYearFirst.DayOfWeek < System.DayOfWeek.Sunday)
            {
                lastNum += 1;
            }

            // Week numbers above that bound raise a BusinessException naming the batch, year and
            // week.
            if ((lastNum - firstNum < weekOfYear))
            {
                throw new BusinessException(string.Format(C.R("批次号:{0},年份{1}没有周数{2}"), dc, year, weekOfYear));
            }
        }

        /// <summary>
        /// 获得周数 
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private static int GetWeekOfYear(DateTime date)
        {
            // Weeks start on Sunday and week 1 is the first week with at least four days in the
            // year, using the calendar of the current culture.
            return DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date,CalendarWeekRule.FirstFourDayWeek,System.DayOfWeek.Sunday);
        }

        /// <summary>
        /// 年周数转年月日
        /// </summary>
        /// <param name="year"></param>
        /// <param name="weekOfYear"></param>
        /// <returns></returns>
        public static DateTime ConvertWeekStringToDate(int year,int weekOfYear)
        {
            //获取当年1月1号
            DateTime date = new DateTime(year, 1, 1);
            // DayOfWeek counts Sunday as 0, so subtracting it moves back to the Sunday on or
            // before 1 January; a Wednesday (3) goes back three days.
            int subDay = 0 - (int)date.DayOfWeek;
            DateTime monday1 = date.AddDays(subDay);
            // When 1 January is a Thursday, Friday or Saturday, the week holding it counts for the
            // previous year and week 1 starts on the following Sunday.
            if (date.DayOfWeek >= DayOfWeek.Thursday)//如果是周四以后
            {
                monday1 = monday1.AddDays(7);//则向后顺延一周
            }
            // Week N starts (N-1)*7 days after week 1's Sunday, and adding N*7-1 lands on its
            // Saturday; e.g. when 1 January is a Monday, week 1's Sunday is 31 December and week
            // 10 ends 69 days after it.
            return monday1.AddDays(weekOfYear * 7-1);
        }
    }


    /// <summary>
    /// 生成备货单处理器
    /// </summary>
    public partial class GenerateShippingStockupDetail :
        Common.ShippingWaveStockupModeStrategy.Store.IGenerateShippingStockupDetail, Common.ShippingWaveStockupModeStrategy.Extra.IShippingStockupDetailExtra
    {
        /// <summary>
        /// Built once by GetProcessData and reused; each entry pairs an open stock-up line with the
        /// quantity this scan assigns to it.
        /// </summary>
        private List<Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>> processData = null;

        LorrovexService lorrovexService;

        public void SetLorrovexService(LorrovexService lorrovexService)
        {
            this.lorrovexService = lorrovexService;
        }

        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private Common.Cache.CacheShippingOrderRelatedData shippingOrderData;
        /// <summary>
        /// The scan being processed: owner, SKU, location, LPN, case, quantity and PICK_UDF values
        /// all come from here.
        /// </summary>
        private DTO.Other.StockupParamDTO scanData;
        /// <summary>
        /// Optional; its set fields narrow the stock-up lines searched for this scan.
        /// </summary>
        private DTO.Other.StockupParamDTO trackData;
        /// <summary>
        /// Remaining quantity to distribute: starts as the scanned quantity, may be replaced by the
        /// available stock, and is consumed line by line in CalcProcessData.
        /// </summary>
        private decimal pickQty;
        private Common.CacheOwnerInfo ownerInfo;
        private string skuId;
        private string ownerId;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser;
        private Model.Models.stockup_rule stockupRule;
        private Quantum.Framework.IWmsWorkContext unity;
        private Common.Processor.Serial.SerialServiceNew _serialService;
        /// <summary>
        /// Serial numbers to ship; when null or empty at GetExtraMethod, they are filled from the
        /// New serials found at the scanned LPN and case.
        /// </summary>
        private List<string> _serialNos;

        public void SetSerialNos(List<string> serialNos)
        {
            // Numbers supplied here make GetExtraMethod use them instead of searching inventory
            // serials.
            _serialNos = serialNos;
        }

        private List<Model.Models.stockup_rule_detail> stockupRuleDetails;

        /// <summary>
        /// Created afresh by SetInvDatas during GetProcessData; it stays null before that and when
        /// the order is not registered.
        /// </summary>
        private Service.Inv.AssignInvDefault assignInv;
        /// <summary>
        /// One entry per stock-up line assigned in CalcProcessData, carrying the scan's PICK_UDF
        /// values for GetExtraUdf.
        /// </summary>
        private List<Tuple<Model.Models.shipping_stockup_detail, DTO.Api.UDFSettingDTO>> udfDatas;
        /// <summary>
        /// Compared with "lpn" to decide whether the LPN UDF check runs.
        /// </summary>
        private string pickMode;

        /// <summary>
        /// Keeps the work context, repository, order cache and owner info; Init then supplies the
        /// scan data that GetProcessData and the other members read.
        /// </summary>
        public GenerateShippingStockupDetail(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Common.Cache.CacheShippingOrderRelatedData shippingOrderData, Common.CacheOwnerInfo ownerInfo)
        {
            this.unity = unity;
            this.repo = repo;
            this.shippingOrderData = shippingOrderData;
            this.ownerInfo = ownerInfo;
            // Resolved once here and reused by GetExtraMethod for every group of pick details.
            this._serialService = unity.Resolve<Common.Processor.Serial.SerialServiceNew>();
            this.loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            this.udfDatas = new List<Tuple<Model.Models.shipping_stockup_detail, DTO.Api.UDFSettingDTO>>();
        }

        public void Init(DTO.Other.StockupParamDTO scanData,
            DTO.Other.StockupParamDTO trackData,
            string pickMode)
        {
            this.scanData = scanData;
            this.trackData = trackData;
            // A missing quantity becomes 0, which later makes GenerateProcessData take all
            // available stock found at the scanned place.
            pickQty = scanData.PICKED_QTY ?? 0;
            // The owner's SKU rule wins; the owner's default rule is used when there is no SKU
            // rule or it carries no rule id.
            var stockupRuleId = ownerInfo.GetSkuRule(scanData.OWNER_ID, scanData.SKU_ID)?.STOCKUP_RULE_ID
                ?? ownerInfo.GetOwner(scanData.OWNER_ID, false)?.STOCKUP_RULE_ID;

            stockupRule = repo.Get<Model.Models.stockup_rule>(q => q.STOCKUP_RULE_ID == stockupRuleId, true);
            stockupRuleDetails = repo.GetByQuery<Model.Models.stockup_rule_detail>(q => q.STOCKUP_RULE_ID == stockupRuleId, true, true);

            skuId = scanData.SKU_ID;
            ownerId = scanData.OWNER_ID;

            this.pickMode = pickMode;
        }

        public List<Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>> GetProcessData()
        {
            // Computed on the first call only; later calls return the same list, so calling Init
            // again afterwards does not change the result.
            if (processData == null)
            {
                processData = GenerateProcessData().Select(s => new Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
            }

            return processData;
        }

        public DTO.Api.UDFSettingDTO GetExtraUdf(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            // Lookup compares the pair's Key with ==, so lines not produced by CalcProcessData, or
            // calls before GetProcessData, yield null.
            if (udfDatas != null && udfDatas.Any())
            {
                return udfDatas.Where(w => w.Item1 == stockup.Key).FirstOrDefault()?.Item2;
            }

            return null;
        }

        public Inv.IAssignInv AssignInv
        {
            get
            {
                // Null until GetProcessData has run past the order registration check.
                return assignInv;
            }
        }

        public void GetExtraMethod(List<Model.Models.shipping_pick_detail> pickDetails)
        {
            // Without pick details nothing happens, not even the SKU rule lookup.
            if (pickDetails == null || !pickDetails.Any())
            {
                return;
            }

            var orderId = shippingOrderData.OrderId;
            // The order's SKU owner, when set, overrides the scanned owner for the rule and serial
            // queries.
            var ownerId = shippingOrderData.GetOrder().SKU_OWNER_ID ?? this.ownerId;
            var ownerSkuRule = ownerInfo.GetSkuRule(ownerId, skuId);
            if (ownerSkuRule == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主:" + ownerId + "货品:" + skuId + "未获取到货品规则");
            }
            // Serial work happens only when the SKU rule has IS_SERIAL "Y"; other SKUs return
            // without changes.
            if ("Y".Equals(ownerSkuRule.IS_SERIAL))
            {
                List<Model.Models.inv_serial> invSerials = new List<Model.Models.inv_serial>();
                if (_serialNos == null || !_serialNos.Any())
                {
                    // Without given numbers, the New serials of the owner and SKU are taken,
                    // narrowed to the scanned LPN and case when present; with neither, the whole
                    // owner and SKU pool qualifies.
                    var query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
                    if (!CommonMethod.CheckIsNull(scanData.LPN_ID))
                    {
                        query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LPN_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, scanData.LPN_ID));
                    }
                    if (!CommonMethod.CheckIsNull(scanData.CASE_ID))
                    {
                        query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("CASE_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, scanData.CASE_ID));
                    }

                    invSerials = repo.GetQueryableByQuery<Model.Models.inv_serial>(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId && q.SERIAL_STATUS == DTO.Enum.InvSerialStatus.New, true).Where(query, "").ToList();

                    // The found numbers are stored in the field, so they drive the locking below
                    // and a later call on this instance takes the else branch.
                    _serialNos = invSerials.Select(s => s.SERIAL_NO).ToList();
                }
                else
                {
                    // Given numbers count only when they belong to this owner and SKU and are
                    // still New; the rest simply drop out of invSerials.
                    invSerials = repo.GetQueryableByQuery<Model.Models.inv_serial>(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId && _serialNos.Contains(q.SERIAL_NO) && q.SERIAL_STATUS == DTO.Enum.InvSerialStatus.New, true).ToList();
                }

                //序列号锁
                using FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialShipped", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null);
                // The using declaration disposes the lock manager when the enclosing if block
                // ends, after every group has been picked.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                _serialService.Init(ownerId, skuId, null);
                // Each serial number is locked separately under the SerialShipped lock, and only
                // when the serial service reports the SKU as serial-managed.
                if (_serialService.IsSerialSku())
                {
                    foreach (var no in _serialNos)
                    {
                        quantumLockManager.Init(no, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                        quantumLockManager.Lock();
                    }
                }
                var details = pickDetails;
                // Details are grouped by destination case; each group gets only serials whose
                // CASE_ID is among the group's source cases, uses each detail's PICKED_QTY (0 when
                // null) and passes the destination case as UDF2.
                foreach (var grp in details.GroupBy(g => g.TO_CASE_ID))
                {
                    var fromCaseIds = grp.Select(s => s.CASE_ID).Distinct().ToList();
                    var serialDetails = _serialService.GenerateDetails(orderId, grp.ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault())
                        , invSerials.Where(w => fromCaseIds.Contains(w.CASE_ID)).Select(s => s.SERIAL_NO).ToList()
                        , new List<string>() { "OWNER_ID", "SKU_ID" }
                        , new DTO.Api.UDFSettingDTO() { UDF2 = grp.Key });
                    // SetProcessData must come before Pick, and both run per group, so each
                    // destination case is picked as its own batch.
                    _serialService.SetProcessData(serialDetails);
                    _serialService.Pick();
                }
            }
        }

        /// <summary>
        /// 生成备货处理数据
        /// </summary>
        private Dictionary<Model.Models.shipping_stockup_detail, decimal> GenerateProcessData()
        {
            // An unregistered order yields an empty result and leaves AssignInv null.
            if (!shippingOrderData.IsRegistered)
            {
                return new Dictionary<Model.Models.shipping_stockup_detail, decimal>();
            }

            var order = shippingOrderData.GetOrder();
            var detail = shippingOrderData.GetDetails()
                .Where(w => w.SKU_ID == skuId).FirstOrDefault();

            // Open lines must exist before inventory is loaded, and the inventory must be loaded
            // before its total can stand in for a missing quantity.
            var stockups = SearchShippingDetailStockUp();

            CheckHasStockups(stockups);

            SetInvDatas();

            // When the scan carried no quantity, the whole available stock at the scanned place
            // becomes the pick quantity, and it must be above zero.
            if (pickQty == decimal.Zero && stockups.Count > 0)
            {
                pickQty = GetInvQty();
                CheckInventoryHasQty(pickQty);
            }

            CheckLpnPickUdf();

            // The UDF check runs before any quantity is assigned, so a mismatch stops the scan
            // before any stock-up line is changed.
            return CalcProcessData(stockups);
        }

        /// <summary>
        /// 检查LPN拣货UDF数据
        /// </summary>
        private void CheckLpnPickUdf()
        {
            // Runs only in LPN mode with an LPN scanned.
            if (String.IsNullOrWhiteSpace(scanData.LPN_ID) || this.pickMode != "lpn")
            {
                return;
            }

            // The first pick detail already saved for this order and LPN holds the UDF values of
            // earlier scans; with none saved, or no UDFs scanned, anything is accepted.
            var pickdetail = repo.GetQueryableByQuery<Model.Models.shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderData.OrderId && q.LPN_ID == scanData.LPN_ID, true).FirstOrDefault();
            if (pickdetail != null && scanData.PICK_UDF != null)
            {
                // Fields are paired by name across the entity and the edit DTO; every PICK_UDF
                // property of the entity must also exist on the DTO, otherwise First throws.
                var udfFields = typeof(Model.Models.shipping_pick_detail).GetProperties().Where(w => w.Name.StartsWith("PICK_UDF")).ToList();
                var attributes = typeof(DTO.Edit.ShippingPickApiEditDTO).GetProperties().Where(w => w.Name.StartsWith("PICK_UDF")).ToList();

                foreach (var item in udfFields)
                {
                    // Only fields the saved detail has a value for are compared, as strings; a
                    // scanned null against a saved value counts as different.
                    if (item.GetValue(pickdetail, null) != null && item.GetValue(pickdetail, null).ToString() != (attributes.First(f => f.Name == item.Name).GetValue(scanData.PICK_UDF))?.ToString())
                    {
                        // Fields other than PICK_UDF1 still pass when both sides parse as equal
                        // decimals, e.g. saved "10.50" and scanned "10.5"; PICK_UDF1 must match as
                        // text.
                        if (item.Name != "PICK_UDF1")
                        {
                            Decimal itemvalue1 = -1;
                            Decimal itemvalue2 = -1;
                            if (Decimal.TryParse(item.GetValue(pickdetail, null)?.ToString(), out itemvalue1))
                            {
                                if (Decimal.TryParse(attributes.First(f => f.Name == item.Name).GetValue(scanData.PICK_UDF)?.ToString(), out itemvalue2))
                                {
                                    if (itemvalue1 == itemvalue2)
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                        // Any remaining difference raises, naming the field through C.R.
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"LPN{Quantum.FrameWorkCore.WebUI.C.R(item.Name)}已保存数据与当前扫描信息不相等，请检查");
                    }
                }
            }
        }

        /// <summary>
        /// 查找要处理的备货明细数据: the order's unfinished stock-up lines of the SKU, narrowed by the
        /// fields set on trackData.
        /// </summary>
        private List<Model.Models.shipping_stockup_detail> SearchShippingDetailStockUp()
        {
            // Only this order's lines of the SKU in New or PartStockup status qualify.
            var orderId = shippingOrderData.GetOrder().SHIPPING_ORDER_ID;
            var uncompleted = new[] { SCM.WMS7.DTO.Enum.OrderStockupStatus.New, SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup };
            var search = new global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            if (trackData != null)
            {
                // trackData's set fields become extra conditions, applied to the query below.
                CommonMethod.GetSqlWhereByModel<DTO.Other.StockupParamDTO, Model.Models.shipping_stockup_detail>(search, trackData);
            }
            var query = repo.GetQueryableByQuery<Model.Models.shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == orderId
                    && uncompleted.Contains(o.STOCKUP_STATUS_SC) && o.SKU_ID == skuId);
            query = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, search.QueryModel);
            // Sorting by LINE_ID fixes the order in which CalcProcessData fills the lines.
            return query.OrderBy(o => o.LINE_ID).ToList();
        }

        /// <summary>
        /// 设置库存项用库存查询条件: the available stock of the SKU at the scanned location, pallet and
        /// case (those given).
        /// </summary>
        private void SetInvDatas()
        {
            // Each call replaces any earlier inventory set.
            assignInv = new Service.Inv.AssignInvDefault();
            var loc = scanData.LOC;
            var lpnId = scanData.LPN_ID;
            var caseId = scanData.CASE_ID;
            // Only rows with available quantity above zero count; location, LPN and case filters
            // apply only when given, so an empty location matches every location.
            var invs = repo.GetQueryableByQuery<vinventory>(a => a.OWNER_ID == ownerId && a.SKU_ID == skuId && a.AVAILABLE_QTY > 0);
            if (!string.IsNullOrEmpty(loc)) invs = invs.Where(a => a.LOC == loc);
            if (!string.IsNullOrEmpty(lpnId)) invs = invs.Where(a => a.LPN_ID == lpnId);
            if (!string.IsNullOrEmpty(caseId)) invs = invs.Where(a => a.CASE_ID == caseId);
            assignInv.SetVinventories(invs.ToList());
        }

        /// <summary>
        /// The stock is taken at the scanned location, pallet and case.
        /// </summary>
        public DTO.Other.InvKeyDTO GetExtraCondition(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            // Every line gets the same key, the scan's location, LPN and case.
            return new DTO.Other.InvKeyDTO(scanData.LOC, scanData.LPN_ID, scanData.CASE_ID);
        }

        /// <summary>
        /// 获取货位库存数量
        /// </summary>
        /// <returns></returns>
        private decimal GetInvQty()
        {
            // Null quantities are skipped by Sum, and an empty set gives 0.
            return assignInv.GetVinventories().Sum(s => s.AVAILABLE_QTY).GetValueOrDefault();
        }

        /// <summary>
        /// 检查出库单备货明细是否存在
        /// </summary>
        /// <param name="stockups"></param>
        private void CheckHasStockups(List<Model.Models.shipping_stockup_detail> stockups)
        {
            // No open line is an error, which also keeps stockups non-empty for the Last calls in
            // CalcProcessData.
            if (!stockups.Any())
            {
                var detail = shippingOrderData.GetDetails()
                    .Where(w => w.SKU_ID == skuId).FirstOrDefault();
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("出库单" + detail.SHIPPING_ORDER_ID + "货品" + skuId + "货位" + scanData.LOC + ":无可拣货的备货数据");
            }
        }

        /// <summary>
        /// 检查库存是否存在可用数
        /// </summary>
        /// <param name="availQty"></param>
        private void CheckInventoryHasQty(decimal availQty)
        {
            if (availQty <= decimal.Zero)
            {
                var detail = shippingOrderData.GetDetails()
                    .Where(w => w.SKU_ID == skuId).FirstOrDefault();
                string info = null;
                // The message names the LPN when one was scanned, otherwise the case.
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(scanData.LPN_ID)))
                {
                    info = $"LPN:{scanData.LPN_ID}";
                }
                else
                {
                    info = $"箱号:{scanData.CASE_ID}";
                }
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("出库单" + detail.SHIPPING_ORDER_ID + "货品" + skuId + "货位" + scanData.LOC + info + ":无可用库存");
            }
        }

        /// <summary>
        /// 备货处理计算
        /// </summary>
        /// <param name="stockups"></param>
        /// <returns></returns>
        private Dictionary<Model.Models.shipping_stockup_detail, decimal> CalcProcessData(List<Model.Models.shipping_stockup_detail> stockups)
        {
            var ret = new Dictionary<Model.Models.shipping_stockup_detail, decimal>();
            foreach (var std in stockups)
            {
                // Each line takes the smaller of its outstanding quantity and what remains; lines
                // A (stock-up 10, picked 4) and B (5, 0) with 8 to pick give A 6, then B 2, and
                // the loop stops.
                var needWorkQty = Math.Min((std.STOCKUP_QTY ?? decimal.Zero) - (std.PICKED_QTY ?? decimal.Zero), pickQty);
                ret.Add(std, needWorkQty);
                // The loaded entity's PICKED_QTY is raised in memory as each line is assigned.
                std.PICKED_QTY += needWorkQty;
                // Every assigned line gets the same scanned UDF values, all null when no PICK_UDF
                // was scanned.
                udfDatas.Add(new Tuple<Model.Models.shipping_stockup_detail, DTO.Api.UDFSettingDTO>(std, new DTO.Api.UDFSettingDTO()
                {
                    UDF1 = scanData.PICK_UDF?.PICK_UDF1,
                    UDF2 = scanData.PICK_UDF?.PICK_UDF2,
                    UDF3 = scanData.PICK_UDF?.PICK_UDF3,
                    UDF4 = scanData.PICK_UDF?.PICK_UDF4,
                    UDF5 = scanData.PICK_UDF?.PICK_UDF5,
                    UDF6 = scanData.PICK_UDF?.PICK_UDF6,
                    UDF7 = scanData.PICK_UDF?.PICK_UDF7,
                    UDF8 = scanData.PICK_UDF?.PICK_UDF8,
                    UDF9 = scanData.PICK_UDF?.PICK_UDF9,
                    UDF10 = scanData.PICK_UDF?.PICK_UDF10,
                }));

                pickQty -= needWorkQty;
                // Stopping at zero leaves later lines out of the result.
                if (pickQty == decimal.Zero)
                {
                    break;
                }
            }

            // Anything left once every line is full goes onto the last line, which can then exceed
            // its stock-up quantity; with 15 to pick in the example, A gets 6, B 5, and the
            // remaining 4 raise B to 9.
            if (pickQty > decimal.Zero)
            {
                var last = stockups.Last();
                last.PICKED_QTY += pickQty;
                ret[stockups.Last()] += pickQty;
            }
            return ret;
        }

        public DTO.Api.PackDetailDTO GetExtraPackDetail(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            // No extra pack detail is supplied for any stock-up line.
            return null;
        }
    }
}
