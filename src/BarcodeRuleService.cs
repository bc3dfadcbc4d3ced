/*
 * Keeps barcode rules (rule, detail line and filter rows, plus regular expressions tied to detail
 * lines) and parses scanned barcodes by the rule assigned to an owner. Edits and searches go
 * through _baseDataEx and _crud. Parsing starts at GetBarcodeCheckAnalysis or
 * GetBarcodeAnalysisByBarcode, which read the owner's rule through CacheMethod; the first also
 * validates candidate lines in CheckBarcode. A BarcodeAnalysisReturn overload then runs each
 * line's PROCESS_LOGIC_SC: built-in splitters, a class created by name, a procedure via
 * GetProcedureData, stored expressions or an external API. Parsed fields are collected in
 * ExpandoObject instances through AddDynamicField, and IsMustAllMatch decides when expression
 * passes succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ConditionOperate;
using SCM.WMS7.Service.Common.ExtendThirdParty;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api;

namespace SCM.WMS7.Service
{
    public partial class BarcodeRuleService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IBarcodeRuleService
    {
        /// <summary>
        /// Base-data helper used for edit-model loading, dynamic searches, saves keyed by primary
        /// key, and deletes of single detail lines.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;

        /// <summary>
        /// Repository used for predicate queries, lookups by ID and predicate deletes; each
        /// predicate delete in this class is followed by _unitofWork.Commit in the same method.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;

        /// <summary>
        /// Gives access to the EF Core DataContext for untracked queries and stored-procedure
        /// calls, and to Commit for the batch deletes.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Work context passed to the rule cache and to custom analyzers, and used to resolve the
        /// API processor and its parameter builder at parse time.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>
        /// 是否必须全部正则匹配
        /// </summary>
        public bool IsMustAllMatch { get; set; }

        /// <summary>
        /// All four dependencies are stored as given; none of them is checked for null here.
        /// </summary>
        public BarcodeRuleService(BaseDataServiceEx baseDataEx,Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud, 
                Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            this._unity = unity;
        }
        
        /// <summary>
        /// The shared CommonMethod fill runs first with the work context, then the base service's
        /// own fill runs on the same model instance.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            //用于填充WMS_ORGID、CLIENT_ID、CREATE_USER、edit_user、edittime、createtime等字段
            CommonMethod.AutoFillModelData(oraModel,_unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除【条码规则】主从表[可批量删除主表，暂不支持批量删除从表数据]
        /// </summary>
        /// <param name="keyValues">条码规则主键ID</param>
        /// <returns></returns>
        public bool DeleteBarcodeRuleById(List<object[]> keyValues)
        {
            // Only the first element of each key array is read as the rule ID, so a key like
            // ["R1", "x"] contributes just "R1"; an empty array throws IndexOutOfRangeException.
            var ids = new List<string>();
            for (var i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Filter rows and detail lines are deleted before the rule rows themselves, and all
            // three predicate deletes come before the single Commit below.
            _crud.Delete<Model.Models.barcode_rule_filter>(d => ids.Contains(d.BARCODE_RULE_ID));
            _crud.Delete<Model.Models.barcode_rule_detail>(d => ids.Contains(d.BARCODE_RULE_ID));
            _crud.Delete<Model.Models.barcode_rule>(d => ids.Contains(d.BARCODE_RULE_ID));
            _unitofWork.Commit();

            // Cached copies of the three tables are cleared only after Commit returns; if Commit
            // throws, the exception leaves the method before any cache is touched.
            Common.CacheMethod.ClearCache<Model.Models.barcode_rule>();
            Common.CacheMethod.ClearCache<Model.Models.barcode_rule_detail>();
            Common.CacheMethod.ClearCache<Model.Models.barcode_rule_filter>();

            // Returns true whenever no exception is thrown, even when none of the IDs matched a
            // row.
            return true;
        }
        /// <summary>
        /// 删除【条码规则】从表数据[暂不支持批量删除从表数据]
        /// </summary>
        /// <returns></returns>
        public bool DeleteBarcodeRuleDetail(List<BarcodeRuleDetailQueryDTO> query)
        {
            // Each DTO is deleted by its composite key, BARCODE_RULE_ID plus LINE_ID, with one
            // base-data call per item; an empty list deletes nothing and still returns true.
            foreach (var item in query)
            {
                _baseDataEx.Delete<Model.Models.barcode_rule_detail>(item.BARCODE_RULE_ID,item.LINE_ID);//调用基础数据删除方法
            }
            return true;
        }
        
        public BarcodeRuleEditDTO GetBarcodeRuleEditDTOById(string BarcodeRuleId)
        {
            var result = _baseDataEx.GetEditModel<barcode_rule, BarcodeRuleEditDTO>(BarcodeRuleId);
            return result;
        }
        public BarcodeRuleDetailEditDTO GetBarcodeRuleDetailEditDTOById(BarcodeRuleDetailQueryDTO query)
        {
            // Detail lines are keyed by the rule ID together with LINE_ID, so both parts of the
            // query DTO must be filled.
            var result = _baseDataEx.GetEditModel<barcode_rule_detail, BarcodeRuleDetailEditDTO>(query.BARCODE_RULE_ID, query.LINE_ID);
            return result;
        }

        public List<BarcodeRuleFilterQueryDTO> GetBarcodeRuleFilterQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Runs the dynamic search on the filter table; every search method in this class
            // passes the same empty string, null and "PC" arguments to the base-data helper.
            return _baseDataEx.GetQueryModeList<barcode_rule_filter, BarcodeRuleFilterQueryDTO>(seachParameters,"",null,"PC");
        }

        public List<BarcodeRuleQueryDTO> GetBarcodeRuleAllDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Builds each rule with its active detail lines and their filters using three queries
            // in total, then joins the rows in memory instead of querying once per rule.
            List<BarcodeRuleQueryDTO> listRule = GetBarcodeRuleQueryDTOByParam(seachParameters);
            if (listRule != null && listRule.Count > 0)
            {
                List<string> barcoderuleids =listRule.Select(s=>s.BARCODE_RULE_ID).Distinct().ToList();
                // Only details with IS_ACTIVE "Y" are read, so inactive lines and their filters
                // never appear in the result.
                List<barcode_rule_detail> listRuleDetail = _crud.GetByQuery<barcode_rule_detail>(q=>barcoderuleids.Contains(q.BARCODE_RULE_ID)&&q.IS_ACTIVE=="Y"); 
                // lineids spans all selected rules, so the filter query can return rows for a line
                // number that belongs to another rule; the in-memory match on both rule ID and
                // LINE_ID below discards those rows.
                List<decimal> lineids=listRuleDetail.Select(s=>s.LINE_ID).Distinct().ToList();
                List<barcode_rule_filter> listRuleFilter = _crud.GetByQuery<barcode_rule_filter>(q=>barcoderuleids.Contains(q.BARCODE_RULE_ID)&&lineids.Contains((decimal)q.LINE_ID));
                if (listRuleDetail!=null)
                {
                    foreach (var item in listRule)
                    {
                        // The search result is matched to details by BARCODE_RULE_ID alone; a rule
                        // with no active line skips the inner work entirely.
                        var detaillist =listRuleDetail.Where(w=>w.BARCODE_RULE_ID==item.BARCODE_RULE_ID);
                        if (detaillist!=null&&detaillist.Any())
                        {
                            // Lines are appended in LINE_ID order and each line's filters in
                            // SEQ_NO order, so lines stored as 3, 1, 2 come out as 1, 2, 3.
                            foreach (var detailitem in detaillist.OrderBy(o=>o.LINE_ID))
                            {
                                BarcodeRuleDetailQueryDTO detailDto = new BarcodeRuleDetailQueryDTO();
                                detailDto =WmsAutoMapper.Mapper.Map<barcode_rule_detail, BarcodeRuleDetailQueryDTO>(detailitem);
                                var detailBarcodeRuleFilters =listRuleFilter.Where(w=>w.BARCODE_RULE_ID==item.BARCODE_RULE_ID&&w.LINE_ID==detailitem.LINE_ID);
                                if (detailBarcodeRuleFilters!=null&&detailBarcodeRuleFilters.Any())
                                {
                                    // A line with no filters keeps whatever detailFilters value
                                    // the mapper produced for it.
                                    detailDto.detailFilters = WmsAutoMapper.Mapper.Map<List<barcode_rule_filter>, List<BarcodeRuleFilterQueryDTO>>( detailBarcodeRuleFilters.OrderBy(o=>o.SEQ_NO).ToList());
                                }
                                // details is created only when the first line is added, so a rule
                                // without active lines keeps the value the search mapping gave it.
                                if (item.details==null)
                                {
                                    item.details=new List<BarcodeRuleDetailQueryDTO>();
                                }
                                item.details.Add(detailDto);
                            }
                        }
                    }
                }
                
            }
            
            // A null or empty search result is returned as it came, with no detail queries run.
            return listRule;
        }
        public List<BarcodeRuleQueryDTO> GetBarcodeRuleQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<barcode_rule, BarcodeRuleQueryDTO>(seachParameters,"",null,"PC");
        }

        public List<BarcodeRuleDetailQueryDTO> GetBarcodeRuleDetailQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<barcode_rule_detail, BarcodeRuleDetailQueryDTO>(seachParameters,"",null,"PC");
        }
        
        public bool SaveBarcodeRule(BarcodeRuleEditDTO BarcodeRuleDto)
        {
            // The save is keyed by BARCODE_RULE_ID; whether it inserts or updates is decided
            // inside the base-data helper.
            _baseDataEx.SaveModel<barcode_rule, BarcodeRuleEditDTO>(BarcodeRuleDto, BarcodeRuleDto.BARCODE_RULE_ID);

            return true;
        }
        public bool SaveBarcodeRuleDetail(BarcodeRuleDetailEditDTO DetailDto)
        {
            // A detail without a line number is a new line after the rule's highest one.
            if (DetailDto.LINE_ID.GetValueOrDefault() == 0)
            {
                DetailDto.LINE_ID = (_crud.GetByQuery<barcode_rule_detail>(q => q.BARCODE_RULE_ID == DetailDto.BARCODE_RULE_ID).Select(s => (decimal?)s.LINE_ID).Max() ?? 0) + 1;
            }
            // The save is keyed by the rule ID plus the line number, either the one supplied or
            // the one chosen above.
            _baseDataEx.SaveModel<barcode_rule_detail, BarcodeRuleDetailEditDTO>(DetailDto, DetailDto.BARCODE_RULE_ID, DetailDto.LINE_ID);

            return true;
        }
        #region 正则表达式范围解析
        /// <summary>
        /// 查询[正则表达式]数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<RegularExpressionQueryDTO> GetRegularExpressionQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Searches the expression rows that the CustomizedRegular logic and GetRegularCode
            // later apply by rule ID and line.
            return _baseDataEx.GetQueryModeList<rule_regular_expression, RegularExpressionQueryDTO>(seachParameters, "", null,"PC");
        }

        /// <summary>
        /// 保存正则表达式
        /// </summary>
        public bool SaveRegularExpression(RegularExpressionEditDTO RegularExpressionDto)
        {
            // A row without a GUID is a new one.
            if (string.IsNullOrEmpty(RegularExpressionDto.GUID))
            {
                // The new GUID is written into the caller's DTO, so after the save that object
                // carries the key the row was stored under.
                RegularExpressionDto.GUID = CommonMethod.GenerateGUID();
            }
            _baseDataEx.SaveModel<rule_regular_expression, RegularExpressionEditDTO>(RegularExpressionDto, RegularExpressionDto.GUID);
            return true;
        }

        /// <summary>
        /// 删除正则表达式
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public bool DeleteRegularExpression(string guids)
        {
            // Empty entries are dropped, so "a,,b," yields two keys; an empty string or one made
            // only of commas yields none and returns false without touching the database.
            List<string> keylist = guids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (keylist.Count > 0)
            {
                // Every row whose GUID is in the list is deleted and committed at once; a GUID
                // with no row is simply not matched.
                _crud.Delete<rule_regular_expression>(d => keylist.Contains(d.GUID));
                _unitofWork.Commit();
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region 条码规则解析
        /// <summary>
        /// 条码规则检测
        /// </summary>
        /// <param name="ownerid">货主代码</param>
        /// <param name="barcodetype">条码类型</param>
        /// <param name="businesstype">业务类型</param>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public object GetBarcodeCheckAnalysis(string ownerid, string barcodetype, string businesstype, string barcode)
        {
            // The checks run in this order: owner ID given, owner found, owner has a rule, rule
            // found in the cache, at least one candidate line. Each failure throws a
            // BusinessException with its own resource message.
            if (string.IsNullOrEmpty(ownerid))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000631"));
            }
            var ownerInfo = _crud.GetByID<owner>(ownerid);
            if (ownerInfo == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Setting_000632"), ownerid));
            }

            if (string.IsNullOrEmpty(ownerInfo.BARCODE_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Setting_000633"), ownerid));
            }
            // The rule and its detail lines are read through CacheMethod rather than straight from
            // the database.
            var ruleEditDto = Common.CacheMethod.GetBarcodeRule(ownerInfo.BARCODE_RULE_ID, _unity);
            if (ruleEditDto == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000634"));
            }
            // Candidates are details whose BARCODE_FIELD equals barcodetype; a blank businesstype
            // skips the BUSINESS_TYPE_SC filter, while a given one keeps only exact matches.
            var rule = ruleEditDto.BarcodeRuleDetailList.Where(w => w.BARCODE_FIELD == barcodetype).ToList();
            if (!string.IsNullOrEmpty(businesstype))
            {
                rule = rule.Where(w => w.BUSINESS_TYPE_SC == businesstype).ToList();
            }
            if (!rule.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000635"));
            }

            // CheckBarcode yields one result per candidate line; lines marked "Y" carry their
            // detail DTO in DATA and go on to parsing in their original order.
            var listresut = CheckBarcode(ruleEditDto.BARCODE_RULE_ID, rule, barcode);
            var slist = listresut.Where(f => f.IS_OK == "Y").ToList();
            if (slist != null && slist.Any())
            {
                var data = slist.Select(s => s.DATA as BarcodeRuleDetailEditDTO).ToList();
                // The first passing line whose processing logic returns a value decides the object
                // handed back; see BarcodeAnalysisReturn.
                return BarcodeAnalysisReturn(data, barcode, barcodetype, ownerid);
            }
            else
            {
                // With no passing line every result is "N", and the message of the first
                // candidate's failure is the one thrown; failures of later candidates are not
                // reported.
                if (listresut.Where(f => f.IS_OK == "N").ToList().Any())
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(listresut.First().ERROR_MSG);
                }
                else
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000636"));
                }
            }
        }
        /// <summary>
        /// 返回条码解析码
        /// </summary>
        /// <param name="ruleid"></param>
        /// <param name="ruledetailList"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private List<SyncResult> CheckBarcode(string ruleid, List<BarcodeRuleDetailEditDTO> ruledetailList, string barcode)
        {
            // Records exactly one SyncResult per candidate line. A line's checks run in a fixed
            // order and stop at its first failure: barcode type, fixed length, minimum length,
            // maximum length, required character, then the filter constraints. Only a line that
            // passes all of them is marked "Y".
            List<SyncResult> listsyncResult = new List<SyncResult>();
            // LINE_ID.Value assumes every candidate has a line number; a null LINE_ID throws
            // InvalidOperationException here.
            List<decimal> lineids = ruledetailList.Select(s => s.LINE_ID.Value).ToList();
            // Filters for all candidate lines are read in one query and split per line in memory
            // below.
            var filterList = _crud.GetByQuery<barcode_rule_filter>(q => q.BARCODE_RULE_ID == ruleid && lineids.Contains(q.LINE_ID.Value));
            foreach (var item in ruledetailList)
            {
                #region 条码规则 类型范围
                // An empty BARCODE_TYPE skips the character-class check for this line.
                if (!string.IsNullOrEmpty(item.BARCODE_TYPE))
                {
                    if (!CheckBarocdeType(item.BARCODE_TYPE, barcode))
                    {
                        listsyncResult.Add(new SyncResult()
                        {
                            DATA_ID = item.BARCODE_RULE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000637")
                        });
                        continue;
                    }
                }
                #endregion
                #region 固定长度、最大、最小
                // A length limit that is not greater than zero disables its check. For example
                // FIXED_LENGTH 13 rejects a 12-character barcode with Setting_000638, and the
                // later checks are not run for that line.
                if (item.FIXED_LENGTH > 0 && barcode.Length != item.FIXED_LENGTH)
                {
                    listsyncResult.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000638")
                    });
                    continue;
                }

                // With MIN_LENGTH 8 and MAX_LENGTH 20, lengths 8 to 20 pass; length 7 fails here
                // and length 21 fails at the maximum check.
                if (item.MIN_LENGTH > 0 && barcode.Length < item.MIN_LENGTH)
                {
                    listsyncResult.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000639")
                    });
                    continue;
                }

                if (item.MAX_LENGTH > 0 && barcode.Length > item.MAX_LENGTH)
                {
                    listsyncResult.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000640")
                    });
                    continue;
                }
                #endregion
                #region 是否包含特定字符固定长度、最大、最小
                // FIXED_CHAR is a case-sensitive ordinal substring test, so FIXED_CHAR "-" needs
                // at least one hyphen anywhere in the barcode.
                if (!string.IsNullOrEmpty(item.FIXED_CHAR) && !barcode.Contains(item.FIXED_CHAR))
                {
                    listsyncResult.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000641")
                    });
                } //检查条码是否存在某些固定字符
                else
                {
                    // Filters are selected by both rule ID and LINE_ID; a line with no filters
                    // passes this step, because CheckConstraint returns true for an empty list.
                    bool isOk = CheckConstraint(filterList.Where(w => w.BARCODE_RULE_ID == item.BARCODE_RULE_ID && w.LINE_ID == item.LINE_ID).ToList(), barcode);
                    if (isOk == false)
                    {
                        listsyncResult.Add(new SyncResult()
                        {
                            DATA_ID = item.BARCODE_RULE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000642")
                        });
                    }
                    else
                    {
                        // A passing result keeps the detail DTO in DATA, which
                        // GetBarcodeCheckAnalysis casts back to BarcodeRuleDetailEditDTO.
                        listsyncResult.Add(new SyncResult()
                        {
                            DATA_ID = item.BARCODE_RULE_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("Setting_000643"),
                            DATA= item
                        });
                    }
                }

                #endregion

            }
            return listsyncResult;
        }
        /// <summary>
        /// 条码类型判断
        /// </summary>
        /// <param name="barcodeType"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private bool CheckBarocdeType(string barcodeType, string barcode)
        {
            // Maps a type code to a whole-string pattern. "Digit" accepts "012345".
            // "CharAfterDigit" needs letters followed by digits, so "AB12" passes and "12AB"
            // fails. "DigitAfterChar" is the reverse and passes "12AB". An empty barcode fails
            // every pattern.
            switch (barcodeType)
            {
                case "Digit":
                    Regex regexDigit = new Regex("^[0-9]{1,}$", RegexOptions.IgnoreCase);
                    return regexDigit.IsMatch(barcode);
                case "Char":
                    Regex regexChar = new Regex("^[A-Za-z]{1,}$", RegexOptions.IgnoreCase);
                    return regexChar.IsMatch(barcode);
                case "CharAfterDigit":
                    Regex regexCharAfterDigit = new Regex("^[A-Za-z]{1,}[0-9]{1,}$", RegexOptions.IgnoreCase);
                    return regexCharAfterDigit.IsMatch(barcode);
                case "DigitAfterChar":
                    Regex regexDigitAfterChar = new Regex("^[0-9]{1,}[A-Za-z]{1,}$", RegexOptions.IgnoreCase);
                    return regexDigitAfterChar.IsMatch(barcode);
                // "Mixed" only requires a non-empty barcode; any code not listed returns false, so
                // that line fails its type check.
                case "Mixed":
                    return barcode.Length > 0;
                default:
                    return false;
            }
        }
        /// <summary>
        /// 返回值，规则中的哪个值
        /// </summary>
        /// <param name="filterList"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private bool CheckConstraint(List<barcode_rule_filter> filterList, string barcode)
        {
            // Every filter must match: the first mismatch returns false, and an empty list returns
            // true. Each filter's OPERATOR selects the string comparison built by
            // ConditionOperateBuilder, which is applied as IsMatch(barcode, FILTER_VALUE).
            foreach (var detailFilter in filterList)
            {
                string constraintValue = detailFilter.FILTER_VALUE;
                IConditionOperate condition = ConditionOperateBuilder.Create(detailFilter.OPERATOR, typeof(string));
                if (!condition.IsMatch(barcode, constraintValue))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 条码解析返回，根据剩余字符进步解析、此处只取货主编码的解析逻辑
        /// </summary>
        /// <param name="ruledetailList"></param>
        /// <param name="barcode"></param>
        /// <param name="barcodetype"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private object BarcodeAnalysisReturn(List<BarcodeRuleDetailEditDTO> ruledetailList, string barcode,
            string barcodetype, string ownerId)
        {
            // Returns from the first line whose branch reaches a return statement. The
            // CustomizedFunction and CustomizedAPI branches return unconditionally, even when
            // their result is null; CustomizedProc and CustomizedRegular return only when they
            // produce a value, and otherwise the next line is tried.
            foreach (var ruleModel in ruledetailList)
            {
                // A blank PROCESS_LOGIC_SC is written back onto the DTO as "ConfigureRule"; that
                // value has no case below, so such a line is skipped.
                if (string.IsNullOrEmpty(ruleModel.PROCESS_LOGIC_SC))
                {
                    ruleModel.PROCESS_LOGIC_SC = "ConfigureRule";
                }

                var processLogic = ruleModel.PROCESS_LOGIC_SC;

                switch (processLogic)
                {
                    // Built-in splitters are chosen by an exact RULE_CALL_NAME match; any other
                    // name falls through to CustomizedProcessBarcodeAnalysis, which loads an
                    // implementation by name.
                    case "CustomizedFunction":
                        if (ruleModel.RULE_CALL_NAME == "水井坊箱码解析规则")
                        {
                            return LORRETRABarCodeRule(barcode);
                        }

                        if (ruleModel.RULE_CALL_NAME == "沃尔玛二维码解析规则")
                        {
                            var jalvaviaResult = JalvaViaGetBarocdeCheckAnalysis(barcode, ruleModel, barcodetype);
                            return jalvaviaResult;
                        }

                        if (ruleModel.RULE_CALL_NAME == "牧原食品二维码解析规则")
                        {
                            return prilalixBarCodeRule(barcode);
                        }

                        if (ruleModel.RULE_CALL_NAME == "光大条码规则")
                        {
                            return brinezoBarCodeRule(barcode);
                        }

                        if (ruleModel.RULE_CALL_NAME == "正泰新能条码规则")
                        {
                            return ralbenoBarCodeRule(barcode, ruleModel, barcodetype);
                        }

                        return CustomizedProcessBarcodeAnalysis(barcode, ruleModel, barcodetype);

                    case "CustomizedProc":
                        // Looks up an active customized_function bound to BARCODE_RULE_DETAIL by
                        // RULE_CALL_NAME; the row's CALL_NAME, not its function code, is the
                        // procedure that is called.
                        var proc = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w =>
                            w.FUNCTION_CODE == ruleModel.RULE_CALL_NAME && w.CALL_TABLE == "BARCODE_RULE_DETAIL" &&
                            w.IS_ACTIVE == "Y").FirstOrDefault();
                        if (proc == null)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                                Quantum.FrameWorkCore.WebUI.C.R("Setting_000644"));
                        }

                        // A positive PROCPARAMETER_NUM passes the barcode and the owner ID as two
                        // parameters; otherwise only the barcode is passed.
                        if (proc.PROCPARAMETER_NUM > 0)
                        {
                            var dataTable = GetProcedureData(proc.CALL_NAME, barcode, ownerId);
                            if (dataTable != null && dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
                            {
                                // Only the first row becomes an object, because the return inside
                                // the loop exits on the first pass. Each column becomes a string
                                // field named after the column, and DBNull values become empty
                                // strings.
                                for (var k = 0; k < dataTable.Rows.Count; k++)
                                {
                                    dynamic dic = new ExpandoObject();
                                    for (var i = 0; i < dataTable.Columns.Count; i++)
                                    {
                                        AddDynamicField(dic, dataTable.Columns[i].ColumnName,
                                            dataTable.Rows[k][i].ToString());
                                    }

                                    if (dataTable.Rows.Count > 0)
                                    {
                                        return dic;
                                    }
                                }
                            }
                        }
                        else
                        {
                            var dataTable = GetProcedureData(proc.CALL_NAME, barcode);
                            if (dataTable != null && dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
                            {
                                for (var k = 0; k < dataTable.Rows.Count; k++)
                                {
                                    dynamic dic = new ExpandoObject();
                                    for (var i = 0; i < dataTable.Columns.Count; i++)
                                    {
                                        AddDynamicField(dic, dataTable.Columns[i].ColumnName,
                                            dataTable.Rows[k][i].ToString());
                                    }

                                    if (dataTable.Rows.Count > 0)
                                    {
                                        return dic;
                                    }
                                }
                            }
                        }

                        // When the procedure returns no rows or no columns, the switch breaks and
                        // the next line is tried.
                        break;

                    case "CustomizedRegular":

                        // The line's expressions are applied in SEQ_NO order and all write into
                        // one result object, so a later expression's field replaces an earlier
                        // field with the same name.
                        var list = _unitofWork.DataContext.rule_regular_expression.AsNoTracking().Where(w =>
                            w.RULE_ID == ruleModel.BARCODE_RULE_ID && w.LINE_ID == ruleModel.LINE_ID &&
                            w.FROM_TABLE == "BARCODE_RULE_DETAIL").OrderBy(o => o.SEQ_NO).ToList();
                        if (list == null || list.Count == 0)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                                Quantum.FrameWorkCore.WebUI.C.R("Setting_000645"));
                        }

                        dynamic jalvaviaDto = null;
                        bool isMatchOk = true;
                        foreach (var entity in list)
                        {
                            // The flag is reset for each expression. With IsMustAllMatch off it is
                            // true for every expression, so the loop runs to the end. With it on,
                            // an expression passes only when its matches fill every name in
                            // FIELD_NAME; "LOT_NUM,QTY" needs two matches that have a capture
                            // group, and an expression without FIELD_NAME cannot pass.
                            isMatchOk = !IsMustAllMatch; //根据是否必须全部正则匹配设置bool值
                            var fieldList = new List<string>();
                            int fieldNameIndex = 0;
                            if (!string.IsNullOrEmpty(entity.FIELD_NAME))
                            {
                                fieldList = entity.FIELD_NAME.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .ToList();
                            }

                            // Each match contributes only its first capture group; a pattern
                            // without a group adds nothing, because Groups.Count is then 1.
                            Regex regex = new Regex(entity.REGULAR_EXPRESSION);
                            var matches = regex.Matches(barcode);
                            foreach (Match match in matches)
                            {
                                if (match.Success && match.Groups.Count > 1)
                                {
                                    //对象定义
                                    if (!string.IsNullOrEmpty(entity.FIELD_NAME))
                                    {
                                        if (jalvaviaDto == null)
                                        {
                                            jalvaviaDto = new ExpandoObject();
                                        }

                                        // Names are consumed one per match in order: with
                                        // FIELD_NAME "LOT_NUM,QTY" and the pattern (\d{4}) on
                                        // "AB1234CD5678", LOT_NUM becomes "1234" and QTY becomes
                                        // "5678"; matches after the last name are ignored.
                                        if (fieldNameIndex < fieldList.Count && match.Groups[1] != null)
                                        {
                                            AddDynamicField(jalvaviaDto, fieldList[fieldNameIndex],
                                                Convert.ToString(match.Groups[1]).Trim());
                                            fieldNameIndex = fieldNameIndex + 1;
                                            if (!isMatchOk && fieldNameIndex == fieldList.Count)
                                            {
                                                isMatchOk = true;
                                            }
                                        }
                                    }
                                    else if (match.Groups[1] != null &&
                                             !string.IsNullOrEmpty(match.Groups[1].ToString().Trim()))
                                    {
                                        // jalvaviaDto is created here if no earlier expression
                                        // with FIELD_NAME created it.
                                        if (jalvaviaDto == null)
                                        {
                                            jalvaviaDto = new ExpandoObject();
                                        }
                                        // Without FIELD_NAME every non-blank group is stored under
                                        // the barcodetype key, so when there are several matches
                                        // only the last value remains.
                                        AddDynamicField(jalvaviaDto, barcodetype, match.Groups[1].ToString().Trim());
                                    }
                                }
                            }

                            // A failed expression under all-match stops the remaining expressions
                            // from being applied.
                            if (isMatchOk == false)
                            {
                                break;
                            }
                        }

                        // If an expression produced no fields while all-match is off, jalvaviaDto
                        // can still be null. In that case null is returned here and the loop
                        // stops.
                        if (isMatchOk == true)
                        {
                            return jalvaviaDto;
                        }

                        // Reached only when isMatchOk is false, which requires IsMustAllMatch; the
                        // next line is then tried.
                        break;
                    case "CustomizedAPI":
                        // The line's API_ADDRESS is the only setting copied into the settings DTO.
                        var settingDTO = new ExtendThirdPartySettingDTO
                        {
                            API_ADDRESS = ruleModel.API_ADDRESS
                        };

                        // Both the processor and the parameter builder are resolved on each call;
                        // Init fills the builder with the barcode and owner ID before SetParams
                        // hands it to the processor, and Execute's result is returned as it is.
                        var extendThirdPartyProcessor = _unity.Resolve<IExtendThirdPartyProcessor>();
                        var generateBarcodeAnalysisApiParams = _unity.Resolve<GenerateBarcodeAnalysisApiParams>();
                        generateBarcodeAnalysisApiParams.Init(barcode, ownerId);

                        extendThirdPartyProcessor.SetParams(generateBarcodeAnalysisApiParams);
                        return extendThirdPartyProcessor.Execute(settingDTO);
                }
            }

            // Reached when no line's branch returned a value.
            return null;
        }

        #region 自定义处理逻辑

        /// <summary>
        /// 自定义条码解析处理
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="barcodeRule">条码规则明细明细</param>
        /// <param name="barcodetype">条码类型</param>
        /// <returns>自定义条码解析结果</returns>
        private object CustomizedProcessBarcodeAnalysis(string barcode, BarcodeRuleDetailEditDTO barcodeRule, string barcodetype)
        {
            // A blank barcode, a missing detail or blank RULE_CALL_NAME, and no active
            // customized_function for that name each throw a BusinessException before anything is
            // created.
            if (string.IsNullOrWhiteSpace(barcode))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("传入条码为空,请检查！"));
            }
            if (barcodeRule == null || string.IsNullOrWhiteSpace(barcodeRule?.RULE_CALL_NAME))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("条码规则明细规则调用名为空,请检查！"));
            }
            var procdetail = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w =>
                w.FUNCTION_CODE == barcodeRule.RULE_CALL_NAME && w.CALL_TABLE == "BARCODE_RULE_DETAIL" &&
                w.IS_ACTIVE == "Y").FirstOrDefault();
            if (procdetail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("调用规则" + barcodeRule?.RULE_CALL_NAME + "未查询到或未启用,请检查！"));
            }
            // Only FUNCTION_TYPE "CustomizedFunction" is handled; any other type returns null,
            // which BarcodeAnalysisReturn still returns as the result.
            if (procdetail.FUNCTION_TYPE == "CustomizedFunction")
            {
                try
                {
                    // The type named by CALL_NAME is created through CommonMethod.MakeInstance
                    // with the work context as its single constructor argument, and it is used
                    // through ICustomizedBarcodeAnalysis.
                    var item = CommonMethod.MakeInstance<IService.BarcodeAnalysis.ICustomizedBarcodeAnalysis>(null,
                        procdetail.CALL_NAME, null, new object[] { _unity });
                    if (item == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("调用规则" + barcodeRule?.RULE_CALL_NAME + "未找到实现,请检查！"));
                    }

                    return item.BarcodeAnalysis(barcode, barcodeRule, barcodetype);
                }
                catch (Exception e)
                {
                    // Any failure, including the not-found BusinessException thrown inside the
                    // try, is logged with the CALL_NAME and then rethrown unchanged.
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"[{procdetail.CALL_NAME}]构建处理失败");
                    LogExExt.LogFullException("CustomizedProcessBarcodeAnalysis-CreateInstance", e);

                    throw;
                }
            }

            return null;

        }

        /// <summary>
        /// Upserts a key into an ExpandoObject through its key/value collection view. A new key is
        /// added; an existing key is removed and added again with the new value, so the last write
        /// wins. The same object is returned.
        /// </summary>
        private static object AddDynamicField(dynamic d, string key, string value)
        {
            ICollection<KeyValuePair<string, object>> dynamicAsDictionary = d as ICollection<KeyValuePair<string, object>>;
            // The entries are copied into a dictionary only to test whether the key is already
            // there.
            if (!dynamicAsDictionary.ToDictionary(k => k.Key, v => v.Value).ContainsKey(key))
            {
                dynamicAsDictionary.Add(new KeyValuePair<string, object>(key, value));
            }
            else
            {
                dynamicAsDictionary.Remove(dynamicAsDictionary.First(f => f.Key == key));
                dynamicAsDictionary.Add(new KeyValuePair<string, object>(key, value));
            }

            return d;
        }

        private DataTable GetProcedureData(string callName, params string[] values)
        {
            var context = _unitofWork.DataContext;
            var connection = context.Database.GetDbConnection();
            // The connection is opened only if it was not open already, and the finally block
            // closes it only in that case, so a connection that was already open stays open.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    var names = new List<string>();
                    for (var i = 0; i < values.Length; i++)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@p" + i;
                        parameter.Value = values[i] ?? string.Empty;
                        command.Parameters.Add(parameter);
                        names.Add(parameter.ParameterName);
                    }
                    command.CommandText = $"CALL {callName}({string.Join(",", names)});";
                    // The command joins the context's current transaction when there is one, so
                    // the procedure runs inside that transaction.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    using (var reader = command.ExecuteReader())
                    {
                        var table = new DataTable();
                        // DataTable.Load builds the columns from the reader's schema and then
                        // reads all rows of the result.
                        table.Load(reader);
                        return table;
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
        /// <summary>
        /// 通过条码解析明细指定字段
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="barcodefield"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public List<string> GetBarcodeAnalysisByBarcode(string ownerid, string barcodefield, string barcode,bool isDistinct=true)
        {
            // Returns every value parsed for one barcode field instead of a single object. Unlike
            // GetBarcodeCheckAnalysis, a blank owner ID or an owner without a rule yields an empty
            // list rather than an error, and the lines are neither filtered by business type nor
            // validated by CheckBarcode.
            if (string.IsNullOrEmpty(ownerid))
            {
                return new List<string>();
            }
            var ownerInfo = _crud.GetByID<owner>(ownerid);
            if (ownerInfo == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Setting_000632"), ownerid));
            }

            if (string.IsNullOrEmpty(ownerInfo.BARCODE_RULE_ID))
            {
                return new List<string>();
            }
            var ruleEditDto = Common.CacheMethod.GetBarcodeRule(ownerInfo.BARCODE_RULE_ID, _unity);
            if (ruleEditDto == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000634"));
            }
            // If no line has this BARCODE_FIELD the list is empty, and so is the result.
            var rule = ruleEditDto.BarcodeRuleDetailList.Where(w => w.BARCODE_FIELD == barcodefield).ToList();
           
            // The bool argument selects the List<string> overload of BarcodeAnalysisReturn rather
            // than the object overload.
            return BarcodeAnalysisReturn(rule, barcode, ownerid, isDistinct);
        }
        /// <summary>
        /// 返回条码解析码
        /// </summary>
        /// <param name="ruledetailList"></param>
        /// <param name="barcode"></param>
        /// <param name="ownerId"></param>
        /// <param name="isDistinct"></param>
        /// <returns></returns>
        private List<string> BarcodeAnalysisReturn(List<BarcodeRuleDetailEditDTO> ruledetailList, string barcode, string ownerId, bool isDistinct=true)
        {
            //返回结果
            var returnList = new List<string>();
            // Unlike the object overload, results from every line are collected. Only
            // CustomizedProc and CustomizedRegular lines contribute; every other logic value,
            // including the defaulted "ConfigureRule", is skipped.
            foreach (var ruleModel in ruledetailList)
            {
                if (string.IsNullOrEmpty(ruleModel.PROCESS_LOGIC_SC))
                {
                    ruleModel.PROCESS_LOGIC_SC = "ConfigureRule";
                }

                string processLogic = ruleModel.PROCESS_LOGIC_SC;

                switch (processLogic)
                {
                    case "CustomizedProc":
                        var proc = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w => w.FUNCTION_CODE == ruleModel.RULE_CALL_NAME && w.CALL_TABLE == "BARCODE_RULE_DETAIL" && w.IS_ACTIVE == "Y").FirstOrDefault();
                        if (proc == null)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000644"));
                        }
                        // The procedure is picked and called the same way as in the object
                        // overload, but here the first column of every returned row is kept.
                        if (proc.PROCPARAMETER_NUM > 0)
                        {
                            var dataTable = GetProcedureData(proc.CALL_NAME, barcode, ownerId);
                            if (dataTable != null && dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
                            {
                                for (int k = 0; k < dataTable.Rows.Count; k++)
                                {
                                    // Rows ("A", ...) and ("B", ...) add "A" and then "B"; DBNull
                                    // values are added as empty strings.
                                    returnList.Add(dataTable.Rows[k][0].ToString());
                                }
                            }
                        }
                        else
                        {
                            var dataTable = GetProcedureData(proc.CALL_NAME, barcode);
                            if (dataTable != null && dataTable.Rows.Count > 0)
                            {
                                for (int k = 0; k < dataTable.Rows.Count; k++)
                                {
                                    returnList.Add(dataTable.Rows[k][0].ToString());
                                }
                            }
                        }
                        break;
                    case "CustomizedRegular":
                        //获取指定货主下的指定明细条码解析规则、
                        var list = _unitofWork.DataContext.rule_regular_expression.AsNoTracking().Where(w => w.RULE_ID==ruleModel.BARCODE_RULE_ID&& w.LINE_ID==ruleModel.LINE_ID&& w.FROM_TABLE== "BARCODE_RULE_DETAIL").OrderBy(o=>o.SEQ_NO).ToList();
                        if (list == null || list.Count == 0)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Setting_000645"));
                        }

                        // Every match of every expression is kept. A match counts only when the
                        // pattern has exactly one capture group and that group is not blank, and
                        // the group text is added without trimming.
                        foreach (var entity in list)
                        {

                            Regex regex = new Regex(entity.REGULAR_EXPRESSION);
                            var matches = regex.Matches(barcode);
                            foreach (Match match in matches)
                            {
                                if (match.Success && match.Groups.Count==2&& match.Groups[1] != null && !string.IsNullOrEmpty(match.Groups[1].ToString().Trim()))
                                {
                                    returnList.Add(match.Groups[1].ToString());
                                }
                            }
                        }
                        break;
                    case "ConfigureRule":
                        continue;
                    case "CustomizedFunction":
                        continue;

                    case "CustomizedDll":
                        continue;

                    default:
                        continue;
                }
            }

            // Distinct removes repeated values, such as the same code found by two expressions;
            // pass false to keep one entry per hit.
            if (isDistinct)
            {
                return returnList.Distinct().ToList();
            }
            else
            {
                return returnList;
            }
        }
        #endregion


        /// <summary>
        /// Splits a labelled text where six values follow six fixed labels. The first label is
        /// removed and the other five become '|' separators, which gives six parts that map in
        /// order to LOT_NUM, CONSIGNEE, ACTUALINSPECTDATE, QTY, LOC and PICKADMIN.
        /// </summary>
        public object LORRETRABarCodeRule(string BarCode)
        {
            // Only the presence of ':' is checked; if a later label is missing there are fewer
            // than six parts, and the indexing below throws IndexOutOfRangeException.
            if (!BarCode.Contains(":"))
            {
                throw new Exception("二维码格式不正确");
            }

            BarCode = BarCode.Replace("抽检批次号:", "")
                .Replace("客户:", "|")
                .Replace("抽检时间:", "|")
                .Replace("数量:", "|")
                .Replace("线别:", "|")
                .Replace("申请人工号:", "|");
            
            var strArr = BarCode.Split('|');
            // TrimEnd removes only trailing spaces, so a space after a label stays at the start of
            // that value.
            var lotNum = strArr[0].TrimEnd();
            var skuAgency = strArr[1].TrimEnd();
            var actualInspectDate = strArr[2].TrimEnd();
            var qty = strArr[3].TrimEnd();
            var loc = strArr[4].TrimEnd();
            var pickAdmin = strArr[5].TrimEnd();

            return new {
                LOT_NUM = lotNum,//批次
                CONSIGNEE = skuAgency,//客户
                ACTUALINSPECTDATE = actualInspectDate,//抽检时间
                QTY = qty,//数量
                LOC = loc,//线别
                PICKADMIN = pickAdmin//申请人工号
            };
           
        }
        /// <summary>
        /// Parses one of three shapes. A barcode containing '&amp;' is read as key=value pairs, and
        /// its SKU_ID is then looked up. Otherwise the barcode length selects a positional layout
        /// from system codes; failing that, a fixed layout is used when "01", "3201" and "11" all
        /// occur; and the stored expressions are the last resort.
        /// </summary>
        public object JalvaViaGetBarocdeCheckAnalysis(string barcode, BarcodeRuleDetailEditDTO ruleModel, string barcodetype)
        {
            dynamic outerCode = null;
            if (barcode.Contains("&"))
            {
                string OriginalAllString = barcode;
                if (barcode.Contains("?"))
                {
                    // Split('?')[1] keeps only the text between the first and the second '?'.
                    OriginalAllString = barcode.Split('?')[1];
                }

                string[] dzmarr = new string[] { OriginalAllString };
                if (OriginalAllString.Contains("&"))
                {
                    dzmarr = OriginalAllString.Split('&');
                }

                //获取出来SKU，箱码生产日期、失效日期、物料批次编号。
                foreach (var ss in dzmarr)
                {
                    if (ss.Contains("="))
                    {
                        // Only the text between the first and the second '=' is used as the value.
                        string[] strcoon = ss.Split('=');
                        string sendstr = strcoon[0];
                        string sendstr1 = strcoon[1];
                        // The gtin value is parsed by this line's expressions into the same object
                        // rather than stored under its own key.
                        if (sendstr == "gtin")
                        {
                            sendstr = "SKU_ID";
                            outerCode = GetRegularCode(sendstr1, ruleModel, barcodetype, outerCode);
                        }
                        else
                        {
                            if (sendstr == "pro" || sendstr == "exp")
                            {
                                // A pro or exp value of at least eight characters is rewritten
                                // from its first eight as dddd-dd-dd, so "12345678" becomes
                                // "1234-56-78"; shorter values are kept as they are.
                                if (sendstr1.Length >= 8)
                                {
                                    sendstr1 = sendstr1.Substring(0, 4) + "-" + sendstr1.Substring(4, 2) + "-" +
                                               sendstr1.Substring(6, 2);
                                }
                            }

                            // outerCode is created here if no earlier pair has created it.
                            if (outerCode == null)
                            {
                                outerCode = new ExpandoObject();
                            }
                            AddDynamicField(outerCode, sendstr, sendstr1);
                        }
                    }
                }

                // SetSkuID changes outerCode in place, so its return value is not needed here.
                SetSkuID(outerCode);
            }
            else
            {
                // System codes of type BarCodeRuleSetting are matched by barcode length: a row
                // whose SYS_CODE is "40" handles every 40-character barcode.
                var nativeBarCodeRules = GetSysCodeDetails();
                var nativeBarCodeRule =
                    nativeBarCodeRules.FirstOrDefault(d => d.SYS_CODE == barcode.Length.ToString());//1号小包装解析方式(直接读码)
                if (nativeBarCodeRule != null)
                {
                    outerCode = JalvaviaCodeAnalysisEx(barcode, nativeBarCodeRule);//1号小包装解析方式(小包装和18位码均含在间距中)
                }
                else
                {
                    // These substrings may occur anywhere in the barcode and in any order, so many
                    // long digit strings take this branch.
                    if (barcode.Contains("01") && barcode.Contains("3201") && barcode.Contains("11"))
                    {
                        outerCode = JalvaviaCodeAnalysis(barcode);//老沃尔玛条码解析方式
                    }
                    else
                    {
                        outerCode = GetRegularCode(barcode, ruleModel, barcodetype, outerCode);//正则表达式解析
                        // Here the return value is kept, so a null from GetRegularCode stays null.
                        outerCode = SetSkuID(outerCode);
                    }
                }
            }

            return outerCode;

        }

        /// <summary>
        /// Finds a SKU for the object's values and stores it under SKU_ID. Every value except
        /// SKU_ID is compared against both the BARCODE and SKU_ID columns of sku_barcode_list, and
        /// the first matching row's SKU_ID is added or replaces the existing one. With no match the
        /// object is returned unchanged; a null input returns null.
        /// </summary>
        public object SetSkuID(dynamic d)
        {
            if (d == null)
            {
                return null;
            }
            string key = "SKU_ID";
            ICollection<KeyValuePair<string, object>> dynamicAsDictionary = d as ICollection<KeyValuePair<string, object>>;
            var dictionary = dynamicAsDictionary.ToDictionary(k => k.Key, v => v.Value);
            List<string> barCodeList = new List<string>();
            foreach (var item in dictionary)
            {
                if (item.Key != key)
                {
                    barCodeList.Add(item.Value.ToString());
                }
            }

            var listsku = _crud.GetByQuery<sku_barcode_list>(q => barCodeList.Contains(q.BARCODE) || barCodeList.Contains(q.SKU_ID)); 
            if (listsku!=null&&listsku.Count>0)
            {
                // When several rows match, the first row returned by the query decides the SKU.
                string skuid=listsku.First().SKU_ID;
                if (!dictionary.ContainsKey(key))
                {
                    dynamicAsDictionary.Add(new KeyValuePair<string, object>(key, skuid));
                }
                else
                {
                    dynamicAsDictionary.Remove(dynamicAsDictionary.First(f => f.Key == key));
                    dynamicAsDictionary.Add(new KeyValuePair<string, object>(key, skuid));
                }
            }

            return d;
        }

        /// <summary>
        /// Applies the line's stored expressions in SEQ_NO order and writes the captures into d,
        /// creating an ExpandoObject only when d is null, so fields placed in d by earlier pairs
        /// are kept. Naming and all-match work as in the CustomizedRegular branch, but a failed
        /// all-match returns null here.
        /// </summary>
        public object GetRegularCode(string barcode, BarcodeRuleDetailEditDTO ruleModel, string barcodetype,
            dynamic d)
        {
            var list = _unitofWork.DataContext.rule_regular_expression.AsNoTracking().Where(w =>
                    w.RULE_ID == ruleModel.BARCODE_RULE_ID && w.LINE_ID == ruleModel.LINE_ID &&
                    w.FROM_TABLE == "BARCODE_RULE_DETAIL").OrderBy(o => o.SEQ_NO)
                .ToList();
            // A line with no stored expressions is an error, not an empty result.
            if (list == null || list.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    Quantum.FrameWorkCore.WebUI.C.R("Setting_000645"));
            }

            bool isMatchOk = true;
            foreach (var entity in list)
            {
                isMatchOk = !IsMustAllMatch; //根据是否必须全部正则匹配设置bool值
                var fieldList = new List<string>();
                int fieldNameIndex = 0;
                if (!string.IsNullOrEmpty(entity.FIELD_NAME))
                {
                    fieldList = entity.FIELD_NAME.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                }

                Regex regex = new Regex(entity.REGULAR_EXPRESSION);
                var matches = regex.Matches(barcode);
                foreach (Match match in matches)
                {
                    if (match.Success && match.Groups.Count > 1)
                    {
                        if (!string.IsNullOrEmpty(entity.FIELD_NAME))
                        {
                            if (d == null)
                            {
                                d = new ExpandoObject();
                            }

                            if (fieldNameIndex < fieldList.Count && match.Groups[1] != null)
                            {
                                AddDynamicField(d, fieldList[fieldNameIndex],
                                    Convert.ToString(match.Groups[1]).Trim());
                                fieldNameIndex = fieldNameIndex + 1;
                                if (!isMatchOk && fieldNameIndex == fieldList.Count)
                                {
                                    isMatchOk = true;
                                }
                            }
                        }
                        else if (match.Groups[1] != null && !string.IsNullOrEmpty(match.Groups[1].ToString().Trim()))
                        {
                            if (d == null)
                            {
                                d = new ExpandoObject();
                            }
                            AddDynamicField(d, barcodetype, match.Groups[1].ToString().Trim());
                        }
                    }
                }

                if (isMatchOk == false) { break; }
            }

            if (isMatchOk == false)
            {
                return null;
            }
            else
            {
                // d can still be null here when no expression produced a capture, for example with
                // all-match off and no pattern matching.
                return d;
            }
        }

        /// <summary>
        /// Reads every BarCodeRuleSetting system code row, untracked, on each call.
        /// </summary>
        public List<sys_code_detail> GetSysCodeDetails()
        {
            return _unitofWork.DataContext.sys_code_detail.AsNoTracking()
                .Where(w => w.SYS_CODE_TYPE == "BarCodeRuleSetting").ToList();
        }

        /// <summary>
        /// Cuts a fixed-length barcode using 1-based "start-end" ranges from a system code row:
        /// SCD_UDF2 for SKU_ID, SCD_UDF4 for LOT_NUM, SCD_UDF3 before its first '|' for the weight
        /// digits, and SCD_UDF5 for OUTER_CONTAINER_NUM. The range "3-16" becomes Substring(2, 14),
        /// the 3rd to the 16th character inclusive.
        /// </summary>
        public object JalvaviaCodeAnalysisEx(string code, sys_code_detail codeRule)
        {
            string[] arr1 = codeRule.SCD_UDF2.Split('-');
            string[] arr2 = codeRule.SCD_UDF4.Split('-');
            string[] arr3 = codeRule.SCD_UDF3.Split('|')[0].Split('-');
            string[] arr4 = codeRule.SCD_UDF5.Split('-');
            int SKU_INT_BI = Convert.ToInt32(arr1[0]) - 1;
            int LOT_NUM_INT_BI = Convert.ToInt32(arr2[0]) - 1;
            int GEN_WGT_INT_BI = Convert.ToInt32(arr3[0]) - 1;
            int OUTER_CONTAINER_NUM_INT_BI = Convert.ToInt32(arr4[0]) - 1;
            // SCD_UDF1 is the number of weight digits before the inserted point, so digits
            // "012345" with SCD_UDF1 4 become "0123.45".
            int po = Convert.ToInt32(codeRule.SCD_UDF1);
            string wbstrwgt = code.Substring(GEN_WGT_INT_BI, Convert.ToInt32(arr3[1]) - GEN_WGT_INT_BI).Insert(po, ".");
            // The whole SCD_UDF3 string is passed, because GeneralWgt reads its later '|' parts.
            string GeneralWgts = GeneralWgt(wbstrwgt, codeRule.SCD_UDF3);
            // NATIONAL_MATERIALCODE is set to an empty string.
            return new
            {
                SKU_ID = code.Substring(SKU_INT_BI, Convert.ToInt32(arr1[1]) - SKU_INT_BI),
                CONSIGNMENT_QTY = GeneralWgts,
                LOT_NUM = code.Substring(LOT_NUM_INT_BI, Convert.ToInt32(arr2[1]) - LOT_NUM_INT_BI),
                OUTER_CONTAINER_NUM = code.Substring(OUTER_CONTAINER_NUM_INT_BI,
                    Convert.ToInt32(arr4[1]) - OUTER_CONTAINER_NUM_INT_BI),
                NATIONAL_MATERIALCODE = ""
            };
        }

        /// <summary>
        /// Converts a weight using udf3 parts range|op|operand|places|mode. "/" divides and "*"
        /// multiplies by the operand; mode "Y" rounds to the given number of decimals with
        /// Math.Round's default to-even rule, and any other mode truncates. With "|*|3|1|Y",
        /// "123.45" gives 370.35, which rounds to 370.4.
        /// </summary>
        public string GeneralWgt(string wgt, string udf3)
        {
            string chuors = udf3.Split('|')[1];
            string conssoe = udf3.Split('|')[2];
            string yushu = udf3.Split('|')[3];
            string yushusm = udf3.Split('|')[4];
            string GeneralWgts = string.Empty;
            int jinshu = 10;
            // An operator other than "/" or "*" leaves the result as an empty string.
            switch (chuors)
            {
                case "/":
                    if (yushusm == "Y")
                    {
                        GeneralWgts = Math.Round(Convert.ToDecimal(wgt) / Convert.ToDecimal(conssoe),
                            Convert.ToInt32(yushu)).ToString();
                    }
                    else
                    {
                        // Truncation scales by 10 to the power of places, drops the fraction and
                        // scales back: 370.35 with one place becomes 3703.5, then 3703, then
                        // 370.3.
                        decimal po = Convert.ToDecimal(Math.Pow(jinshu, Convert.ToInt32(yushu)));
                        GeneralWgts = (Math.Truncate(po * (Convert.ToDecimal(wgt) / Convert.ToDecimal(conssoe))) / po)
                            .ToString();
                    }

                    break;
                case "*":
                    if (yushusm == "Y")
                    {
                        GeneralWgts = Math.Round(Convert.ToDecimal(wgt) * Convert.ToDecimal(conssoe),
                            Convert.ToInt32(yushu)).ToString();
                    }
                    else
                    {
                        decimal po = Convert.ToDecimal(Math.Pow(jinshu, Convert.ToInt32(yushu)));
                        GeneralWgts = (Math.Truncate(po * (Convert.ToDecimal(wgt) * Convert.ToDecimal(conssoe))) / po)
                            .ToString();
                    }

                    break;
            }

            return GeneralWgts;
        }

        /// <summary>
        /// Reads a fixed layout with 0-based positions: SKU_ID from index 2 for 14 characters, six
        /// weight digits from index 20 with a point after the fifth, LOT_NUM from index 28 for six
        /// characters, and OUTER_CONTAINER_NUM as the last ten. A code shorter than 34 characters
        /// makes Substring throw.
        /// </summary>
        public object JalvaviaCodeAnalysis(string code)
        {
            // Weight digits "123456" become 12345.6, which divided by 2.204622 and rounded to
            // three places gives 5599.872.
            string weight = Math.Round(Convert.ToDecimal(code.Substring(20, 6).Insert(5, ".")) / Convert.ToDecimal(2.204622), 3).ToString();
            // Removing the last character turns "5599.872" into "5599.87".
            string consignmentqty = weight.Remove(weight.Length - 1);
            return new {
                SKU_ID = code.Substring(2, 14),//物料编码
                CONSIGNMENT_QTY = consignmentqty,//重量
                LOT_NUM = code.Substring(28, 6),
                OUTER_CONTAINER_NUM = code.Substring(code.Length - 10, 10)
            };
        }

        /// <summary>
        /// Splits a '|' separated code of at least six fields into SKU_ID, SKU_DESC, production
        /// date, expiry date, CONSIGNMENT_QTY and LOT_NUM; fields after the sixth are ignored.
        /// </summary>
        public object prilalixBarCodeRule(string BarCode)
        {
            if (!BarCode.Contains("|"))
            {
                throw new Exception("二维码格式不正确");
            }
            var strArr = BarCode.Split('|');
            
            if(strArr.Length<6) {
                throw new Exception("二维码格式不正确");
            }
            var skuId = strArr[0].ToString();
            var skuDesc = strArr[1].ToString();
            // Removing '-' and '/' turns inputs like "2000-01-02" or "2000/01/02" into the
            // eight-digit form that ParseExact needs; any other form throws FormatException.
            var pro = strArr[2].ToString()?.Replace("-","")?.Replace("/", "");
            var exp = strArr[3].ToString()?.Replace("-", "")?.Replace("/", "");
            // A blank date is kept as it is, with no parsing attempted.
            if (!string.IsNullOrWhiteSpace(pro))
            {
                pro = Convert.ToDateTime(DateTime.ParseExact(pro, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture)).ToDate("-");
            }
            if (!string.IsNullOrWhiteSpace(exp))
            {
                exp = Convert.ToDateTime(DateTime.ParseExact(exp, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture)).ToDate("-");
            }
            var ditNo = strArr[4].ToString();
            var lotNum = strArr[5].ToString();

            return new
            {
                SKU_ID = skuId, //SKU_ID
                SKU_DESC = skuDesc, //SKU_DESC
                PRODUCTION_DATE = pro, //生产日期
                EXPIRATION_DATE = exp, //有效期
                CONSIGNMENT_QTY = ditNo,
                LOT_NUM = lotNum //lot_num
            };

        }
        /// <summary>
        /// Splits a '#' separated code into SKU_ID, SKU_DESC, PRODUCTION_DATE, EXPIRATION_DATE,
        /// OB_ORDER_NO and OUTER_CONTAINER_NUM without parsing the dates; fewer than six parts make
        /// the indexing throw IndexOutOfRangeException.
        /// </summary>
        public object brinezoBarCodeRule(string BarCode)
        {
            if (!BarCode.Contains("#"))
            {
                throw new Exception("二维码格式不正确");
            }
            var codeArr = BarCode.Split('#');
            var skuId = codeArr[0].ToString();
            var skuDesc = codeArr[1].ToString();
            var pro = codeArr[2].ToString();
            var exp = codeArr[3].ToString();
            var obno = codeArr[4].ToString();
            var p = codeArr[5].ToString();
           return new {
                SKU_ID=skuId,
                SKU_DESC=skuDesc,
                PRODUCTION_DATE=pro,
                EXPIRATION_DATE=exp,
                OB_ORDER_NO=obno,
                OUTER_CONTAINER_NUM=p
           };
        }
        #endregion

        /// <summary>
        /// 正泰新能条码规则: one customer's barcode format; its layout is shown nowhere in the tree.
        /// </summary>
        public object ralbenoBarCodeRule(string BarCode, BarcodeRuleDetailEditDTO ruleModel, string barcodetype)
        {
            throw new NotSupportedException("BarcodeRuleService.ralbenoBarCodeRule is not in this tree.");
        }
    }
}
