/*
 * Manages long-barcode rules (a rule, its lines, each line's filters and its position-based
 * analysis rows) and uses them to pick a rule line for a screen control and to split a scanned
 * barcode into named fields. The class keeps per-call state in fields: Init loads the rule, the
 * InitDetail and InitAnalysis overloads load a line or analysis row, and the Check* and Get*
 * helpers then read those fields, so each public method runs them in a fixed order before it reads
 * or writes. GetControlRuleDetailByMenu narrows the active lines of a menu's controls by fixed
 * text, regex, rule activity and filter conditions, and returns the lowest EXECUTE_SEQ_NO line per
 * control. Analysis checks a barcode against one line and cuts it into fields by the line's
 * analysis rows, parsing dates and scaled decimals. Write methods map edit DTOs onto entities,
 * fill common columns through BaseService, and call UnitofWork.Commit once at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Setting
{
    public partial class LongBarcodeRuleService : ILongBarcodeRuleService
    {
        /// <summary>
        /// Work context; the repository, unit of work and BaseService are resolved from it, and it
        /// is also handed to ConditionProcessor in IsMatch.
        /// </summary>
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitofWork;
        BaseService baseService;
        /// <summary>
        /// Id passed to the last Init call; error messages from the Check* methods show it.
        /// </summary>
        string ruleId;
        /// <summary>
        /// Rule loaded by Init; GetAllDetails, GetAllFilters(), GetAllAnalysis, GetDetailMaxLineId
        /// and InitDetail(decimal) read it, so Init must run first.
        /// </summary>
        long_barcode_rule rule;
        /// <summary>
        /// Current rule line, set by an InitDetail overload; GetDetailFilters, GetDetailAnalysis,
        /// the barcode checks and CheckReqiredByType all read it.
        /// </summary>
        long_barcode_rule_detail detail;
        long_barcode_rule_analysis detailAnalysis;
        /// <summary>
        /// Optional extra condition on rule lines, set through SetDetailQuery; it stays on the
        /// instance and applies to every later GetControlRuleDetailByMenu call.
        /// </summary>
        QueryModel detailQuery;
        /// <summary>
        /// Scanned barcode set through SetLongBarcode; FilterLongBarcode and FilterRegex test rule
        /// lines against it, and it also stays set between calls.
        /// </summary>
        string longBarcode;

        /// <summary>
        /// Only prepares the lazy analysis DTO type; repo, unitofWork and baseService stay unset
        /// unless the work-context constructor runs.
        /// </summary>
        public LongBarcodeRuleService()
        {
            analysisDTOType = new Lazy<Type>(() => typeof(DTO.Other.LongBarcodeAnalysisField));
        }

        /// <summary>
        /// Chains to the parameterless constructor so analysisDTOType is set, then resolves its
        /// helpers from the work context.
        /// </summary>
        public LongBarcodeRuleService(IWmsWorkContext unity) : this()
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            baseService = unity.Resolve<BaseService>();
        }

        UnitOfWork<scmwmsContext> UnitofWork => unitofWork;

        Lazy<Type> analysisDTOType;
        /// <summary>
        /// The type is built on first read and kept by the Lazy for later reads.
        /// </summary>
        public Type AnalysisDTOType => analysisDTOType.Value;

        /// <summary>
        /// Returns this so the caller can chain SetLongBarcode and then GetControlRuleDetailByMenu.
        /// </summary>
        public ILongBarcodeRuleService SetDetailQuery(QueryModel detailQuery)
        {
            this.detailQuery = detailQuery;
            return this;
        }

        public ILongBarcodeRuleService SetLongBarcode(string longBarcode)
        {
            this.longBarcode = longBarcode;
            return this;
        }

        /// <summary>
        /// Each Search* method returns one GetByPage result of the named table as a list, driven
        /// entirely by the caller's parameters.
        /// </summary>
        public List<long_barcode_rule> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<long_barcode_rule>(searchParameters).ToList();
        }

        public List<long_barcode_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<long_barcode_rule_detail>(searchParameters).ToList();
        }

        public List<long_barcode_rule_filter> SearchFilter(SearchParameters searchParameters)
        {
            return repo.GetByPage<long_barcode_rule_filter>(searchParameters).ToList();
        }

        public List<long_barcode_rule_analysis> SearchAnalysis(SearchParameters searchParameters)
        {
            return repo.GetByPage<long_barcode_rule_analysis>(searchParameters).ToList();
        }

        /// <summary>
        /// Declared controls of the menu, optionally just one control, lead to their active rule
        /// lines (CONTROL_FLAG holds the control's GUID); the lines are narrowed step by step and
        /// each control gets at most one entry, the line with the lowest EXECUTE_SEQ_NO. Example:
        /// lines with seq 3 and 1 on control A, both passing, give one entry for A with the seq 1
        /// line's GUID. Any empty step returns an empty list.
        /// </summary>
        public List<LongBarcodeRuleRegisterControlByMenu> GetControlRuleDetailByMenu(
            string menuId,
            string controlId,
            RuleFilterInfo filterInfo)
        {
            // A null filterInfo becomes an empty one so IsMatch always has a data row to test.
            if (filterInfo == null)
            {
                filterInfo = new RuleFilterInfo();
            }

            var btnsQuery = repo.GetQueryableByQuery<control_declaration>(n => n.MENU_ID == menuId);
            if (!string.IsNullOrEmpty(controlId))
            {
                btnsQuery = btnsQuery.Where(n => n.CONTROL_ID == controlId);
            }
            var btns = btnsQuery.ToList();
            if (btns.Count > 0)
            {
                var btnGuids = btns.Select(n => n.GUID).ToArray();

                var detailQueryable = repo.GetQueryableByQuery<long_barcode_rule_detail>(
                    n => btnGuids.Contains(n.CONTROL_FLAG) && n.IS_ACTIVE == "Y");
                if (detailQuery != null)
                {
                    detailQueryable = detailQueryable.Where(detailQuery);
                }

                // Ordering here only fixes list order; the choice per control is redone by the
                // OrderBy inside the loop.
                var details = detailQueryable.OrderBy(n => n.EXECUTE_SEQ_NO).ToList();
                // FilterLongBarcode removes lines from this list in place, while FilterRegex
                // returns a new list, hence the assignment on the next line.
                FilterLongBarcode(details);
                details = FilterRegex(details);

                if (details.Count > 0)
                {
                    var ruleIds = details.Select(n => n.LONG_BARCODE_RULE_ID).Distinct().ToList();
                    var rules = repo.GetByQuery<long_barcode_rule>(n => ruleIds.Contains(n.LONG_BARCODE_RULE_ID) && n.IS_ACTIVE == "Y");
                    // Fewer active rules than distinct rule ids means some lines belong to
                    // inactive or absent rules; those lines are dropped, and if no rule is active
                    // every line goes.
                    if (rules.Count < ruleIds.Count) //如果有未启用的规则
                    {
                        if (rules.Count > 0)
                        {
                            ruleIds = rules.Select(n => n.LONG_BARCODE_RULE_ID).ToList();
                            details = details.Where(n => ruleIds.Contains(n.LONG_BARCODE_RULE_ID)).ToList();
                        }
                        else
                        {
                            details.Clear();
                        }
                    }

                    if (details.Count > 0)
                    {
                        // Loaded once for all remaining lines and then matched in memory per line
                        // by rule id and LINE_ID.
                        var filters = GetAllFilters(details);
                        var result = new List<LongBarcodeRuleRegisterControlByMenu>();
                        foreach (var g in details.GroupBy(n => n.CONTROL_FLAG))
                        {
                            var dts = new List<long_barcode_rule_detail>();
                            foreach (var d in g)
                            {
                                var fs = filters.Where(m => m.LONG_BARCODE_RULE_ID == d.LONG_BARCODE_RULE_ID && m.LINE_ID == d.LINE_ID).ToList();
                                // A line with no filters always qualifies; otherwise all of its
                                // filter rows go to IsMatch together.
                                if (fs.Count == 0 || IsMatch(filterInfo, fs))
                                {
                                    dts.Add(d);
                                }
                            }
                            if (dts.Count != 0)
                            {
                                var minItem = dts.OrderBy(m => m.EXECUTE_SEQ_NO).First();//不同规则要按照执行顺序
                                // First cannot fail here, because every line was found through a
                                // GUID taken from btns.
                                var mc = btns.First(m => m.GUID == minItem.CONTROL_FLAG);
                                result.Add(new LongBarcodeRuleRegisterControlByMenu
                                {
                                    CONTROL_ID = mc.CONTROL_ID,
                                    NAME = mc.NAME,
                                    RULE_DETAIL_GUID = minItem.GUID
                                });
                            }
                        }
                        return result;
                    }
                }
            }
            return new List<LongBarcodeRuleRegisterControlByMenu>();
        }

        /// <summary>
        /// Works only when a barcode was set: a line with FIXED_CHARACTER is removed unless the
        /// barcode contains that text. Example: FIXED_CHARACTER "-" with barcode "AB12" removes the
        /// line, while lines with no FIXED_CHARACTER always stay.
        /// </summary>
        void FilterLongBarcode(List<long_barcode_rule_detail> details)
        {
            if (string.IsNullOrEmpty(longBarcode))
            {
                return;
            }
            var rm = new List<long_barcode_rule_detail>();

            var hasFixRules = details.Where(n => !string.IsNullOrEmpty(n.FIXED_CHARACTER)).ToList();
            if (hasFixRules.Count > 0)
            {
                rm.AddRange(hasFixRules.Where(n => !longBarcode.Contains(n.FIXED_CHARACTER)));
            }

            details.RemoveAll(rm);
        }

        /// <summary>
        /// Keeps lines with no MATCH_REGEX and lines tested against a match; an empty barcode
        /// string is not null, so patterns are still tried against it.
        /// </summary>
        List<long_barcode_rule_detail> FilterRegex(List<long_barcode_rule_detail> details)
        {
            return details.Where(n =>
            {
                if (string.IsNullOrEmpty(n.MATCH_REGEX) || longBarcode == null)
                {
                    return true;
                }

                // An invalid MATCH_REGEX stops the whole lookup with a business error naming the
                // rule and line, rather than skipping that line. When longBarcode is null the
                // pattern is not applied.
                try
                {
                    var regex = new Regex(n.MATCH_REGEX);
                    return regex.IsMatch(longBarcode);
                }
                catch (Exception ex)
                {
                    LogExExt.LogFullException("正则表达式配置错误", ex);
                    throw new BusinessException($"规则ID:{n.LONG_BARCODE_RULE_ID}行号:{n.LINE_ID},正则表达式配置错误!");
                }
            }).ToList();
        }

        /// <summary>
        /// Turns the line's filter rows into ConditionSetting items (SEQ_NO as an int sort id) and
        /// evaluates them over a one-element list holding filterInfo; the processor's answer is the
        /// result.
        /// </summary>
        bool IsMatch(RuleFilterInfo filterInfo, List<long_barcode_rule_filter> filters)
        {
            var conditions = filters.Select(n => new ConditionSetting
            {
                SortId = Convert.ToInt32(n.SEQ_NO),
                Table = n.FILTER_TABLE,
                Field = n.FILTER_FIELD,
                Op = n.OPERATOR,
                Val = n.FILTER_VALUE,
                Group = n.GROUP,
                Logic = n.LOGIC
            }).ToList();

            // IsDirectDTO is set before SetData and Init, and IsSatisfyCondition runs last after
            // both.
            var p = new ConditionProcessor<RuleFilterInfo>(unity) { IsDirectDTO = true };
            p.SetData(new List<RuleFilterInfo> { filterInfo });
            p.Init(conditions);
            return p.IsSatisfyCondition();
        }

        /// <summary>
        /// Splits the Analysis result into one single-key object per field, in the order Analysis
        /// added them (START_INDEX order). Example: {LOT:"A1", QTY:"5"} becomes [{LOT:"A1"},
        /// {QTY:"5"}]. A null result gives an empty list.
        /// </summary>
        public List<object> AnalysisAsList(string detailGuid, string barcode)
        {
            var obj = Analysis(detailGuid, barcode);
            var arr = new List<object>();
            if (obj != null)
            {
                var expObj = obj as IDictionary<string, object>;
                if (expObj != null)
                {
                    foreach (var item in expObj)
                    {
                        IDictionary<string, object> dic = new ExpandoObject();

                        dic.Add(item.Key, item.Value);
                        arr.Add(dic);
                    }
                }
            }
            return arr;
        }

        /// <summary>
        /// Loads the line by GUID, checks the whole barcode against it, then copies each analysis
        /// row's slice into a dynamic object keyed by FIELD. Returns null when the line has no
        /// analysis rows. Two rows with the same FIELD make the dictionary Add throw.
        /// </summary>
        public object Analysis(string detailGuid, string barcode)
        {
            InitDetail(detailGuid);
            CheckDetailExist();
            VaildBarcodeRule(barcode);

            var breakdowns = GetDetailAnalysis();
            // Stops before any slicing if a row's LAST_INDEX lies beyond the barcode end, so
            // Substring below is not reached with an end past the string.
            CheckAnalysis(barcode, breakdowns);
            if (breakdowns.Count > 0)
            {
                dynamic ret = new ExpandoObject();

                foreach (var r in breakdowns)
                {
                    // Rows without both positions are skipped and add no field.
                    if (!r.START_INDEX.HasValue || !r.LAST_INDEX.HasValue)
                    {
                        continue;
                    }
                    // Positions are 1-based and inclusive. Example: START_INDEX 3, LAST_INDEX 6
                    // gives Substring(2, 4), the 3rd to 6th characters.
                    var value = barcode.Substring((int)r.START_INDEX.Value - 1, (int)(r.LAST_INDEX.Value - r.START_INDEX.Value) + 1);

                    object showVal = value;
                    if (!string.IsNullOrEmpty(r.DATETIME_FORMAT))
                    {
                        try
                        {
                            // A two-digit year format gets the current century's first two digits
                            // inserted where the first 'y' sits in the format. Example: format
                            // "yyMMdd", slice "240315", year 2024 gives "20240315" parsed with
                            // "yyyyMMdd".
                            if (!r.DATETIME_FORMAT.Contains("yyyy") && r.DATETIME_FORMAT.Contains("yy"))
                            {
                                var befYear = DateTime.Now.ToString("yyyy").Substring(0, 2);
                                var ycNum = r.DATETIME_FORMAT.IndexOf('y');
                                value = value.Insert(ycNum, befYear);
                                // This rewrites DATETIME_FORMAT on the row object itself, so the
                                // error message below shows the widened format.
                                r.DATETIME_FORMAT = r.DATETIME_FORMAT.Replace("yy", "yyyy");
                            }
                            // Any parse failure, including one from the year insertion, becomes a
                            // business error naming the slice and format.
                            showVal = DateTime.ParseExact(value, r.DATETIME_FORMAT, null).ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch (Exception)
                        {
                            throw new BusinessException(string.Format(C.R("解析日期出错:{0},{1}"), value, r.DATETIME_FORMAT));
                        }
                    }
                    // DECIMAL_DIGITS scales the parsed slice down by that many places. Example:
                    // slice "12345" with 2 gives 12345 / 100 = 123.45, then passed to ToDigitNum
                    // with 2. This runs after the date step, so it would overwrite a date value;
                    // CheckReqiredByType refuses setting both.
                    if (r.DECIMAL_DIGITS.HasValue)
                    {
                        decimal num = 0;
                        if (!decimal.TryParse(value, out num))
                        {
                            throw new BusinessException(string.Format(C.R("解析数字出错:{0}"), value));
                        }

                        // The digit count may not exceed the slice length, e.g. 3 digits on slice
                        // "12" is refused.
                        if (r.DECIMAL_DIGITS.Value > value.Length)
                        {
                            throw new BusinessException(string.Format(C.R("{0}设置有误:{1},{2}"), C.R("DECIMAL_DIGITS"), value, r.DECIMAL_DIGITS.Value));
                        }

                        showVal = (num / (decimal)Math.Pow(10, (Double)r.DECIMAL_DIGITS.Value)).ToDigitNum(Convert.ToInt32(r.DECIMAL_DIGITS.Value));
                    }

                    ((IDictionary<String, Object>)ret).Add(r.FIELD, showVal);
                }

                return ret;
            }

            return null;
        }

        /// <summary>
        /// Length, separator and character-type checks run in this order, so the first failing
        /// check's error is what the caller sees.
        /// </summary>
        void VaildBarcodeRule(string barcode)
        {
            CheckBarcodeLength(barcode);

            CheckBarcodeContent(barcode);

            CheckBarcodeType(barcode);
        }

        /// <summary>
        /// Each limit is applied on its own and only when set above zero; null limits compare false
        /// and are skipped. Example: FIXED_LENGTH 10 with a 9-character barcode fails.
        /// </summary>
        void CheckBarcodeLength(string barcode)
        {
            if (detail.FIXED_LENGTH > 0)
            {
                if (detail.FIXED_LENGTH.Value != barcode.Length)
                {
                    throw new BusinessException(C.R("Setting_000638"));
                }
            }

            if (detail.MIN_LENGTH > 0)
            {
                if (barcode.Length < detail.MIN_LENGTH.Value)
                {
                    throw new BusinessException(C.R("Setting_000639"));
                }
            }

            if (detail.MAX_LENGTH > 0)
            {
                if (barcode.Length > detail.MAX_LENGTH.Value)
                {
                    throw new BusinessException(C.R("Setting_000640"));
                }
            }
        }

        /// <summary>
        /// SEPARATORS is treated as one substring that must appear somewhere in the barcode, not as
        /// a set of single characters.
        /// </summary>
        void CheckBarcodeContent(string barcode)
        {
            if (!string.IsNullOrEmpty(detail.SEPARATORS) && !barcode.Contains(detail.SEPARATORS))
            {
                throw new BusinessException(string.Format(C.R("Setting_000662"), detail.SEPARATORS));
            }
        }

        /// <summary>
        /// An unknown BARCODE_TYPE maps to an empty pattern, which matches any string, so that type
        /// adds no check.
        /// </summary>
        void CheckBarcodeType(string barcode)
        {
            if (!string.IsNullOrEmpty(detail.BARCODE_TYPE))
            {
                var exp = GetExp(detail.BARCODE_TYPE);
                var isMatch = Regex.IsMatch(barcode, exp);
                if (!isMatch)
                {
                    throw new BusinessException(C.R("Setting_000637"));
                }
            }
        }

        /// <summary>
        /// Maps a type name to an anchored pattern over ASCII letters and digits. Examples: "Digit"
        /// accepts "0123", "CharAfterDigit" accepts "AB12", "DigitAfterChar" accepts "12AB".
        /// </summary>
        string GetExp(string barcodeType)
        {
            switch (barcodeType)
            {
                case "Digit":
                    return "^[0-9]+$";
                case "Char":
                    return "^[A-Za-z]+$";
                case "CharAfterDigit":
                    return "^[A-Za-z]+[0-9]+$";
                case "DigitAfterChar":
                    return "^[0-9]+[A-Za-z]+$";
                case "Mixed":
                    // Both lookaheads require at least one digit and one letter, and the body
                    // allows only letters and digits, so "A1" passes while "AB" and "A-1" fail.
                    return "^(?=.*[0-9])(?=.*[A-Za-z])[a-zA-Z0-9]+$";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only LAST_INDEX is compared to the barcode length; rows with no LAST_INDEX compare false
        /// and pass.
        /// </summary>
        void CheckAnalysis(string barcode, List<long_barcode_rule_analysis> analysis)
        {
            var last = analysis.FirstOrDefault(n => n.LAST_INDEX > barcode.Length);
            if (last != null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000663"), C.R("LONG_BARCODE_RULE_ID"), last.LONG_BARCODE_RULE_ID,
                    C.R("LINE_ID"), last.LINE_ID, C.R("LAST_INDEX")));
            }
        }

        long_barcode_rule Get(string ruleId)
        {
            return repo.GetByID<long_barcode_rule>(ruleId);
        }

        long_barcode_rule_detail GetDetail(string guid)
        {
            return repo.GetByID<long_barcode_rule_detail>(guid);
        }

        List<long_barcode_rule_detail> GetAllDetails()
        {
            return repo.GetByQuery<long_barcode_rule_detail>(n => n.LONG_BARCODE_RULE_ID == rule.LONG_BARCODE_RULE_ID);
        }

        List<long_barcode_rule_filter> GetAllFilters()
        {
            return repo.GetByQuery<long_barcode_rule_filter>(n => n.LONG_BARCODE_RULE_ID == rule.LONG_BARCODE_RULE_ID);
        }

        List<long_barcode_rule_analysis> GetAllAnalysis()
        {
            return repo.GetByQuery<long_barcode_rule_analysis>(n => n.LONG_BARCODE_RULE_ID == rule.LONG_BARCODE_RULE_ID);
        }

        /// <summary>
        /// Builds search parameters from each line's LONG_BARCODE_RULE_ID and LINE_ID so the
        /// filters of all given lines come back in one GetByPage call.
        /// </summary>
        List<long_barcode_rule_filter> GetAllFilters(List<long_barcode_rule_detail> details)
        {
            var sp = details.BuildKeyOrGroupSearchParameters((@field, d) =>
            {
                if (@field == "LONG_BARCODE_RULE_ID")
                {
                    return d.LONG_BARCODE_RULE_ID;
                }
                return d.LINE_ID;
            }, false, "LONG_BARCODE_RULE_ID", "LINE_ID");

            return repo.GetByPage<long_barcode_rule_filter>(sp).ToList();
        }

        long_barcode_rule_analysis GetAnalysis(string guid)
        {
            return repo.GetByID<long_barcode_rule_analysis>(guid);
        }

        Nullable<decimal> GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<long_barcode_rule_detail>(n => n.LONG_BARCODE_RULE_ID == rule.LONG_BARCODE_RULE_ID).OrderByDescending(n => n.LINE_ID)
                .Select(n => n.LINE_ID).FirstOrDefault();
        }

        /// <summary>
        /// Blank flags are stored as "N", so an omitted IS_ACTIVE leaves a new rule inactive, and
        /// GetControlRuleDetailByMenu only uses rules with "Y".
        /// </summary>
        void SetDefault(DTO.Edit.LongBarcodeRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        void SetDefault(DTO.Edit.LongBarcodeRuleDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.IS_MATCH_OWNER))
            {
                ruleDetail.IS_MATCH_OWNER = "N";
            }

            if (string.IsNullOrEmpty(ruleDetail.IS_MATCH_VENDOR))
            {
                ruleDetail.IS_MATCH_VENDOR = "N";
            }

            if (string.IsNullOrEmpty(ruleDetail.IS_MATCH_SKU))
            {
                ruleDetail.IS_MATCH_SKU = "N";
            }

            if (string.IsNullOrEmpty(ruleDetail.IS_MATCH_LOT))
            {
                ruleDetail.IS_MATCH_LOT = "N";
            }

            if (string.IsNullOrEmpty(ruleDetail.IS_ACTIVE))
            {
                ruleDetail.IS_ACTIVE = "N";
            }
        }

        /// <summary>
        /// Sets both ruleId and rule; rule is null when no row has that id, which CheckExist or
        /// CheckAleadyExist then decide on.
        /// </summary>
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            rule = Get(ruleId);
        }

        void InitDetail(string guid)
        {
            detail = GetDetail(guid);
        }

        /// <summary>
        /// Needs rule loaded by Init first, since it reads rule.LONG_BARCODE_RULE_ID.
        /// </summary>
        void InitDetail(decimal lineId)
        {
            detail = GetDetail(rule.LONG_BARCODE_RULE_ID, lineId);
        }

        void InitAnalysis(string guid)
        {
            detailAnalysis = GetAnalysis(guid);
        }

        /// <summary>
        /// Loads the rule's lines, filters and analysis rows before removing anything, marks them
        /// all for deletion and commits once at the end.
        /// </summary>
        public void Delete(string ruleId)
        {
            Init(ruleId);

            CheckExist();

            var details = GetAllDetails();
            var filters = GetAllFilters();
            var analysis = GetAllAnalysis();

            repo.Delete(rule);
            if (details.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_detail.RemoveRange(details);
            }
            if (filters.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_filter.RemoveRange(filters);
            }
            if (analysis.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_analysis.RemoveRange(analysis);
            }
            UnitofWork.Commit();
        }

        /// <summary>
        /// Removes the line with its own filters and analysis rows, found through its rule id and
        /// LINE_ID, with one commit.
        /// </summary>
        public void DeleteDetail(string guid)
        {
            InitDetail(guid);

            CheckDetailExist();

            var filters = GetDetailFilters();
            var analysis = GetDetailAnalysis();

            repo.Delete(detail);
            if (filters.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_filter.RemoveRange(filters);
            }
            if (analysis.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_analysis.RemoveRange(analysis);
            }
            UnitofWork.Commit();
        }

        public void DeleteAnalysis(string guid)
        {
            InitAnalysis(guid);

            CheckAnalysisExist();

            repo.Delete(detailAnalysis);
            UnitofWork.Commit();
        }

        /// <summary>
        /// CheckReqired runs before Init so a blank id is refused before any lookup;
        /// CheckAleadyExist then refuses an id that is already taken.
        /// </summary>
        public void Create(DTO.Edit.LongBarcodeRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.LONG_BARCODE_RULE_ID);
            CheckAleadyExist();
            SetDefault(rule);

            // The mapped entity replaces the null rule field, so later calls on this instance see
            // the new rule.
            this.rule = WmsAutoMapper.Mapper.Map<DTO.Edit.LongBarcodeRuleEditDTO, long_barcode_rule>(rule);
            baseService.AutoFillModelData(this.rule);
            repo.Insert(this.rule);
            UnitofWork.Commit();
        }

        /// <summary>
        /// Maps the DTO onto the loaded entity rather than a new one, so columns the mapping does
        /// not set keep their stored values.
        /// </summary>
        public void Edit(DTO.Edit.LongBarcodeRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.LONG_BARCODE_RULE_ID);
            CheckExist();
            SetDefault(rule);

            WmsAutoMapper.Mapper.Map(rule, this.rule);
            baseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitofWork.Commit();
        }

        /// <summary>
        /// The new line takes a new GUID and the rule's highest LINE_ID plus 1.
        /// </summary>
        public string CreateDetail(DTO.Edit.LongBarcodeRuleDetailEditDTO ruleDetail)
        {
            // The rule must exist before a line is added; its id is read again by
            // GetDetailMaxLineId.
            CheckReqired(ruleDetail);
            Init(ruleDetail.LONG_BARCODE_RULE_ID);
            CheckExist();
            SetDefault(ruleDetail);

            detail = WmsAutoMapper.Mapper.Map<DTO.Edit.LongBarcodeRuleDetailEditDTO, long_barcode_rule_detail>(ruleDetail);
            detail.GUID = CommonMethod.GenerateGUID();
            detail.LINE_ID = GetDetailMaxLineId().GetValueOrDefault() + 1;
            baseService.AutoFillModelData(detail);
            repo.Insert(detail);
            UnitofWork.Commit();
            return detail.GUID;
        }

        /// <summary>
        /// The line keeps its rule and LINE_ID, which its filters and analysis rows refer to.
        /// </summary>
        public void EditDetail(DTO.Edit.LongBarcodeRuleDetailEditDTO ruleDetail)
        {
            // The line is found by its GUID; the rule is loaded but not checked, so an unknown
            // rule id leaves the line's current rule id in place.
            CheckReqired(ruleDetail);
            Init(ruleDetail.LONG_BARCODE_RULE_ID);
            InitDetail(ruleDetail.GUID);
            CheckDetailExist();
            SetDefault(ruleDetail);

            // Saved before mapping because the DTO mapping may overwrite LINE_ID.
            var lineId = detail.LINE_ID;
            WmsAutoMapper.Mapper.Map(ruleDetail, detail);
            detail.LONG_BARCODE_RULE_ID = rule?.LONG_BARCODE_RULE_ID ?? detail.LONG_BARCODE_RULE_ID;
            detail.LINE_ID = lineId;
            baseService.AutoFillModelData(detail);
            repo.Update(detail);
            UnitofWork.Commit();
        }

        /// <summary>
        /// Removes all filters of the line with this GUID.
        /// </summary>
        public void DeleteFilter(string guid)
        {
            // Removes only the filter rows; the line itself stays. The commit is called even when
            // there was nothing to remove.
            InitDetail(guid);
            CheckDetailExist();

            var filters = GetDetailFilters();
            if (filters.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_filter.RemoveRange(filters);
            }
            UnitofWork.Commit();
        }

        /// <summary>
        /// Replaces the filters of the line with this GUID by the given conditions, in one commit.
        /// </summary>
        public void RefreshFilter(string guid, List<DTO.Other.ConstraintSetValue> filters)
        {
            // Old and new rows go to the same context before one Commit; a null list only clears
            // the old filters.
            InitDetail(guid);
            CheckDetailExist();

            var olds = GetDetailFilters();
            if (olds.Count > 0)
            {
                UnitofWork.DataContext.long_barcode_rule_filter.RemoveRange(olds);
            }
            foreach (var f in filters ?? new List<DTO.Other.ConstraintSetValue>())
            {
                // Each new filter takes the line's rule id and LINE_ID, the keys GetDetailFilters
                // and GetAllFilters match on.
                var filter = new long_barcode_rule_filter
                {
                    LONG_BARCODE_RULE_ID = detail.LONG_BARCODE_RULE_ID,
                    LINE_ID = detail.LINE_ID,
                    SEQ_NO = f.sortId,
                    FILTER_TABLE = f.tableNameSC,
                    FILTER_FIELD = f.filedName,
                    OPERATOR = f.op,
                    FILTER_VALUE = f.val,
                    GROUP = f.group,
                    LOGIC = f.logic
                };
                baseService.AutoFillModelData(filter);
                UnitofWork.DataContext.long_barcode_rule_filter.Add(filter);
            }
            UnitofWork.Commit();
        }

        /// <summary>
        /// The analysis row belongs to the rule line RULE_LINE_ID; it takes a new GUID and the
        /// highest LINE_ID of that line's analysis rows plus 1.
        /// </summary>
        public string CreateAnalysis(DTO.Edit.LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis)
        {
            // RULE_LINE_ID.Value below is read only after CheckReqired has refused a missing
            // value; the line is found by rule id plus that LINE_ID.
            CheckReqired(ruleDetailAnalysis);
            Init(ruleDetailAnalysis.LONG_BARCODE_RULE_ID);
            CheckExist();
            InitDetail(ruleDetailAnalysis.RULE_LINE_ID.Value);
            CheckDetailExist();
            // Position checks run after InitDetail because they depend on the line's
            // ANALYSIS_TYPE.
            CheckReqiredByType(ruleDetailAnalysis);

            detailAnalysis = WmsAutoMapper.Mapper.Map<DTO.Edit.LongBarcodeRuleAnalysisEditDTO, long_barcode_rule_analysis>(ruleDetailAnalysis);
            detailAnalysis.GUID = CommonMethod.GenerateGUID();
            // Example: existing analysis LINE_IDs 1, 2 and 4 give 5; a line with no rows gives 1.
            detailAnalysis.LINE_ID = GetDetailAnalysis().Select(n => n.LINE_ID).DefaultIfEmpty(0).Max() + 1;
            baseService.AutoFillModelData(detailAnalysis);
            repo.Insert(detailAnalysis);
            UnitofWork.Commit();
            return detailAnalysis.GUID;
        }

        /// <summary>
        /// Same load and check order as CreateAnalysis, plus loading the row by GUID; its LINE_ID
        /// is kept across the mapping.
        /// </summary>
        public void EditAnalysis(DTO.Edit.LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis)
        {
            CheckReqired(ruleDetailAnalysis);
            Init(ruleDetailAnalysis.LONG_BARCODE_RULE_ID);
            CheckExist();
            InitDetail(ruleDetailAnalysis.RULE_LINE_ID.Value);
            CheckDetailExist();
            InitAnalysis(ruleDetailAnalysis.GUID);
            CheckAnalysisExist();
            CheckReqiredByType(ruleDetailAnalysis);

            var lineId = detailAnalysis.LINE_ID;
            WmsAutoMapper.Mapper.Map(ruleDetailAnalysis, detailAnalysis);
            detailAnalysis.LINE_ID = lineId;
            baseService.AutoFillModelData(detailAnalysis);
            repo.Update(detailAnalysis);
            UnitofWork.Commit();
        }

        /// <summary>
        /// Used by InitDetail(decimal); returns whatever single match repo.Get gives for rule id
        /// and LINE_ID.
        /// </summary>
        long_barcode_rule_detail GetDetail(string ruleId, decimal lineId)
        {
            return repo.Get<long_barcode_rule_detail>(n => n.LONG_BARCODE_RULE_ID == ruleId && n.LINE_ID == lineId);
        }

        /// <summary>
        /// The filters of the current line (matched on rule id and LINE_ID).
        /// </summary>
        List<long_barcode_rule_filter> GetDetailFilters()
        {
            return repo.GetByQuery<long_barcode_rule_filter>(n => n.LONG_BARCODE_RULE_ID == detail.LONG_BARCODE_RULE_ID && n.LINE_ID == detail.LINE_ID);
        }

        /// <summary>
        /// The analysis rows of the current line (RULE_LINE_ID is the line's LINE_ID), in position
        /// order.
        /// </summary>
        List<long_barcode_rule_analysis> GetDetailAnalysis()
        {
            return repo.GetQueryableByQuery<long_barcode_rule_analysis>(n => n.LONG_BARCODE_RULE_ID == detail.LONG_BARCODE_RULE_ID && n.RULE_LINE_ID == detail.LINE_ID)
                .OrderBy(n => n.START_INDEX).ToList();
        }

        /// <summary>
        /// Each CheckReqired overload throws on the first missing field, in the order written, so
        /// only one field is reported per call.
        /// </summary>
        void CheckReqired(DTO.Edit.LongBarcodeRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.LONG_BARCODE_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("LONG_BARCODE_RULE_ID")));
            }

            if (string.IsNullOrEmpty(rule.LONG_BARCODE_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("LONG_BARCODE_RULE_NAME")));
            }
        }

        void CheckReqired(DTO.Edit.LongBarcodeRuleDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.LONG_BARCODE_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("LONG_BARCODE_RULE_ID")));
            }

            if (string.IsNullOrEmpty(ruleDetail.ANALYSIS_TYPE))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("ANALYSIS_TYPE")));
            }

            if (string.IsNullOrEmpty(ruleDetail.CONTROL_FLAG))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("CONTROL_FLAG")));
            }
        }

        void CheckReqired(DTO.Edit.LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis)
        {
            if (string.IsNullOrEmpty(ruleDetailAnalysis.LONG_BARCODE_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("LONG_BARCODE_RULE_ID")));
            }

            if (!ruleDetailAnalysis.RULE_LINE_ID.HasValue)
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("RULE_LINE_ID")));
            }

            if (string.IsNullOrEmpty(ruleDetailAnalysis.FIELD))
            {
                throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("FIELD")));
            }
        }

        /// <summary>
        /// Applies only when the current line's ANALYSIS_TYPE equals the ByLength ordinal as text;
        /// other types get none of these position checks. Example: START_INDEX 3 and LAST_INDEX 6
        /// give a width of 4, so DECIMAL_DIGITS 5 is refused while 4 is accepted.
        /// </summary>
        void CheckReqiredByType(DTO.Edit.LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis)
        {
            if (detail.ANALYSIS_TYPE == (AnalysisType.ByLength.Ordinal()).ToString())
            {
                if (!ruleDetailAnalysis.START_INDEX.HasValue)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("START_INDEX")));
                }

                if (!ruleDetailAnalysis.LAST_INDEX.HasValue)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000664"), C.R("LAST_INDEX")));
                }

                if (ruleDetailAnalysis.START_INDEX.Value <= 0)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000665"), C.R("START_INDEX")));
                }

                if (ruleDetailAnalysis.LAST_INDEX.Value <= 0)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000665"), C.R("LAST_INDEX")));
                }

                if (ruleDetailAnalysis.LAST_INDEX.Value < ruleDetailAnalysis.START_INDEX.Value)
                {
                    throw new BusinessException(string.Format(C.R("Setting_000666"), C.R("LAST_INDEX"), C.R("START_INDEX")));
                }

                // A row may carry a date format or decimal digits, not both, since Analysis would
                // apply both to one slice.
                if (!string.IsNullOrEmpty(ruleDetailAnalysis.DATETIME_FORMAT))
                {
                    if (ruleDetailAnalysis.DECIMAL_DIGITS.HasValue)
                    {
                        throw new BusinessException(string.Format(C.R("不能同时设置{0}和{1}"), C.R("DATETIME_FORMAT"), C.R("DECIMAL_DIGITS")));
                    }
                }

                if (ruleDetailAnalysis.DECIMAL_DIGITS.HasValue)
                {
                    if (ruleDetailAnalysis.DECIMAL_DIGITS.Value < 0)
                    {
                        throw new BusinessException(string.Format(C.R("{0}必须大于等于0"), C.R("DECIMAL_DIGITS")));
                    }

                    if (ruleDetailAnalysis.DECIMAL_DIGITS.Value.HasDecimals())
                    {
                        throw new BusinessException(string.Format(C.R("{0}只能是整数"), C.R("DECIMAL_DIGITS")));
                    }

                    var num = ruleDetailAnalysis.LAST_INDEX.Value - ruleDetailAnalysis.START_INDEX.Value + 1;
                    if (ruleDetailAnalysis.DECIMAL_DIGITS.Value > num)
                    {
                        throw new BusinessException(string.Format(C.R("{0}不能大于{1}"), C.R("DECIMAL_DIGITS"), Convert.ToInt32(num)));
                    }
                }
            }
        }

        /// <summary>
        /// CheckExist, CheckDetailExist and CheckAnalysisExist read the fields set by the latest
        /// Init call; they do not load anything.
        /// </summary>
        void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000667"), C.R("LONG_BARCODE_RULE_ID"), ruleId));
            }
        }

        void CheckDetailExist()
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000668"), C.R("LONG_BARCODE_RULE_ID"), ruleId));
            }
        }

        void CheckAnalysisExist()
        {
            if (detailAnalysis == null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000668"), C.R("LONG_BARCODE_RULE_ID"), ruleId));
            }
        }

        /// <summary>
        /// Used by Create: the rule Init just loaded must be absent, so an existing id is refused.
        /// </summary>
        void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("Setting_000669"), C.R("LONG_BARCODE_RULE_ID"), ruleId));
            }
        }
    }
}
