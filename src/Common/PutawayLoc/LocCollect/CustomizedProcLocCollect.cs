/*
 * Collects candidate putaway locations by running a database stored procedure chosen through the
 * putaway strategy, or hands the work to a handler object built from the same call name. The
 * customized_function row whose FUNCTION_CODE equals the strategy's RULE_CALL_NAME is loaded once
 * and cached, and its CALL_NAME decides which parameter layout BuildParams uses. Parameter values
 * are read by reflection from the protected wrapper properties over the rows given to the full
 * constructor. BuildLoc runs the procedure, then drops excluded locations and, for one strategy,
 * locations whose existing tasks hold a different quantity. Instances built from the work context
 * alone need SetCustomizedProcOptions before ProcessByCustomizedProc.
 */
using Quantum.Application;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.other;
using SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SCM.WMS7.DTO.Other.Options;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.PutawayLoc.LocCollect
{
    public partial class CustomizedProcLocCollect
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private putaway_rule_detail _ruleDetail;
        private List<putaway_rule_paras_detail> _ruleDetailParas;
        private putaway_strategy _strategy;
        private sku _sku;
        private receipt_detail_history _rdh;
        private putaway_detail _putawayDetail;
        private customized_function _customized;
        /// <summary>
        /// Locations to drop from the procedure's result in Filter; null or empty skips that step.
        /// </summary>
        private List<string> _invalidloc;
        /// <summary>
        /// Quantity to put away: appended as the last procedure parameter when above zero, compared
        /// with existing task quantities in Filter, and forced to 0 by the GARBETRO-style
        /// strategies.
        /// </summary>
        decimal _ptQty;
        /// <summary>
        /// Passed as p4, and only to the GARBETRO-style procedures.
        /// </summary>
        private string _ruleCondition;
        /// <summary>
        /// Runtime type of this instance, used by GetFieldValue to find the wrapper property for a
        /// table name.
        /// </summary>
        private Type t;
        /// <summary>
        /// Table/field pairs read in order into p0, p1, ...; the constructor sets the default six,
        /// and BuildParams replaces them for strategies with their own parameter layout.
        /// </summary>
        private List<KeyValuePair<string, string>> procParams;
        private CacheOwnerInfo _cacheOwnerInfo;
        private SkuPackService _skuPackService;
        /// <summary>
        /// Set only by the SP_TELVOVIK_PUTAWAY_STRATEGY branch; it makes the trailing quantity be
        /// sent in boxes rather than units.
        /// </summary>
        private bool _isPackChange;

        //折算箱数
        private decimal _packQty = 1;

        //设置自定义存储过程参数
        private CustomizedProcOptions _customizedProcOptions;

        /// <summary>
        /// Takes the repository, owner cache and pack service of the work context.
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            _skuPackService = _unity.Resolve<SkuPackService>();
        }

        #region 构造函数

        //构造函数
        public CustomizedProcLocCollect(IWmsWorkContext unity, putaway_rule_detail ruleDetail, putaway_strategy strategy, sku sku, receipt_detail_history rdh, putaway_detail putawayDetail, List<string> invalidloc, string ruleCondition, decimal ptQty = 0, List<putaway_task_detail> allGenerateputawaytaskList = null)
        {
            _unity = unity;
            _ruleDetail = ruleDetail;
            _strategy = strategy;
            _sku = sku;
            _rdh = rdh;
            _invalidloc = invalidloc;
            _ptQty = ptQty;
            _ruleCondition = ruleCondition;
            _putawayDetail = putawayDetail;
            // GetType returns the runtime type, so the protected wrapper properties below are
            // found by GetFieldValue when it searches non-public members.
            t = GetType();
            //把转换赋值的字段全部进行加载；
            procParams = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("receipt_detail_history","GUID"),
                new KeyValuePair<string, string>("receipt_detail_history","RECEIPT_ID"),
                new KeyValuePair<string, string>("sku","OWNER_ID"),
                new KeyValuePair<string, string>("sku","SKU_ID"),
                new KeyValuePair<string, string>("putaway_rule_detail","TO_ZONE_ID"),
                new KeyValuePair<string, string>("putaway_rule_detail","LOC_USAGE_SC"),
            };

            // GetCustomizedFunction reads RULE_CALL_NAME from these options, so they must carry
            // the strategy before CustomizedFunction is first read; SetCustomizedProcOptions can
            // replace them.
            _customizedProcOptions = new CustomizedProcOptions();
            _customizedProcOptions.PutawayStrategy = this._strategy;
            // Read only by Filter for SP_PUTAWAY_STRATEGY_JALVAVIA; null turns that check off.
            _allGenerateputawaytaskList = allGenerateputawaytaskList;
            InitUnity();
        }
        /// <summary>
        /// 已生成的上架任务明细
        /// </summary>
        private List<putaway_task_detail> _allGenerateputawaytaskList;

        // <summary>
        //构造函数
        // </summary>
        // <param name="unity"></param>
        public CustomizedProcLocCollect(IWmsWorkContext unity)
        {
            // Strategy, options and source rows stay unset here, so this form suits
            // ProcessByCustomizedProc once SetCustomizedProcOptions has been called.
            _unity = unity;
            InitUnity();
        }

        #endregion

        #region 初始化参数

        #region 自定义函数

        //自定义函数
        protected customized_function CustomizedFunction
        {
            get
            {
                // The lookup runs on first access and a found function is kept; a null result is
                // looked up again on each access, and options changed after a successful lookup do
                // not change the cached function.
                if (_customized == null)
                {
                    _customized = GetCustomizedFunction();
                }
                return _customized;
            }
        }

        //上架策略表
        protected putaway_strategy PutawayStrategy
        {
            get
            {
                return _strategy;
            }
        }

        //商品表
        protected sku Sku
        {
            get
            {
                return _sku;
            }
        }

        //入库单历史表
        protected receipt_detail_history ReceiptDetailHistory
        {
            get
            {
                return _rdh;
            }
        }

        //上架规则明细表
        protected putaway_rule_detail PutawayRuleDetail
        {
            get
            {
                return _ruleDetail;
            }
        }

        //上架明细表
        protected putaway_detail PutawayDetail
        {
            get
            {
                return _putawayDetail;
            }
        }

        //获取自定义函数
        private customized_function GetCustomizedFunction()
        {
            //按上架策略的调用名称取得自定义方法
            return _repo.Get<customized_function>(n => n.FUNCTION_CODE == _customizedProcOptions.PutawayStrategy.RULE_CALL_NAME, false);
        }
        #endregion

        #endregion

        #region 提供给BuildLocCollect调用的方法

        // <summary>
        // 调用自定义存储过程，返回库位集合
        // </summary>
        // <returns></returns>
        public List<string> BuildLoc()
        {
            //查到调用方法返回allLocation(集合)
            if (CustomizedFunction != null)
            {
                //特殊处理几个自定义规则
                Dictionary<string, object> pparams = BuildParams();
                //默认时，p0对应的是，rdhs的GUID，p1对应的是rdhs的ReceiptId，p2是skus的OwnerId，
                //p3是skus的SkuId，p4是rds的ToZoneId，p5是rds的LocationUsage
                var loc = CallProc(pparams);
                // Filter edits the list in place, so the list returned is already filtered.
                Filter(loc);
                return loc;
            }
            // No matching customized_function yields no candidate locations rather than an error.
            return new List<string>();
        }

        /// <summary>
        /// 调用自定义存储过程(CALL_NAME), 参数按位置 @p0, @p1 ... 绑定, 返回第一列的库位
        /// </summary>
        private List<string> CallProc(Dictionary<string, object> pparams)
        {
            // The procedure name goes into the SQL text and each dictionary key becomes a
            // placeholder; e.g. keys p0, p1, p2 give CALL name(@p0,@p1,@p2). Placeholders follow
            // the dictionary's key enumeration.
            string sql = $"CALL {CustomizedFunction.CALL_NAME}({string.Join(",", pparams.Keys.Select(k => "@" + k))})";
            return _repo.SqlQuery<string>(sql, pparams);
        }

        //拼接自定义存储过程参数
        private Dictionary<string, object> BuildParams()
        {
            // A single counter i numbers the keys p0, p1, ... across the strategy values and the
            // trailing quantity, so they stay gapless.
            Dictionary<string, object> pparams = new Dictionary<string, object>();
            int i = 0;
            string callName = CustomizedFunction.CALL_NAME;
            switch (callName)
            {
                //部分自定义存储过程的参数与其他的不一样，单独进行存储
                #region 同一个库位内不同sku的先入先出
                case "SP_PUTAWAY_STRATEGY_GREATERTHAN_GARBETRO":
                case "SP_PUTAWAY_STRATEGY_EQUAL_GARBETRO":
                case "SP_PUTAWAY_STANDLIBRARY_LICENSING":
                case "SP_RETURN_GOODS_PUTAWAY_STRATEGY_GARBETRO":
                case "SP_PUTAWAY_STRATEGY_STANDLIBRARY_GARBETRO":
                    // Clearing the quantity keeps the trailing quantity parameter off, leaving
                    // these procedures with five parameters: p0 to p3 from the fields and p4 the
                    // rule condition.
                    _ptQty = 0;
                    procParams = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("receipt_detail_history","RECEIPT_ID"),
                        new KeyValuePair<string, string>("putaway_detail","LINE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","PUTAWAY_RULE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","LINE_ID"),
                    };
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    pparams.Add(string.Format("p{0}", i++), _ruleCondition);
                    break;
                #endregion
                #region 折箱的自定义存储过程
                case "SP_TELVOVIK_PUTAWAY_STRATEGY":
                    procParams = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("sku","OWNER_ID"),
                        new KeyValuePair<string, string>("sku","SKU_ID"),
                        new KeyValuePair<string, string>("putaway_detail","RECEIPT_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","PUTAWAY_RULE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","LINE_ID"),
                    };
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    // p5 and p6 are derived values rather than fields: the Z_UDF marker from the
                    // receipt's R_UDF5 and the location ABC search order for the SKU. Either
                    // lookup throws when its source row is missing.
                    pparams.Add(string.Format("p{0}", i++), GetLinearBody());
                    pparams.Add(string.Format("p{0}", i++), GetLocAbc());

                    _isPackChange = true;
                    // The putaway detail must carry a PACK_ID here, since ToString is called on
                    // the reflected value.
                    string packId = GetFieldValue("putaway_detail", "PACK_ID").ToString();
                    _skuPackService.Init(packId);
                    // Pack type "4" supplies the box size; e.g. PACK_QTY 6 with _ptQty 24 sends 4
                    // as p7, while a null or zero PACK_QTY leaves the quantity in units.
                    _packQty = _skuPackService.GetPack("4", true).PACK_QTY ?? 0;
                    break;
                #endregion
                #region 按LPN的自定义存储过程
                // Takes the LPN from the putaway detail; with a positive quantity the procedure
                // gets six parameters, p5 being the unit quantity.
                case "SP_IXROLIX_PUTAWAY_STRATEGY":
                    procParams = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("sku", "OWNER_ID"),
                        new KeyValuePair<string, string>("sku", "SKU_ID"),
                        new KeyValuePair<string, string>("putaway_detail", "LPN_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail", "PUTAWAY_RULE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail", "LINE_ID"),
                    };
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    break;
                // Both names share one layout: receipt GUID and id, owner and SKU, then rule id
                // and line id, followed by the quantity when positive.
                case "SP_PUTAWAY_STRATEGY_TWBRARITO_FOURLPN":
                case "SP_PUTAWAY_STRATEGY_TWBRARITO":
                    procParams = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("receipt_detail_history","GUID"),
                        new KeyValuePair<string, string>("receipt_detail_history","RECEIPT_ID"),
                        new KeyValuePair<string, string>("sku","OWNER_ID"),
                        new KeyValuePair<string, string>("sku","SKU_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","PUTAWAY_RULE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","LINE_ID"),
                    };
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    break;
                #endregion
                #region 按上架数过滤的自定义存储过程
                // Same layout as the TWBRARITO procedures; this strategy differs only in the extra
                // quantity check done in Filter.
                case "SP_PUTAWAY_STRATEGY_JALVAVIA":
                    procParams = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("receipt_detail_history","GUID"),
                        new KeyValuePair<string, string>("receipt_detail_history","RECEIPT_ID"),
                        new KeyValuePair<string, string>("sku","OWNER_ID"),
                        new KeyValuePair<string, string>("sku","SKU_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","PUTAWAY_RULE_ID"),
                        new KeyValuePair<string, string>("putaway_rule_detail","LINE_ID"),
                    };
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    break; 
                #endregion
                //其余部分的参数是一致的
                default:
                    // Uses the six pairs set by the constructor, giving p0 to p5 and, with a
                    // positive quantity, p6.
                    foreach (var item in procParams)
                    {
                        pparams.Add(string.Format("p{0}", i++), GetFieldValue(item.Key, item.Value));
                    }
                    break;
            }

            // Zero or negative quantities add no trailing parameter. The GARBETRO-style strategies
            // reset _ptQty to 0 above, so they never get one. For other strategies the quantity is
            // always the last pN after the strategy-specific parameters.
            if (_ptQty > 0)
            {
                //折箱
                if (_isPackChange)
                {
                    //按箱数传入存储过程
                    pparams.Add(string.Format("p{0}", i++), _packQty > 0 ? _ptQty / _packQty : _ptQty);
                }
                else
                {
                    pparams.Add(string.Format("p{0}", i++), _ptQty);
                }
            }
            return pparams;
        }

        //根据表明及字段获取字段值
        private object GetFieldValue(string tableName, string field)
        {
            //类型或成员名称
            PropertyInfo pro = t.GetProperty(Utility.MapField(tableName, NamedMethod.Captain2, NamedMethod.Captain1), BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // Each missing step returns null instead of throwing: an unmatched wrapper property, a
            // null row, or a field the row's type lacks. The null is then bound as that
            // parameter's value.
            if (pro == null)
                return null;
            object proobj = pro.GetValue(this);
            if (proobj == null)
                return null;
            // This lookup uses GetProperty's default binding, so only public properties match and
            // names must agree in case with the model properties.
            pro = proobj.GetType().GetProperty(field);
            if (pro == null)
                return null;
            return pro.GetValue(proobj);
        }

        //过滤库位
        private void Filter(List<string> loc)
        {
            // Both removals change the list in place. For SP_PUTAWAY_STRATEGY_JALVAVIA a location
            // is also removed when any earlier task on it has a different PUTAWAY_QTY; e.g. with
            // _ptQty 12, a task on L1 for 10 drops L1, while tasks for 12 keep it.
            if (_invalidloc != null && _invalidloc.Count > 0)
            {
                loc.RemoveAll(n => _invalidloc.Contains(n));
            }
            //特殊处理该上架策略，删除已生成上架任务中上架数与本次上架数不等的库位
            if (_allGenerateputawaytaskList != null && _allGenerateputawaytaskList.Any() && CustomizedFunction.CALL_NAME == "SP_PUTAWAY_STRATEGY_JALVAVIA")
                loc.RemoveAll(n => _allGenerateputawaytaskList.Exists(x => (x.LOC == n && x.PUTAWAY_QTY != _ptQty)));
        }

        //获取库位abc
        private string GetLocAbc()
        {
            // An owner/SKU pair without a sku_rule throws here, so SP_TELVOVIK_PUTAWAY_STRATEGY
            // cannot build its parameters without one.
            sku_rule skuRule = _cacheOwnerInfo.GetSkuRule(_sku.OWNER_ID, _sku.SKU_ID);
            if (skuRule == null)
                throw new Exception(C.R("PutawayLoc_CustomizedFunction_000001"));//未找到商品ABC信息

            //必须设定库位ABC查找顺序
            switch (skuRule.ABC)
            {
                case "A":
                    return "A,B,C,N";
                case "B":
                    return "B,C,N,A";
                case "C":
                    return "C,B,N,A";
                // Any other ABC value, including N or null, searches N first, then C, B and A.
                default:
                    return "N,C,B,A";
            }
        }

        //获取2路方式Z_UDF标识属性（R_UDF5）
        private string GetLinearBody()
        {
            // The putaway detail's RECEIPT_ID is the receipt_udf key; a missing row throws.
            var receipt_udf = _repo.GetByID<receipt_udf>(PutawayDetail.RECEIPT_ID);
            if (receipt_udf == null)
                throw new Exception(C.R("PutawayLoc_CustomizedFunction_000002"));//未找到入库附加信息
            // A blank marker sends an empty string as p5.
            if (string.IsNullOrEmpty(receipt_udf.R_UDF5))
                return string.Empty;

            // Matches runs of digits; the two-second timeout limits each match and raises
            // RegexMatchTimeoutException when exceeded.
            Regex reg = new Regex(@"[0-9]+", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
            foreach (Match item in reg.Matches(receipt_udf.R_UDF5))
            {
                int idx = 0;
                // The first run that parses to 1 through 5 wins; e.g. "x7-3" skips 7 and returns
                // Z_UDF3, and runs too long for int fail TryParse and are skipped.
                if (int.TryParse(item.Groups[0].Value, out idx) && idx > 0 && idx <= 5)
                {
                    return string.Format("Z_UDF{0}", idx);
                }
            }

            // No run in range gives an empty string, the same as a blank R_UDF5.
            return string.Empty;
        }

        #endregion

        #region 通过自定义存储过程生产库位任务
        // <summary>
        // 设置流程通过自定义存储过程生产库位任务
        // </summary>
        // <param name="customizedProcOption"></param>
        public void SetCustomizedProcOptions(CustomizedProcOptions customizedProcOptions)
        {
            // Replaces the whole options object, including the strategy used for the function
            // lookup, which only takes effect if done before CustomizedFunction is first read.
            _customizedProcOptions = customizedProcOptions;
        }
        /// <summary>
        /// 通过自定义存储过程生产库位任务
        /// </summary>
        public void ProcessByCustomizedProc()
        {
            #region 校验
            //校验存储过程是否存在
            if (CustomizedFunction == null || string.IsNullOrEmpty(CustomizedFunction.CALL_NAME))
                return;

            //通过自定义存储过程生产库位任务
            ICustomizedProc customizedProc = this.ExecuteCustomizedProc(CustomizedFunction.CALL_NAME);
            // A call name that produces no handler ends quietly, as a missing function does above.
            if (customizedProc == null)
                return;
            // Options are handed over before Process runs.
            customizedProc.SetCustomizedProcOptions(_customizedProcOptions);
            customizedProc.Process();
            #endregion
        }

        /// <summary>
        /// 执行自定义方法
        /// </summary>
        /// <param name="callName"></param>
        /// <returns></returns>
        public ICustomizedProc ExecuteCustomizedProc(string callName)
        {
            //根据callName创建实例
            ICustomizedProc customizedProc = Common.CommonMethod.MakeInstance<ICustomizedProc>("Function", callName, null, _unity);
            // MakeInstance gets the "Function" label, the call name and the work context; a null
            // result is passed back to the caller.
            if (customizedProc == null)
                return null;
            return customizedProc;
        }

        #endregion // 通过自定义存储过程生产库位任务
    }
}
