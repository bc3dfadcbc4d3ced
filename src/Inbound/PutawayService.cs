/*
 * Suggests putaway locations for a receipt's putaway lines and cancels confirmed putaway tasks.
 * Init, or SetOrder then SetPutawayDetails, must run first, because they fill _order, _details,
 * _receivingDetails and an empty suggestion list per line. CalculationAdviseLoc picks one putaway
 * rule per SKU and loads that rule's detail, filter, parameter and strategy rows into the list
 * fields. It then walks each line through the rule lines in SEQ_NO order, filtering, gathering
 * candidate locations and checking each location's current contents. The first rule line that
 * yields passing locations fills SuggestLocs for that line. CancelConfirm checks status and
 * putaway QC conditions, then hands the selected tasks to PutawayProcessor.
 */
using Autofac;
using Dapper;
using Nest;
using Quantum.Application;
using Quantum.Canal.Common.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Reports;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ExtendProcessor.LotSet;
using SCM.WMS7.Service.Common.PutawayLoc.LocCollect;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Web;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;
namespace SCM.WMS7.Service.Inbound
{
    public partial class PutawayService : IPutawayService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        /// <summary>
        /// _repo serves most single-row and query reads, while _unitofWork's DataContext is used
        /// directly for the no-tracking rule and strategy loads in SetPutawayRuleDatas.
        /// </summary>
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// These lists are filled together by SetPutawayRuleDatas as no-tracking snapshots for the
        /// rules named in _receivingPutawayRuleDic. They stay until the next calculation replaces
        /// them, and the calculation methods filter them in memory by rule id, line id or strategy
        /// id instead of querying again.
        /// </summary>
        private List<putaway_rule> _putawayRules;
        private List<putaway_rule_detail> _putawayRuleDetials;
        private List<putaway_rule_order_filter> _putawayRuleOrderFilters;
        private List<putaway_rule_paras_detail> _putawayRuleParasDetials;
        private List<putaway_rule_receiving_filter> _putawayRuleReceivingFilters;
        private List<putaway_rule_sku_filter> _putawayRuleSkuFilters;
        private List<putaway_strategy> _putawayStrantegys;
        private List<putaway_strategy_detail> _putawayStrantegyDetails;
        private List<putaway_strategy_sort> _putawayStrantegySortDatas;
        private List<putaway_strategy_sql> _putawayStrantegySqls;
        /// <summary>
        /// Maps each SKU_ID on the current lines to the id of its putaway rule.
        /// CalculationAdviseLoc builds it before SetPutawayRuleDatas reads its values, and the
        /// location calculation indexes it by SKU for every line.
        /// </summary>
        private Dictionary<string, string> _receivingPutawayRuleDic;
        private WHConfigQueryDTO _whModel;
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// _details and _suggestLocs are replaced together by SetPutawayDetails. _suggestLocs is
        /// keyed by the same putaway_detail objects held in _details, so lookups during calculation
        /// use the instances that were passed in.
        /// </summary>
        private List<putaway_detail> _details;
        private receipt _order;
        private Dictionary<putaway_detail, List<string>> _suggestLocs;
        private List<putaway_task_detail> _putawayTaskDetails;
        /// <summary>
        /// Cached login user, filled by the loginUser property on first use.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Receiving rows that strategy parameters can read values from. They are loaded for the
        /// receipt when an order is already set; otherwise they are produced from the putaway lines
        /// themselves.
        /// </summary>
        private List<receipt_detail_history> _receivingDetails;

        /// <summary>
        /// The signature matches GetPutawayLocValid, which builds one location's validation state.
        /// </summary>
        /// <summary>
        /// Takes the work context, repository, unit of work, warehouse and owner cache that its methods read (nothing set them).
        /// </summary>
        public PutawayService(IWmsWorkContext unity)
        {
            // Every dependency is resolved once here. _whModel carries the warehouse configuration
            // that GetPutawayLocValid passes on when it opens a child container for each location
            // lookup.
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        public delegate PutawayLocValid LocValidateDelegate(string loc, putaway_detail detail, putaway_rule_detail item, sku skumodel, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whModel);

        /// <summary>
        /// 取消确认业务逻辑
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<SyncResult> CancelConfirm(string receiptId, List<string> guidIds)
        {
            var process = new PutawayProcessor(_unity);
            // Up to 999 task rows for the receipt are read in one page. When guidIds is null or
            // empty, the GUID filter is left off and every task on the receipt is selected.
            var totalQ = CommonMethod.BuildSearchParameters(999, new[] {
                new ConditionItem {Field="RECEIPT_ID", Value=receiptId },
            });
            if (guidIds != null && guidIds.Count > 0)
            {
                totalQ.QueryModel.Items.Add(new ConditionItem { Field = "GUID", Method = QueryMethod.IN, Value = guidIds });
            }
            var taskList = _repo.GetByPage<putaway_task_detail>(totalQ, "").ToList();
            // The putaway lines behind the selected tasks are checked first. If any of them has
            // PT_STATUS_SC 150, the cancel stops with a BusinessException before anything is
            // changed.
            var lineIds = taskList.Select(s => s.PT_LINE_ID).Distinct().ToList();
            var detailStatusList = _repo.GetByQuery<putaway_detail>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.LINE_ID)).Select(x => x.PT_STATUS_SC).ToList();
            if (detailStatusList.Contains(150))
            {
                throw new BusinessException(C.R("PutawayService_Check1"));
            }

            //判断收货生成上架任务是否包括上架QC逻辑
            var rp = _repo.GetByID<receipt_process>(receiptId);
            // The QC consistency check runs only when the receipt process both creates putaway at
            // receiving and includes putaway QC. For each task, QC rows are matched through the
            // putaway line's FROM_GUID. More than one QC row, or a single row at a LOC other than
            // the putaway line's, aborts the cancel; a task with no QC rows passes.
            if (rp.IS_RECEIPT_PUTAWAY.Equals("Y") && !string.IsNullOrEmpty(rp.IS_RECEIPT_PTQC) && rp.IS_RECEIPT_PTQC.Equals("Y"))
            {
                foreach (var item in taskList)
                {
                    putaway_detail putawaydetail = _repo.GetByID<putaway_detail>(item.RECEIPT_ID, item.PT_LINE_ID);
                    List<qc_detail> qcDetails = _repo.GetByQuery<qc_detail>(x => x.RECEIVED_ID == putawaydetail.FROM_GUID, true, true);
                    if (qcDetails != null && qcDetails.Any())
                    {
                        if (qcDetails.Count > 1 || !qcDetails.FirstOrDefault().LOC.Equals(putawaydetail.LOC))
                        {
                            throw new BusinessException(C.R("PutawayService_Check2"));
                        }

                    }
                }
            }
            //初始化作业单据
            process.SetProcessData(receiptId, true);

            // Both hooks stay null unless the receipt generates QC and the resolved QC service
            // reports the PtQc flow. PutawayProcessor receives them as they are, so a null pair
            // means the cancel runs without QC adjustments.
            Action<putaway_task_detail> qcAddAction = null;
            Action qcDeleteAction = null;
            //是否启用上架QC模块
            if (process.Order.IS_GENERATE_QC == "Y")
            {
                //上架QC
                var qcProcess = _unity.Resolve<IQcProcessService>(QcFlow.PtQc);

                qcProcess.Init(receiptId);

                if (qcProcess.IsFlow(QcFlow.PtQc))
                {
                    //获取QC作业
                    qcAddAction = (qcProcess as IPutawayQcProcessProvider).SetProcessData;
                    qcDeleteAction = qcProcess.DeleteDetails;
                }
            }
            // Failures inside the processor are not rethrown. If the processor has recorded no
            // result yet, one failed SyncResult carrying the exception message and the receipt id
            // is returned. If it has recorded results, those are returned unchanged and the
            // message is dropped. The status and QC checks above run outside this try, so their
            // exceptions still reach the caller.
            try
            {
                process.CancelConfirm(taskList, qcAddAction, qcDeleteAction);
            }
            catch (Exception ex)
            {
                if (process.EveryoneRet.Count == 0)
                {
                    process.EveryoneRet.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA_ID = receiptId
                    });
                }
            }

            return process.EveryoneRet;
        }


        /// <summary>
        /// Reads the login user once and keeps it in _user for the life of this service.
        /// UserSessionID, by contrast, asks UserContext on every access.
        /// </summary>
        protected DTO_LOGIN_USER_INFO loginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        protected string UserSessionID
        {
            get
            {
                return UserContext.GetUserSessionID();
            }
        }


        /// <summary>
        /// Setting _order before SetPutawayDetails makes that method load the receipt's receiving
        /// history instead of mapping the putaway lines.
        /// </summary>
        public void Init(string receiptid)
        {
            _order = _repo.GetByID<receipt>(receiptid);
            SetPutawayDetails(_repo.GetByQuery<putaway_detail>(q => q.RECEIPT_ID == receiptid));
        }
        public void SetOrder(receipt order)
        {
            _order = order;
        }
        public void SetPutawayDetails(List<putaway_detail> details)
        {
            _details = details;
            // Every call starts each line with an empty suggestion list. ToDictionary throws if
            // the same putaway_detail instance appears twice.
            _suggestLocs = _details.ToDictionary(k => k, v => new List<string>());
            // With an order already set, receiving rows come from receipt_detail_history for that
            // receipt. Without one, the receipt is looked up from the first line's RECEIPT_ID, so
            // details must not be empty here. The receiving rows are then produced by mapping each
            // putaway line to receipt_detail_history.
            if (_order != null)
            {
                _receivingDetails = _repo.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == _order.RECEIPT_ID);
            }
            else
            {
                var receiptId = details.First().RECEIPT_ID;
                _order = _repo.GetByID<receipt>(receiptId);
                _receivingDetails = details.Select(s => s.AutoMapper<putaway_detail, receipt_detail_history>()).ToList();
            }
        }
        public List<putaway_detail> Details
        {
            get { return _details; }
        }
        public List<putaway_task_detail> TaskDetails
        {
            get { return _putawayTaskDetails; }
        }
        public Dictionary<putaway_detail, List<string>> SuggestLocs
        {
            get { return _suggestLocs; }
        }
        private void SetPutawayRuleDatas()
        {
            // Blank rule ids, which come from SKUs whose rule is null or empty, are ignored. If no
            // SKU has a rule, the calculation stops with a BusinessException.
            var ruleids = _receivingPutawayRuleDic.Values.Where(w => !string.IsNullOrEmpty(w)).ToList();
            if (!ruleids.Any())
            {
                throw new BusinessException(C.R("Inbound_000151"));
            }
            // Validation runs in a fixed order. First, any inactive rule among those found aborts
            // with their ids listed. Then any requested id missing from putaway_rule aborts with
            // the missing ids. For example, if R1 and R2 are requested and only R1 exists and is
            // active, the second check fails on R2.
            _putawayRules = _unitofWork.DataContext.putaway_rule.AsNoTracking().Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();
            var disableRules = _putawayRules.Where(w => w.IS_ACTIVE == "N").ToList();
            if (disableRules.Any())
            {
                throw new BusinessException(string.Format(C.R("Inbound_000152"), string.Join(",", disableRules.Select(s => s.PUTAWAY_RULE_ID).ToArray())));
            }
            var tempids = _putawayRules.Select(s => s.PUTAWAY_RULE_ID).ToList();
            var errRuleIds = ruleids.Where(w => !tempids.Contains(w)).ToList();
            if (errRuleIds.Any())
            {
                throw new BusinessException(string.Format(C.R("Inbound_000153"), string.Join(",", errRuleIds.ToArray())));
            }
            // Ordering by SEQ_NO sets the order in which CalculationSetSuggestLocs tries the lines
            // of a rule; the first line that yields locations wins.
            _putawayRuleDetials = _unitofWork.DataContext.putaway_rule_detail.AsNoTracking().Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).OrderBy(o => o.SEQ_NO).ToList();
            _putawayRuleParasDetials = _unitofWork.DataContext.putaway_rule_paras_detail.AsNoTracking().Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();
            _putawayRuleSkuFilters = _unitofWork.DataContext.putaway_rule_sku_filter.AsNoTracking().Where(q => ruleids.Contains(q.PUTAWAY_RULE_ID)).ToList();
            var putawaystrategyids = _putawayRuleDetials.Select(s => s.PUTAWAY_STRATEGY_ID).Distinct().ToList();
            // Only active strategies are kept, and their detail, sort and SQL rows are loaded for
            // those ids alone. A rule line whose strategy is inactive or absent finds no strategy
            // in GetPutawayLocByStrategy. The calling loop catches that failure, logs it and skips
            // the rule line.
            _putawayStrantegys = _unitofWork.DataContext.putaway_strategy.AsNoTracking().Where(q => putawaystrategyids.Contains(q.PUTAWAY_STRATEGY_ID) && q.IS_ACTIVE == "Y").ToList();
            var pstrategyids = _putawayStrantegys.Select(s => s.PUTAWAY_STRATEGY_ID).ToList();
            _putawayStrantegyDetails = _unitofWork.DataContext.putaway_strategy_detail.AsNoTracking().Where(q => pstrategyids.Contains(q.PUTAWAY_STRATEGY_ID)).ToList();
            _putawayStrantegySortDatas = _unitofWork.DataContext.putaway_strategy_sort.AsNoTracking().Where(q => pstrategyids.Contains(q.PUTAWAY_STRATEGY_ID)).ToList();
            _putawayStrantegySqls = _unitofWork.DataContext.putaway_strategy_sql.AsNoTracking().Where(q => pstrategyids.Contains(q.PUTAWAY_STRATEGY_ID)).ToList();

        }
        public void CalculationAdviseLoc()
        {
            // Pairs each distinct SKU on the lines with the MOVE_PUTAWAY_RULE_ID from its cached
            // SKU rule, looked up under the receipt's SKU owner.
            var skuRules = _cacheOwnerInfo.GetSkuRules(_order.SKU_OWNER_ID, Details.Select(s => s.SKU_ID).Distinct().ToArray()).Select(s => new amv<string, string>(s.SKU_ID, s.MOVE_PUTAWAY_RULE_ID)).Distinct().ToList();
            // SKUs without a rule of their own take the owner's MOVE_PUTAWAY_RULE_ID. If the owner
            // is not in the cache, those SKUs are dropped from skuRules and get no entry in the
            // rule dictionary.
            var skuNoRuleIds = skuRules.Where(w => string.IsNullOrEmpty(w.MOVE_PUTAWAY_RULE_ID)).ToList();
            if (skuNoRuleIds.Any())
            {
                skuRules = skuRules.Where(w => !string.IsNullOrEmpty(w.MOVE_PUTAWAY_RULE_ID)).ToList();
                var ownerEnitity = _cacheOwnerInfo.GetOwner(_order.OWNER_ID);
                if (ownerEnitity != null)
                {
                    foreach (var item in skuNoRuleIds)
                    {
                        skuRules.Add(new amv<string, string>(item.SKU_ID, ownerEnitity.MOVE_PUTAWAY_RULE_ID));
                    }
                }
            }
            // Grouping by SKU_ID keeps only the first pair for each SKU, so a SKU that appears
            // twice still maps to exactly one rule id.
            _receivingPutawayRuleDic = skuRules
                .GroupBy(g => g.SKU_ID)
                .ToDictionary(k => k.Key, 
                v => v.FirstOrDefault() == null ? "" : v.FirstOrDefault().MOVE_PUTAWAY_RULE_ID);
            // The dictionary must exist before SetPutawayRuleDatas reads its values, and the rule
            // lists must be loaded before CalculationSetSuggestLocs uses them, so these two calls
            // cannot swap places.
            SetPutawayRuleDatas();
            CalculationSetSuggestLocs();
        }
        private void CalculationSetSuggestLocs()
        {
            // Collects trace messages per putaway line under the key made of the transaction id, a
            // dash and the LINE_ID. Two lines with the same LINE_ID make Add throw.
            var dicLogBusinessList = new Dictionary<string, List<string>>();
            try
            {
                // threadCount is the batch size for location checks: 1 when there are fewer than
                // 10 lines, otherwise the warehouse setting from CacheMethod. Batches are read and
                // checked one after another in this thread.
                var threadCount = Details.Count < 10 ? 1 : CacheMethod.GetWhThreadCount("", false);
                // These caches are shared by all lines in this run. ruleDic holds each rule line's
                // order filters and location flags under rulekey plus "ORDER" or "LOC".
                // putawayRuleList holds the location WHERE fragment per rulekey, and
                // ruleLocListDic holds reusable candidate lists. locNoPassDic holds rejected
                // locations. locValidDic holds each location's running contents, which
                // ThreadPutawayRuleLocValidate updates when a location passes, so later lines see
                // earlier lines as already stored there.
                Dictionary<string, string> locRuleDic = new Dictionary<string, string>();
                Dictionary<string, Dictionary<string, string>> ruleDic = new Dictionary<string, Dictionary<string, string>>();
                Dictionary<string, List<string>> locNoPassDic = new Dictionary<string, List<string>>();
                Dictionary<string, string> putawayRuleList = new Dictionary<string, string>();
                List<string> passRuleIds = new List<string> { };
                Dictionary<string, List<string>> ruleLocListDic = new Dictionary<string, List<string>>();
                Dictionary<string, PutawayLocValid> locValidDic = new Dictionary<string, PutawayLocValid>();
                var _dataThreadBefore = LogEx.GetTransactionId();
                foreach (var dataitem in Details)
                {
                    var dataTransactionId = $"{_dataThreadBefore}-{dataitem.LINE_ID}";
                    dicLogBusinessList.Add(dataTransactionId, new List<string>());
                    // The lines of this SKU's rule, in the SEQ_NO order set by
                    // SetPutawayRuleDatas; the SKU itself comes from the owner cache.
                    var currruleDetails = _putawayRuleDetials.Where(f => f.PUTAWAY_RULE_ID == _receivingPutawayRuleDic[dataitem.SKU_ID]).ToList();
                    var skuModel = _cacheOwnerInfo.GetSku(_order.SKU_OWNER_ID, dataitem.SKU_ID);
                    foreach (var item in currruleDetails)
                    {
                        string rulekey = item.PUTAWAY_RULE_ID + item.LINE_ID.ToString()+dataitem.SKU_ID;
                        string rulecondition = string.Empty;
                        var newLocs = new List<string>();
                        // A rule line with an empty FROM_LOC applies to any line. One with a
                        // FROM_LOC applies only to putaway lines currently at that location; for
                        // other lines it only logs that the rule line was skipped.
                        if (string.IsNullOrEmpty(item.FROM_LOC) || (!string.IsNullOrEmpty(item.FROM_LOC) && item.FROM_LOC.Equals(dataitem.LOC)))
                        {
                            dicLogBusinessList[dataTransactionId].Add(string.Format(C.R("Inbound_000072"), item.PUTAWAY_RULE_ID, item.LINE_ID, item.PUTAWAY_STRATEGY_ID));
                            Dictionary<string, string> putawayRuleDic = new Dictionary<string, string>();
                            // Order-level filters are built once per rulekey from the non-empty
                            // ORDER_TYPE_SC, PACK_ID, LOT_TEMPLATE_ID, SKU_PROPERTY and SKU_ABC
                            // fields. Later lines with the same SKU reuse them.
                            if (ruleDic.ContainsKey(rulekey+ "ORDER"))
                            {
                                ruleDic.TryGetValue(rulekey+ "ORDER", out putawayRuleDic);
                            }
                            else
                            {
                                #region 组装外部队列规则
                                if (!string.IsNullOrEmpty(item.ORDER_TYPE_SC))
                                {
                                    putawayRuleDic.Add("ORDER_TYPE_SC", item.ORDER_TYPE_SC);
                                }
                                if (!string.IsNullOrEmpty(item.PACK_ID))
                                {
                                    putawayRuleDic.Add("PACK_ID", item.PACK_ID);
                                }
                                if (!string.IsNullOrEmpty(item.LOT_TEMPLATE_ID))
                                {
                                    putawayRuleDic.Add("LOT_TEMPLATE_ID", item.LOT_TEMPLATE_ID);
                                }
                                if (!string.IsNullOrEmpty(item.SKU_PROPERTY))
                                {
                                    putawayRuleDic.Add("SKU_PROPERTY", item.SKU_PROPERTY);
                                }
                                if (!string.IsNullOrEmpty(item.SKU_ABC))
                                {
                                    putawayRuleDic.Add("SKU_ABC", item.SKU_ABC);
                                }
                                #endregion
                                ruleDic.Add(rulekey+ "ORDER", putawayRuleDic);
                            }
                            // Filtering runs only when the rule line has order-level filters or
                            // SKU filter rows. PutawayRuleMoveValidate returns true when the line
                            // does not match, and the line then moves on to the next rule line.
                            if (putawayRuleDic.Count > 0 || _putawayRuleSkuFilters.Any(n => n.PUTAWAY_RULE_ID == item.PUTAWAY_RULE_ID && n.LINE_ID == item.LINE_ID))
                            {
                                dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000154"));
                                var putawayRuleSkuFilters = _putawayRuleSkuFilters.Where(n => n.PUTAWAY_RULE_ID == item.PUTAWAY_RULE_ID && n.LINE_ID == item.LINE_ID).ToList();
                                var validate = PutawayRuleMoveValidate(dataTransactionId, dicLogBusinessList, putawayRuleDic, dataitem, item, skuModel, putawayRuleSkuFilters);
                                if (validate)
                                {
                                    continue;
                                }

                            }
                            bool is_new_locs = false;
                            var locList = new List<string>();
                            // A cached candidate list exists only after an earlier line with this
                            // rulekey used a ConfigureRule strategy and got locations. Otherwise
                            // the condition is built and the strategy is queried again.
                            if (!ruleLocListDic.ContainsKey(rulekey))
                            {
                                #region 组装库位队列规则
                                // The location flags and the WHERE fragment are each built once
                                // per rulekey and then taken from the caches.
                                if (ruleDic.ContainsKey(rulekey+ "LOC"))
                                {
                                    ruleDic.TryGetValue(rulekey+ "LOC", out locRuleDic);
                                }
                                else
                                {
                                    locRuleDic = GetLocRuleDic(item);
                                    ruleDic.Add(rulekey+ "LOC", locRuleDic);
                                }
                                if (putawayRuleList.ContainsKey(rulekey))
                                {
                                    putawayRuleList.TryGetValue(rulekey, out rulecondition);
                                }
                                else
                                {
                                    rulecondition = GetPutawayRuleCondition(item);
                                    putawayRuleList.Add(rulekey, rulecondition);
                                }
                                #endregion
                               
                                // Locations already rejected for this rulekey are passed to the
                                // strategy so it leaves them out. TryGetValue gives null when none
                                // have been rejected yet.
                                locNoPassDic.TryGetValue(rulekey, out newLocs);
                                bool is_same_strategy = false;
                                // Any exception from the strategy lookup, including a missing
                                // strategy or a failing query, is logged for this line. The next
                                // rule line is then tried instead of the calculation stopping.
                                try
                                {
                                    locList = GetPutawayLocByStrategy(_unity, item, skuModel, _receivingDetails.FirstOrDefault(f => f.RECEIPT_ID == dataitem.RECEIPT_ID && f.RECEIPT_LINE_ID == dataitem.RECEIPT_LINE_ID && f.GUID == dataitem.FROM_GUID), dataitem, newLocs, rulecondition, out is_same_strategy);
                                }
                                catch (Exception ex)
                                {
                                    dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000155") + ex.Message);
                                    continue;
                                }
                                dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000053") + locList.Count() + C.R("Inbound_000054"));

                                if (locList.Count() == 0)
                                {
                                    continue;
                                }
                                // A freshly queried list sets is_new_locs, which forces every
                                // candidate to be read again from the database rather than taken
                                // from locValidDic. Only ConfigureRule results are cached for
                                // reuse.
                                is_new_locs = true;
                                if (is_same_strategy)
                                {
                                    ruleLocListDic.Add(rulekey, locList);
                                }
                            }
                            else
                            {
                                // When the cached list is reused, rejected locations are removed
                                // from that same list object, which is then stored again under
                                // rulekey. The removal therefore persists for later lines.
                                ruleLocListDic.TryGetValue(rulekey, out locList);
                                ruleDic.TryGetValue(rulekey+ "LOC", out locRuleDic);
                                locNoPassDic.TryGetValue(rulekey, out newLocs);
                                if (newLocs != null)
                                {
                                    foreach (var loc in newLocs)
                                    {
                                        if (locList.Contains(loc))
                                        {
                                            locList.Remove(loc);
                                        }
                                    }
                                    ruleLocListDic.Remove(rulekey);
                                    ruleLocListDic.Add(rulekey, locList);
                                }
                                dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000053") + locList.Count() + C.R("Inbound_000054"));
                                if (locList.Count() == 0)
                                {
                                    continue;
                                }
                            }
                            var sortedLocs = new List<string>();
                            var priorLast = string.Empty;
                            // With IS_PRIOR_LAST_PTLOC set to "Y", the list is rotated to start at
                            // the SKU's last putaway location, run to the end, and then walk back
                            // toward the front. For [A,B,C,D] with last location C at index 2, the
                            // order is C, D, B, A. If the last location is not in the list, the
                            // original order is kept.
                            if (item.IS_PRIOR_LAST_PTLOC == "Y")
                            {
                                var skusort = _cacheOwnerInfo.GetSkuLoc(dataitem.SKU_OWNER_ID, dataitem.SKU_ID);
                                string sortLoc = skusort == null ? "" : skusort.LAST_PT_LOC;
                                int index = locList.IndexOf(sortLoc);
                                if (index > -1)
                                {
                                    dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000055") + sortLoc + C.R("Inbound_000056 "));
                                }
                                index = index == -1 ? 0 : index;
                                for (int j = index; j < locList.Count; j++)
                                {
                                    sortedLocs.Add(locList[j]);
                                    priorLast += locList[j] + ",";
                                }
                                if (index > 0)
                                {
                                    for (int j = index - 1; j > -1; j--)
                                    {
                                        sortedLocs.Add(locList[j]);
                                        priorLast += locList[j] + ",";
                                    }
                                }
                            }
                            else
                            {
                                for (int j = 0; j < locList.Count; j++)
                                {
                                    sortedLocs.Add(locList[j]);
                                    priorLast += locList[j] + ",";
                                }
                            }
                            // The trailing comma is trimmed here. priorLast is never empty at this
                            // point, because empty candidate lists have already moved on to the
                            // next rule line.
                            dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000057") + priorLast.Substring(0, priorLast.Length - 1));
                            dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000058"));
                            //批量验证队列库位
                            List<PutawayLocValid> loginLocChecks = new List<PutawayLocValid> { };

                            // Locations are checked in batches. locChecks takes every location in
                            // order. threadLocChecks takes at most threadCount of those that need
                            // fresh state: all of them for a new list, and only those not yet in
                            // locValidDic for a reused list.
                            if (sortedLocs.Count > 0)
                            {
                                //文件校验涉及时脏读问题，串行提高可靠性
                                List<string> locChecks = new List<string> { };
                                List<string> threadLocChecks = new List<string> { };

                                for (int i = 0; i < sortedLocs.Count; i++)
                                {

                                    locChecks.Add(sortedLocs[i]);
                                    if (threadCount > threadLocChecks.Count)
                                    {
                                        if (is_new_locs)
                                        {
                                            threadLocChecks.Add(sortedLocs[i]);
                                        }
                                        else
                                        {
                                            if (!locValidDic.ContainsKey(sortedLocs[i]))
                                            {
                                                threadLocChecks.Add(sortedLocs[i]);
                                            }
                                        }

                                    }
                                    // A batch closes when locChecks reaches threadCount, when
                                    // threadLocChecks is full, or at the last location. With
                                    // threadCount 1 and four candidates, each location is read and
                                    // checked on its own, and scanning stops at the first batch
                                    // that has any passing location.
                                    if (locChecks.Count == threadCount || threadCount <= threadLocChecks.Count || i == sortedLocs.Count - 1)
                                    {
                                        if (threadLocChecks.Count > 0)
                                        {
                                            // Newly read states replace older entries in
                                            // locValidDic, so a location's state from an earlier
                                            // line is discarded when it is read again.
                                            foreach (var item2 in GetLocList(_unity, threadLocChecks, dataitem, item, skuModel))
                                            {
                                                if (locValidDic.ContainsKey(item2.LOC))
                                                {
                                                    locValidDic.Remove(item2.LOC);
                                                }
                                                locValidDic.Add(item2.LOC, item2);
                                            }
                                            threadLocChecks.Clear();
                                        }
                                        loginLocChecks.Clear();
                                        foreach (var item1 in locChecks)
                                        {
                                            // preLoc is the shared state object from locValidDic,
                                            // and ThreadPutawayRuleLocValidate changes it in place
                                            // when the location passes.
                                            PutawayLocValid preLoc = null;
                                            if (locValidDic.ContainsKey(item1))
                                            {
                                                preLoc = locValidDic[item1];
                                            }
                                            var p = ThreadPutawayRuleLocValidate(item1, dataTransactionId, locRuleDic, dataitem, item, skuModel, preLoc);
                                            dicLogBusinessList[dataTransactionId].Add(p.LOG);
                                            if (p.STATUS == "Y")
                                            {
                                                // LOC_MAX_QTY is set only when the IS_QTY_CHECK flag
                                                // ran for this location. With a maximum of 100, 80
                                                // already stored and 30 to put away, only 20 is
                                                // free, which is below 30, so the loop over this
                                                // batch stops. Locations that already passed in the
                                                // batch are still used.
                                                if (p.LOC_MAX_QTY > 0m)
                                                {
                                                    var ofb = CommonMethod.GetDecValue(p.LOC_MAX_QTY) - CommonMethod.GetDecValue(p.LOC_QTY);
                                                    if (ofb < dataitem.PUTAWAY_QTY)
                                                    {
                                                        break;
                                                    }
                                                }
                                                loginLocChecks.Add(p);
                                            }
                                            else
                                            {
                                                // A failed location is added to the rejection list
                                                // stored under the rule id plus the rule line id.
                                                if (locNoPassDic.ContainsKey(item.PUTAWAY_RULE_ID + item.LINE_ID.ToString()))
                                                {
                                                    locNoPassDic.TryGetValue(item.PUTAWAY_RULE_ID + item.LINE_ID.ToString(), out newLocs);
                                                    newLocs.Add(p.LOC);
                                                    locNoPassDic[item.PUTAWAY_RULE_ID + item.LINE_ID.ToString()] = newLocs;
                                                }
                                                else
                                                {
                                                    newLocs = newLocs == null ? new List<string> { } : newLocs;
                                                    newLocs.Add(p.LOC);
                                                    locNoPassDic.Add(item.PUTAWAY_RULE_ID + item.LINE_ID.ToString(), newLocs);
                                                }
                                                // When IS_NULL_ZONE rejects a location and reports
                                                // its zone's locations, all of them join this
                                                // rulekey's rejection list and are removed from the
                                                // remaining candidates. i is set to -1, so after its
                                                // increment the outer loop restarts from the first
                                                // remaining candidate.
                                                if (locRuleDic.ContainsKey("IS_NULL_ZONE") && p.ZONE_LOCS != null && p.ZONE_LOCS.Any())
                                                {
                                                    //将不符合规则的储区库位添加到当前规则剔除集合中
                                                    if (!locNoPassDic.TryGetValue(rulekey, out newLocs))
                                                    {
                                                        newLocs = new List<string>();
                                                    }
                                                    newLocs.AddRange(p.ZONE_LOCS);
                                                    locNoPassDic[rulekey] = newLocs.Distinct().ToList();
                                                    //从当前下轮库位集合中剔除储区
                                                    sortedLocs.RemoveAll(sortedLocs.Where(w => locNoPassDic[rulekey].Contains(w)).ToList());
                                                    i = -1;
                                                }
                                            }
                                        }
                                        // Every passing location in the first batch that has any
                                        // is appended to the line's suggestions, the first one is
                                        // logged, and the scan ends there.
                                        locChecks.Clear();
                                        if (loginLocChecks.Any())
                                        {
                                            _suggestLocs[dataitem].AddRange(loginLocChecks.Select(s => s.LOC));
                                            dicLogBusinessList[dataTransactionId].Add(string.Format(C.R("Inbound_000059"), _suggestLocs[dataitem].First()));
                                            break;
                                        }
                                    }
                                }
                            }
                            // Once a line has suggestions, no further rule lines are tried.
                            // Otherwise the rulekey is noted in passRuleIds and the next rule line
                            // is tried.
                            if (_suggestLocs[dataitem].Any())
                            {
                                break;
                            }
                            else
                            {
                                if (!passRuleIds.Contains(rulekey))
                                {
                                    passRuleIds.Add(rulekey);
                                }
                                dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000064"));
                            }

                        }
                        else
                        {
                            dicLogBusinessList[dataTransactionId].Add(C.R("Inbound_000065"));
                        }
                    }
                    // A line left without any suggestion after all its rule lines stops the whole
                    // calculation with a BusinessException naming the LINE_ID. Suggestions already
                    // stored for earlier lines remain in _suggestLocs.
                    if (!_suggestLocs[dataitem].Any())
                    {
                        throw new BusinessException(string.Format(C.R("Inbound_000156"), dataitem.LINE_ID));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;

            }
            finally
            {
                // The collected trace is handed to MultiTaskFactory.RunTask in both the success
                // and the failure paths, together with the current user and session id.
                MultiTaskFactory.RunTask(() => {
                    CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }
        }
        /// <summary>
        /// Turns the rule line's flags into the set of checks that ThreadPutawayRuleLocValidate
        /// runs. Only flags equal to "Y" and kinds quantities above zero become keys. The switch
        /// there looks only at the keys; for SKU_KINDS_QTY and LOT_KINDS_QTY it reads the limits
        /// from the rule line again.
        /// </summary>
        private Dictionary<string, string> GetLocRuleDic(putaway_rule_detail item)
        {
            Dictionary<string, string> locparms = new Dictionary<string, string>();
            if (item.IS_EMPTY_LOC == "Y")
            {
                locparms.Add("IS_EMPTY_LOC", item.IS_EMPTY_LOC);
            }
            if (item.IS_MERGE_LOC == "Y")
            {
                locparms.Add("IS_MERGE_LOC", item.IS_MERGE_LOC);
            }
            if (item.IS_FORBID_MIXSKU == "Y")
            {
                locparms.Add("IS_FORBID_MIXSKU", item.IS_FORBID_MIXSKU);
            }
            if (item.IS_FORBID_MIXLOT == "Y")
            {
                locparms.Add("IS_FORBID_MIXLOT", item.IS_FORBID_MIXSKU);
            }
            if (item.IS_SAME_SKU == "Y")
            {
                locparms.Add("IS_SAME_SKU", item.IS_SAME_SKU);
            }
            if (item.IS_SAME_LOT.Equals("Y"))
            {
                locparms.Add("IS_SAME_LOT", item.IS_SAME_LOT);
            }
            if (item.IS_SAME_SKUCALSS.Equals("Y"))
            {
                locparms.Add("IS_SAME_SKUCALSS", item.IS_SAME_SKUCALSS);
            }
            if (item.IS_SAME_SKUGOUP.Equals("Y"))
            {
                locparms.Add("IS_SAME_SKUGOUP", item.IS_SAME_SKUGOUP);
            }
            if (item.IS_SKU_KINDS_CHECK.Equals("Y"))
            {
                locparms.Add("IS_SKU_KINDS_CHECK", item.IS_SAME_SKUGOUP);
            }
            if (item.IS_LOT_KINDS_CHECK.Equals("Y"))
            {
                locparms.Add("IS_LOT_KINDS_CHECK", item.IS_LOT_KINDS_CHECK);
            }
            if (item.IS_SKUCLASS_KINDS_CHECK.Equals("Y"))
            {
                locparms.Add("IS_SKUCLASS_KINDS_CHECK", item.IS_SKUCLASS_KINDS_CHECK);
            }
            if (item.IS_SKUGROUP_KINDS_CHECK.Equals("Y"))
            {
                locparms.Add("IS_SKUGROUP_KINDS_CHECK", item.IS_SKUGROUP_KINDS_CHECK);
            }
            if (item.SKU_KINDS_QTY > 0m)
            {
                locparms.Add("SKU_KINDS_QTY", item.SKU_KINDS_QTY.ToString());
            }
            if (item.LOT_KINDS_QTY > 0m)
            {
                locparms.Add("LOT_KINDS_QTY", item.LOT_KINDS_QTY.ToString());
            }
            if (item.IS_LPN_TYPE_CHECK.Equals("Y"))
            {
                locparms.Add("IS_LPN_TYPE_CHECK", item.IS_LPN_TYPE_CHECK);
            }
            if (item.IS_LPN_CHECK.Equals("Y"))
            {
                locparms.Add("IS_LPN_CHECK", item.IS_LPN_CHECK);
            }
            if (item.IS_CASE_CHECK.Equals("Y"))
            {
                locparms.Add("IS_CASE_CHECK", item.IS_CASE_CHECK);
            }
            if (item.IS_QTY_CHECK.Equals("Y"))
            {
                locparms.Add("IS_QTY_CHECK", item.IS_QTY_CHECK);
            }
            if (item.IS_SIZE_CHECK.Equals("Y"))
            {
                locparms.Add("IS_SIZE_CHECK", item.IS_SIZE_CHECK);
            }
            if (item.IS_VOLUME_CHECK.Equals("Y"))
            {
                locparms.Add("IS_VOLUME_CHECK", item.IS_VOLUME_CHECK);
            }
            if (item.IS_WEIGHT_CHECK.Equals("Y"))
            {
                locparms.Add("IS_WEIGHT_CHECK", item.IS_WEIGHT_CHECK);
            }
            if (!string.IsNullOrEmpty(item.IS_NULL_ZONE) && item.IS_NULL_ZONE.Equals("Y"))
            {
                locparms.Add("IS_NULL_ZONE", item.IS_NULL_ZONE);
            }
            return locparms;
        }
        /// <summary>
        /// Builds the WHERE fragment for the LOCATION table from the rule line's target fields.
        /// Each part starts with " AND" so it can follow the strategy's own conditions. A
        /// TO_ZONE_ID of "Z1,Z2" becomes an IN list of 'Z1' and 'Z2', and with no target fields set
        /// the result is empty. GetPutawayLocByConfigureRule puts this text at the strategy's
        /// RULE_PARAMETER placeholder.
        /// </summary>
        private string GetPutawayRuleCondition(putaway_rule_detail ptruledetail)
        {
            string rule = string.Empty;
            if (!string.IsNullOrEmpty(ptruledetail.TO_LOC))
            {
                rule = rule + " AND LOCATION.LOC =  '" + EscapeSqlValue(ptruledetail.TO_LOC) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.TO_ZONE_ID))
            {
                rule = rule + "  AND LOCATION.ZONE_ID IN ('" + string.Join("','", EscapeSqlValue(ptruledetail.TO_ZONE_ID).Split(',').ToList()) + "')";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_USAGE_SC))
            {
                rule = rule + "  AND LOCATION.LOC_USAGE_SC = '" + EscapeSqlValue(ptruledetail.LOC_USAGE_SC) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_CATEGORY_SC))
            {
                rule = rule + "  AND LOCATION.LOC_CATEGORY_SC = '" + EscapeSqlValue(ptruledetail.LOC_CATEGORY_SC) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_HANDLING_SC))
            {
                rule = rule + "  AND LOCATION.LOC_HANDLING_SC = '" + EscapeSqlValue(ptruledetail.LOC_HANDLING_SC) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_ABC_SC))
            {
                rule = rule + "  AND LOCATION.LOC_ABC_SC = '" + EscapeSqlValue(ptruledetail.LOC_ABC_SC) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_PROPERTY))
            {
                rule = rule + "  AND LOCATION.LOC_FLAG = '" + EscapeSqlValue(ptruledetail.LOC_PROPERTY) + "'";
            }
            if (!string.IsNullOrEmpty(ptruledetail.LOC_GROUP))
            {
                rule = rule + "  AND LOCATION.LOC_GROUP = '" + EscapeSqlValue(ptruledetail.LOC_GROUP) + "'";
            }
            return rule;
        }
        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a single-quoted SQL
        /// literal; for example A'B becomes A''B. A null value makes Replace throw, so callers pass
        /// non-empty text or an empty string.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
        private bool PutawayRuleMoveValidate(string buID, Dictionary<string, List<string>> dicLogBusinessList, Dictionary<string, string> putawayRuleDic,
            putaway_detail detail,
            putaway_rule_detail item,
            sku skumodel,
            List<putaway_rule_sku_filter> putawayRuleSkuFilters)
        {
            // Returns true when the putaway line fails the rule line's filters, so true means skip
            // the rule line. Order-level keys are checked in dictionary order, and the first
            // mismatch returns at once. ORDER_TYPE_SC is skipped when no order is set,
            // LOT_TEMPLATE_ID compares with null allowed, and SKU_ABC fails when the SKU has no
            // rule or no ABC value.
            bool isFalse = false;
            foreach (var r in putawayRuleDic)
            {
                switch (r.Key)
                {
                    case "ORDER_TYPE_SC":
                        //不满足
                        if (_order != null)
                        {
                            if (!_order.RECEIPT_TYPE_SC.Equals(item.ORDER_TYPE_SC))
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000073") + _order.RECEIPT_TYPE_SC + C.R("Inbound_000074") + item.ORDER_TYPE_SC);
                                isFalse = true;
                            }
                            else
                            {
                                dicLogBusinessList[buID].Add(C.R("Inbound_000073") + _order.RECEIPT_TYPE_SC + C.R("Inbound_000075"));
                            }
                        }
                        break;
                    case "PACK_ID":
                        //不满足
                        if (!detail.PACK_ID.Equals(item.PACK_ID))
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000076") + detail.PACK_ID + C.R("Inbound_000077") + item.PACK_ID);
                            isFalse = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000076") + detail.PACK_ID + C.R("Inbound_000075"));
                        }
                        break;
                    case "LOT_TEMPLATE_ID":
                        //不满足
                        if (!string.Equals(skumodel?.LOT_TEMPLATE_ID, item.LOT_TEMPLATE_ID))
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000078") + skumodel?.LOT_TEMPLATE_ID + C.R("Inbound_000079") + item.LOT_TEMPLATE_ID);
                            isFalse = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000078") + skumodel?.LOT_TEMPLATE_ID + C.R("Inbound_000075"));
                        }
                        break;
                    case "SKU_PROPERTY":
                        //不满足
                        if (!detail.SKU_PROPERTY.Equals(item.SKU_PROPERTY))
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000080") + detail.SKU_PROPERTY + C.R("Inbound_000081") + item.SKU_PROPERTY);
                            isFalse = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000080") + detail.SKU_PROPERTY + C.R("Inbound_000075"));
                        }
                        break;
                    case "SKU_ABC":
                        //不满足

                        if (skumodel.sku_rule == null || string.IsNullOrEmpty(skumodel.sku_rule.ABC) || !skumodel.sku_rule.ABC.Equals(item.SKU_ABC))
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000082") + skumodel.sku_rule?.ABC + C.R("Inbound_000083") + item.SKU_ABC);
                            isFalse = true;
                        }
                        else
                        {
                            dicLogBusinessList[buID].Add(C.R("Inbound_000082") + skumodel.sku_rule.ABC + C.R("Inbound_000075"));
                        }
                        break;
                    default:
                        break;
                }
                if (isFalse)
                {
                    return isFalse;
                }
            }

            if (!isFalse)
            {
                // The SKU filter rows are evaluated only after all order-level keys pass. The SKU
                // and its alias, barcode, rule and user-defined parts are mapped into one
                // SkuEditDTO so that filter fields from any of them can be tested. The filters run
                // in SEQ_NO order, and a SKU missing from the cache skips this step.
                if (skumodel!=null&& putawayRuleSkuFilters != null && putawayRuleSkuFilters.Any())
                {
                    var skuDto = new SkuEditDTO();
                    WmsAutoMapper.Mapper.Map(skumodel, skuDto);
                    WmsAutoMapper.Mapper.Map(skumodel.sku_alias, skuDto);
                    WmsAutoMapper.Mapper.Map(skumodel.sku_barcode, skuDto);
                    WmsAutoMapper.Mapper.Map(skumodel.sku_rule, skuDto);
                    WmsAutoMapper.Mapper.Map(skumodel.sku_udf, skuDto);
                    if (!CheckPutawayRuleConstraint(new List<SkuEditDTO> { skuDto }, putawayRuleSkuFilters.OrderBy(o => o.SEQ_NO).ToList()))
                    {
                        dicLogBusinessList[buID].Add(C.R("Inbound_000084"));
                        isFalse = true;
                    }
                }
            }
            return isFalse;

        }
        /// <summary>
        /// 验证上架规则约束条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="models"></param>
        /// <param name="filters"></param>
        /// <returns>true为验证通过</returns>
        private bool CheckPutawayRuleConstraint<T>(List<T> models, List<putaway_rule_sku_filter> filters)
        {
            // Each filter row becomes a RuleSetValue with its field, group, logic, operator and
            // value, sorted by LINE_ID. QtRuleSet turns these into one WHERE expression, which is
            // applied to the models in memory. The result is true when at least one model matches;
            // for the single SKU passed in, that means the SKU satisfies the filters.
            var where = QtRuleSet.BuildSqlWhereByRule(filters.Select(ruleItem => new RuleSetValue
            {
                FiledValue = ruleItem.FILTER_FIELD,
                Group = ruleItem.GROUP,
                Logic = ruleItem.LOGIC,
                Op = ruleItem.OPERATOR,
                Val = ruleItem.FILTER_VALUE,
                SortId = DataConver.GetInt(ruleItem.LINE_ID),
            }).ToList()).ToString();

            var list = models.Where(where).ToList();
            if (!list.Any())
            {
                return false;
            }
            return true;
        }

        private PutawayLocValid ThreadPutawayRuleLocValidate(string loc, string buID, Dictionary<string, string> locRuleDic, putaway_detail detail, putaway_rule_detail item, sku skumodel, PutawayLocValid locvalid)
        {
            var loc_reference = "CustomsDeclaration_000038";
            // Runs the enabled location checks against the shared state object and returns that
            // same object with STATUS and LOG set. Despite their names, successlog collects failed
            // checks and errorlog collects passed ones, each numbered from 1, and any entry in
            // successlog makes STATUS "N". A location whose STATUS is not "OK" fails before any
            // check runs.
            if (locvalid.location.STATUS != "OK")
            {
                locvalid.STATUS = "N";
                locvalid.LOG = C.R(loc_reference) + locvalid.LOC + C.R("Inbound_000087");
                return locvalid;
            }
            var rowsuccess = 1;
            StringBuilder successlog = new StringBuilder();
            var rowerror = 1;
            StringBuilder errorlog = new StringBuilder();
            var locValid = true;
            foreach (var locparm in locRuleDic)
            {
                // locValid is reset for each key, so every check is judged on its own.
                locValid = true;
                switch (locparm.Key)
                {
                    // IS_EMPTY_LOC fails when the location holds any stock, and IS_MERGE_LOC fails
                    // when it holds none.
                    case "IS_EMPTY_LOC":
                        //储位存在库存，不满足
                        if (locvalid != null && (locvalid.LOC_QTY > 0m))
                        {
                            successlog.AppendFormat(C.R("Inbound_000088"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000089"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_MERGE_LOC":
                        //储位不存在库存，不满足
                        if (locvalid != null && (locvalid.LOC_QTY == 0))
                        {
                            successlog.AppendFormat(C.R("Inbound_000090"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000091"), rowerror);
                            rowerror++;
                        }
                        break;
                    // LOC_SKU_LIST comes from GetPutawayLocValid without the incoming SKU, and
                    // gains that SKU after a pass. Mixing is refused when more than one SKU is
                    // listed, or when the one SKU listed is not the incoming SKU.
                    case "IS_FORBID_MIXSKU":
                        //储位内超过1种SKU或其中1个不等于上架SKU，禁止混放，不满足
                        if ((locvalid.LOC_SKU_LIST != null) && ((locvalid.LOC_SKU_LIST.Count > 1) || ((locvalid.LOC_SKU_LIST.Count == 1) && (!locvalid.LOC_SKU_LIST.Contains(detail.SKU_ID)))))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000092"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000093"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_FORBID_MIXLOT":

                        if ((locvalid.LOC_KEY_LOT_LIST != null) && ((locvalid.LOC_KEY_LOT_LIST.Count > 1) || ((locvalid.LOC_KEY_LOT_LIST.Count == 1) && (!locvalid.LOC_KEY_LOT_LIST.Contains(detail.KEY_LOT)))))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000094"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000095"), rowerror);
                            rowerror++;
                        }
                        break;
                    // The IS_SAME_* checks fail when the location lists any SKU, key lot, class or
                    // group that differs from the incoming line's.
                    case "IS_SAME_SKU":
                        //储位内存在其它SKU，不满足
                        if ((locvalid.LOC_SKU_LIST != null) && locvalid.LOC_SKU_LIST.Any(s => s != detail.SKU_ID))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000096"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000097"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_SAME_LOT":

                        //储位内存在其它SKU LOT，不满足
                        if ((locvalid.LOC_KEY_LOT_LIST != null) && locvalid.LOC_KEY_LOT_LIST.Any(l => l != detail.KEY_LOT))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000098"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000099"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_SAME_SKUCALSS":
                        //储位内存在其它SKU类别，不满足
                        if ((locvalid.LOC_SKU_CLASS_LIST != null) && locvalid.LOC_SKU_CLASS_LIST.Any(c => c != skumodel.SKU_CLASS_ID))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000100"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000101"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_SAME_SKUGOUP":
                        //储位内存在其它SKU分组，不满足
                        if ((locvalid.LOC_SKU_GROUP_LIST != null) && locvalid.LOC_SKU_GROUP_LIST.Any(g => g != skumodel.sku_rule.SKU_GROUP1))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000102"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000102"), rowerror);
                            rowerror++;
                        }
                        break;
                    case "IS_SAME_LOCGROUP":
                        // Fails when LOC_GROUP_LIST is missing, when the location has no
                        // LOC_GROUP, or when that group is not in the list.
                        if ((locvalid.LOC_GROUP_LIST == null) || string.IsNullOrEmpty(locvalid.location.LOC_GROUP) || (!locvalid.LOC_GROUP_LIST.Contains(locvalid.location.LOC_GROUP)))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("{0}. 同货位组存放;"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("{0}. 同货位组存放;"), rowerror);
                            rowerror++;
                        }
                        break;
                    // Kinds limits taken from the location apply only when they are above zero,
                    // and fail when the count has already reached the limit. With
                    // MAX_SKU_KINDS_QTY 3, two listed SKUs pass and three fail.
                    case "IS_SKU_KINDS_CHECK":
                        //储位混放SKU种类数量超过最大种类，不满足
                        var maxSkuKindsQty = locvalid.location.MAX_SKU_KINDS_QTY.GetDecValue();
                        var locSkuKindsQty = (decimal)locvalid.LOC_SKU_LIST.Count;
                        if ((maxSkuKindsQty > 0M) && (locSkuKindsQty >= maxSkuKindsQty))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000103"), rowsuccess, maxSkuKindsQty, locSkuKindsQty);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000103"), rowerror, maxSkuKindsQty, locSkuKindsQty);
                            rowerror++;
                        }
                        break;
                    case "IS_LOT_KINDS_CHECK":
                    
                        var maxKeyLotQty = locvalid.location.MAX_LOT_KINDS_QTY.GetDecValue();
                        var locKeyLotQty = (decimal)locvalid.LOC_KEY_LOT_LIST.Count;
                        if ((maxKeyLotQty > 0m) && (locKeyLotQty >= maxKeyLotQty))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000104"), rowsuccess, maxKeyLotQty, locKeyLotQty);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000104"), rowerror, maxKeyLotQty, locKeyLotQty);
                            rowerror++;
                        }
                        break;
                    case "IS_SKUCLASS_KINDS_CHECK":
                     
                        var maxSkuClassKindsQty = locvalid.location.MAX_SKUCLASS_KINDS_QTY.GetDecValue();
                        var locSkuClassKindsQty = (decimal)locvalid.LOC_SKU_CLASS_LIST.Count;
                        if ((maxSkuClassKindsQty > 0m) && (locSkuClassKindsQty >= maxSkuClassKindsQty))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000105"), rowsuccess, maxSkuClassKindsQty, locSkuClassKindsQty);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000105"), rowerror, maxSkuClassKindsQty, locSkuClassKindsQty);
                            rowerror++;
                        }
                        break;
                    case "IS_SKUGROUP_KINDS_CHECK":
                
                        var maxSkugourpKindsQty = locvalid.location.MAX_SKUGROUP_KINDS_QTY.GetDecValue();
                        var locSkugourpKindsQty = (decimal)locvalid.LOC_SKU_GROUP_LIST.Count;
                        if ((maxSkugourpKindsQty > 0m) && (locSkugourpKindsQty >= maxSkugourpKindsQty))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000106"), rowsuccess, maxSkugourpKindsQty, locSkugourpKindsQty);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000106"), rowerror, maxSkugourpKindsQty, locSkugourpKindsQty);
                            rowerror++;
                        }
                        break;
                    // The location's entry for this owner and SKU fails when it holds more than
                    // one key lot, or a key lot other than the line's.
                    case "IS_DIFFERENT_SKU_MIX_KEYLOT":
                        //储位内存在不同SKU，且货品批次中关键批次不匹配，不满足
                        var key1 = CommonMethod.GenerateUniqueKey(detail.SKU_OWNER_ID ?? detail.OWNER_ID, detail.SKU_ID);
                        if ((locvalid.LOC_SKU_VAILD != null) && locvalid.LOC_SKU_VAILD.ContainsKey(key1))
                        {
                            if ((locvalid.LOC_SKU_VAILD[key1].KEY_LOT_LIST.Count > 1) || (locvalid.LOC_SKU_VAILD[key1].KEY_LOT_LIST[0] != detail.KEY_LOT))
                            {
                                locValid = false;
                            }
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat("{0}. 不同货品批次混放：已有当前货品其它关键批次;", rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat("{0}. 不同货品批次混放;", rowerror);
                            rowerror++;
                        }
                        break;
                    // These limits come from the rule line rather than the location, and
                    // GetLocRuleDic adds these keys only when the limits are above zero.
                    case "SKU_KINDS_QTY":
                     
                        if ((locvalid.LOC_SKU_LIST.Count >= item.SKU_KINDS_QTY))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            var skuKindsQty = item.SKU_KINDS_QTY;
                            var currentKindsQty = (decimal)locvalid.LOC_SKU_LIST.Count;
                            successlog.AppendFormat(C.R("Inbound_000107"), rowsuccess,skuKindsQty, currentKindsQty);
                            rowsuccess++;
                        }
                        else
                        {
                            var skuKindsQty = item.SKU_KINDS_QTY;
                            var currentKindsQty=(decimal)locvalid.LOC_SKU_LIST.Count;
                            errorlog.AppendFormat(C.R("Inbound_000107"), rowerror, skuKindsQty, currentKindsQty);
                            rowerror++;
                        }
                        break;
                    case "LOT_KINDS_QTY":
                 
                        if ((locvalid.LOC_KEY_LOT_LIST.Count >= item.LOT_KINDS_QTY))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            var lotKindsQty = item.LOT_KINDS_QTY;
                            var currentKindsQty = (decimal)locvalid.LOC_KEY_LOT_LIST.Count;
                            successlog.AppendFormat(C.R("Inbound_000108"), rowsuccess, lotKindsQty, currentKindsQty);
                            rowsuccess++;
                        }
                        else
                        {
                            var lotKindsQty = item.LOT_KINDS_QTY;
                            var currentKindsQty = (decimal)locvalid.LOC_KEY_LOT_LIST.Count;
                            errorlog.AppendFormat(C.R("Inbound_000108"), rowerror, lotKindsQty, currentKindsQty);
                            rowerror++;
                        }
                        break;
                    // Applies only when the line carries an LPN. An LPN id with no lpn row ends
                    // the check with no log entry, so it counts as passed, and a location with no
                    // LPN type set also passes.
                    case "IS_LPN_TYPE_CHECK":
                        //储位存在的LPN类型和任务条码数据不一致，不满足
                        if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                        {
                            var Lpnstr = string.Empty;
                            var lpn = _repo.GetByID<SCM.WMS7.Model.Models.lpn>(detail.LPN_ID);
                            if(lpn==null)
                            {
                                break;
                            }
                            if (!string.IsNullOrEmpty(locvalid.LOC_LPN_TYPE) && (!locvalid.LOC_LPN_TYPE.Equals(lpn.LPN_TYPE_SC)))
                            {
                                Lpnstr = locvalid.LOC_LPN_TYPE;
                                locValid = false;
                            }
                            if (!locValid)
                            {
                                successlog.AppendFormat(C.R("Inbound_000109"), rowsuccess, Lpnstr, lpn.LPN_TYPE_SC);
                                rowsuccess++;
                            }
                            else
                            {
                                errorlog.AppendFormat(C.R("Inbound_000110"), rowerror);
                                rowerror++;
                            }
                        }
                        break;
                    // LOC_LPN_COUNT counts the other LPNs already stored. With MAX_LPN_QTY 2 and
                    // two other LPNs present, the location fails. The case check below works the
                    // same way with MAX_CASE_QTY.
                    case "IS_LPN_CHECK":
                        //储位存满所在数量的LPN，不满足
                        if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                        {
                            var locCount = (decimal)0;
                            var locmaxcount = (decimal)0;
                            //查储位LPN数量
                            locmaxcount = locvalid.location.MAX_LPN_QTY.GetDecValue();
                            if ((locmaxcount > 0) && (locvalid.LOC_LPN_COUNT >= locmaxcount))
                            {
                                locCount = locvalid.LOC_LPN_COUNT;
                                locValid = false;
                            }

                            if (!locValid)
                            {
                                successlog.AppendFormat(C.R("Inbound_000111"), rowsuccess, locmaxcount, locCount);
                                rowsuccess++;
                            }
                            else
                            {
                                errorlog.AppendFormat(C.R("Inbound_000111"), rowerror, locmaxcount, locCount);
                                rowerror++;
                            }
                        }
                        break;
                    case "IS_CASE_CHECK":
                        //储位存满所在数量的箱号，不满足
                        if (!string.IsNullOrEmpty(detail.CASE_ID) && detail.CASE_ID != DataNull.TheNull)
                        {
                            var locCount = (decimal)0;
                            var locmaxcount = (decimal)0;
                            //查储位箱数量
                            locmaxcount = locvalid.location.MAX_CASE_QTY.GetDecValue();

                            if ((locmaxcount > 0) && (locvalid.LOC_CASE_COUNT >= locmaxcount))
                            {
                                locValid = false;
                                locCount = locvalid.LOC_CASE_COUNT;
                            }

                            if (!locValid)
                            {
                                successlog.AppendFormat(C.R("Inbound_000112"), rowsuccess, locmaxcount, locCount);
                                rowsuccess++;
                            }
                            else
                            {
                                errorlog.AppendFormat(C.R("Inbound_000112"), rowerror, locmaxcount, locCount);
                                rowerror++;
                            }
                        }
                        break;
                    // Besides checking the quantity, this stores the location's maximum in
                    // LOC_MAX_QTY, which the caller uses to compare free space against
                    // PUTAWAY_QTY.
                    case "IS_QTY_CHECK":
                        //储位已存在的数量超过储位最大商品数量，不满足
                        var locMaxQty = locvalid.location.MAX_QTY.GetDecValue();
                        var locQty = locvalid.LOC_QTY;
                        locvalid.LOC_MAX_QTY = locMaxQty;

                        if ((locMaxQty > 0M) && (locQty >= locMaxQty))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000113"), rowsuccess, locMaxQty, locQty);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000113"), rowerror, locMaxQty, locQty);
                            rowerror++;
                        }
                        break;
                    // Fails only when all three location dimensions and all three SKU dimensions
                    // are set and any SKU dimension exceeds the matching location dimension. For
                    // example, a SKU 120 long fails against a location 100 long.
                    case "IS_SIZE_CHECK":
                        //储位尺寸（长宽高）小于商品尺寸（长宽高），不满足
                        if (((locvalid.location.LENGTH != null) && (locvalid.location.HEIGHT != null) && (locvalid.location.WIDTH != null)) && ((skumodel.LENGTH != null) && (skumodel.HEIGHT != null) && (skumodel.WIDTH != null) && ((skumodel.LENGTH > locvalid.location.LENGTH) || (skumodel.HEIGHT > locvalid.location.HEIGHT) || (skumodel.WIDTH > locvalid.location.WIDTH))))
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000114"), rowsuccess);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000114"), rowerror);
                            rowerror++;
                        }
                        break;
                    // LOC_VOLUME is the current stock quantity times the incoming SKU's unit
                    // volume. It is compared with CAPACITY_VOLUME only when that is above zero.
                    // The weight check below works the same way with GROSS_WGT and
                    // CAPACITY_WEIGHT.
                    case "IS_VOLUME_CHECK":
                        //储位容积小于商品容积，不满足
                        var locVolume = locvalid.LOC_VOLUME;
                        var locInvVolume = locvalid.location.CAPACITY_VOLUME.GetDecValue();
                        if ((locInvVolume > 0) && locVolume > locInvVolume)
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000115"), rowsuccess, locInvVolume, locVolume);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000115"), rowerror, locInvVolume, locVolume);
                            rowerror++;
                        }
                        break;
                    case "IS_WEIGHT_CHECK":
                   

                        var locWeight = locvalid.LOC_WEIGHT;
                        var locInWeight = locvalid.location.CAPACITY_WEIGHT.GetDecValue();

                        if (locInWeight > 0 && locWeight > locInWeight)
                        {
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("Inbound_000116"), rowsuccess, locInWeight, locWeight);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("Inbound_000116"), rowerror, locInWeight, locWeight);
                            rowerror++;
                        }
                        break;
                    // Looks at every stock row with quantity above zero in the other locations of
                    // this location's zone, plus this location's own rows. The zone passes only
                    // when every such row has PUTAWAY_QTY equal to INV_QTY, and a zone with no
                    // stock rows also passes. Otherwise ZONE_LOCS receives the zone's locations
                    // including this one, and the caller drops them all.
                    case "IS_NULL_ZONE":
                        var locs = _repo.GetQueryableByQuery<location>(q => q.ZONE_ID == locvalid.location.ZONE_ID && q.LOC != locvalid.LOC, false).Select(s => s.LOC).ToList();
                        var zoneInvs = _repo.GetByQuery<inv_lot_loc_lpn_case>(q => locs.Contains(q.LOC) && q.INV_QTY > 0, true, true).AutoMapper<List<inv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>();
                        zoneInvs.AddRange(locvalid.NOW_LOC_INV_DATAS);
                        var zoneTaskCount = zoneInvs.Where(w => w.PUTAWAY_QTY == w.INV_QTY).Count();
                        var zoneLocCount = zoneInvs.Count();
                        if (zoneTaskCount != zoneLocCount)
                        {
                            locs.Add(locvalid.LOC);
                            locvalid.ZONE_LOCS = locs;
                            locValid = false;
                        }
                        if (!locValid)
                        {
                            successlog.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3},跳过当前储区"), rowsuccess, locvalid.location.ZONE_ID, zoneLocCount, zoneTaskCount);
                            rowsuccess++;
                        }
                        else
                        {
                            errorlog.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3}"), rowerror, locvalid.location.ZONE_ID, zoneLocCount, zoneTaskCount);
                            rowerror++;
                        }
                        break;
                }

            }
            // isError is true when any check failed. After a pass, the location's state is updated
            // as if this line were stored: weight and volume are recomputed, the LPN and case
            // counts grow by one, and the line's SKU, key lot, class and group are added. The same
            // object in locValidDic therefore reflects this line for later lines.
            var isError = !string.IsNullOrEmpty(successlog.ToString());
            if (!isError)//校验成功将当前上架对当前库位存储占比进行
            {
                locvalid.LOC_WEIGHT = skumodel.GROSS_WGT.GetDecValue() * locvalid.LOC_QTY;
                locvalid.LOC_VOLUME = skumodel.VOLUME.GetDecValue() * locvalid.LOC_QTY;

                if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                {
                    locvalid.LOC_LPN_COUNT += 1;
                }
                if (!string.IsNullOrEmpty(detail.CASE_ID) && detail.CASE_ID != DataNull.TheNull)
                {
                    locvalid.LOC_CASE_COUNT += 1;
                }
                if (!locvalid.LOC_SKU_LIST.Contains(detail.SKU_ID))
                {
                    locvalid.LOC_SKU_LIST.Add(detail.SKU_ID);
                }
                if (!locvalid.LOC_KEY_LOT_LIST.Contains(detail.KEY_LOT))
                {
                    locvalid.LOC_KEY_LOT_LIST.Add(detail.KEY_LOT);
                }
                if (!locvalid.LOC_SKU_CLASS_LIST.Contains(skumodel.SKU_CLASS_ID))
                {
                    locvalid.LOC_SKU_CLASS_LIST.Add(skumodel.SKU_CLASS_ID);
                }
                if (!locvalid.LOC_SKU_GROUP_LIST.Contains(skumodel.sku_rule.SKU_GROUP1))
                {
                    locvalid.LOC_SKU_GROUP_LIST.Add(skumodel.sku_rule.SKU_GROUP1);
                }
            }



            if (isError)
            {
                locvalid.STATUS = "N";
                locvalid.LOG = C.R(loc_reference) + locvalid.LOC + C.R("Inbound_000119") + successlog.ToString();
            }
            else
            {
                locvalid.STATUS = "Y";
                locvalid.LOG = C.R(loc_reference) + locvalid.LOC + C.R("Inbound_000120") + errorlog.ToString();
            }

            return locvalid;
        }
        public List<string> GetPutawayLocByStrategy(IWmsWorkContext unity, putaway_rule_detail ptruledetail, sku sku, receipt_detail_history rdhmodel, putaway_detail detail, List<string> locInvalidList, string rulecondition, out bool isSameStrategy)
        {
            // Chooses how candidates are gathered from the strategy's PROCESS_LOGIC_SC. Only
            // ConfigureRule leaves isSameStrategy true, which lets the caller cache the list. The
            // two custom collectors receive the line's RECEIVED_QTY and set it to false, and any
            // other value returns an empty list.
            isSameStrategy = true;
            List<string> locList = new List<string>();
            var ptstrategy = _putawayStrantegys.FirstOrDefault(w => w.PUTAWAY_STRATEGY_ID == ptruledetail.PUTAWAY_STRATEGY_ID);
            switch (ptstrategy.PROCESS_LOGIC_SC)
            {
                case "ConfigureRule":
                    locList = GetPutawayLocByConfigureRule(unity, ptruledetail, ptstrategy, sku, rdhmodel, locInvalidList, rulecondition);
                    break;
                case "CustomizedFunction":
                    locList = new CustomizedFunctionLocCollect(unity, ptruledetail, ptstrategy,
                          sku, rdhmodel, detail, locInvalidList, rulecondition, null, null, CommonMethod.GetDecValue(detail.RECEIVED_QTY)).BuildLoc();
                    isSameStrategy = false;
                    break;
                case "CustomizedProc":
                    locList = new CustomizedProcLocCollect(unity, ptruledetail, ptstrategy,
                        sku, rdhmodel, detail, locInvalidList, rulecondition, CommonMethod.GetDecValue(detail.RECEIVED_QTY), null).BuildLoc();
                    isSameStrategy = false;
                    break;
            }
            return locList;
        }
        public List<string> GetPutawayLocByConfigureRule(IWmsWorkContext unity, putaway_rule_detail ptruledetail, putaway_strategy ptstrategy, sku sku, receipt_detail_history rdhmodel, List<string> locInvalidList, string rulecondition)
        {
            // Builds and runs the strategy SQL. Parameter rows are ordered by PARAMETER so that
            // rows sharing a placeholder are adjacent. Each row adds " AND " plus its TABLE_FIELD
            // and operator clause to the pending text. When the placeholder changes, the pending
            // text replaces the previous placeholder in a local copy of STRATEGY_SQL, so rows for
            // P1, P1, P2 give two clauses at P1 and one at P2.
            var parms = _putawayRuleParasDetials.Where(d => d.PUTAWAY_RULE_ID == ptruledetail.PUTAWAY_RULE_ID && d.PTD_LINE_ID == ptruledetail.LINE_ID).OrderBy(d => d.PARAMETER).ToList();
            var locationDAL = unity.Resolve<CrudRepository<location>>();
            var strantegyDetailDAL = unity.Resolve<CrudRepository<putaway_strategy_sort>>();
            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            string strPrePar = string.Empty;
            string strPar = string.Empty;
            string strategySql = ptstrategy.STRATEGY_SQL;
            foreach (var strPara in parms)
            {
                if (string.IsNullOrEmpty(strPrePar))
                {
                    strPar = strPara.PARAMETER;
                }
                // When the placeholder changes, the clauses gathered so far replace the previous
                // placeholder. The replacement is written into a local copy of the strategy SQL,
                // so the cached strategy object keeps its placeholders.
                if (!string.IsNullOrEmpty(strPrePar) && !strPara.PARAMETER.Equals(strPar))
                {
                    strategySql = strategySql.Replace(strPar, strPrePar);
                    strPrePar = string.Empty;
                    strPar = strPara.PARAMETER;
                }

                string sOutPut = string.Empty;
                object pValue = null;
                // OWNER_ID and SKU_ID are always read from the SKU. This also changes VALUE_TABLE
                // on the cached parameter row itself.
                if (strPara.VALUE_FIELD == "OWNER_ID" || strPara.VALUE_FIELD == "SKU_ID")
                {
                    strPara.VALUE_TABLE = "SKU";
                }
                // Values are read by reflection from the named property of the source row. A
                // VALUE_FIELD with no such property makes GetProperty return null and the call
                // throw, which the caller logs before skipping the rule line. A missing source row
                // or a null value leaves the value empty, and the clause is still added with an
                // empty operand.
                switch (strPara.VALUE_TABLE)
                {
                    case "RECEIPT_DETAIL_HISTORY":
                        if (rdhmodel == null)
                        {
                            break;
                        }
                        pValue = typeof(receipt_detail_history).GetProperty(strPara.VALUE_FIELD).GetValue(rdhmodel);
                        if (pValue == null)
                        {
                            break;
                        }
                        sOutPut = pValue.ToString();
                        break;
                    case "RECEIPT_DETAIL":
                        if (rdhmodel == null)
                        {
                            break;
                        }
                        pValue = typeof(receipt_detail).GetProperty(strPara.VALUE_FIELD).GetValue(rdhmodel.receipt_detail);
                        if (pValue == null)
                        {
                            break;
                        }
                        sOutPut = pValue.ToString();
                        break;
                    case "RECEIPT":
                        if (rdhmodel == null)
                        {
                            break;
                        }
                        pValue = typeof(receipt).GetProperty(strPara.VALUE_FIELD).GetValue(rdhmodel.receipt_detail.receipt);
                        if (pValue == null)
                        {
                            break;
                        }
                        sOutPut = pValue.ToString();
                        break;

                    case "SKU":
                        pValue = typeof(sku).GetProperty(strPara.VALUE_FIELD).GetValue(sku);
                        if (pValue == null)
                        {
                            break;
                        }
                        sOutPut = pValue.ToString();
                        break;
                    case "SKU_RULE":
                        sku_rule sku_ruleModel = crudRepository.GetByID<sku_rule>(sku.OWNER_ID, sku.SKU_ID);
                        if (sku_ruleModel == null)
                        {
                            break;
                        }
                        pValue = typeof(sku_rule).GetProperty(strPara.VALUE_FIELD).GetValue(sku_ruleModel);
                        if (pValue == null)
                        {
                            break;
                        }
                        sOutPut = pValue.ToString();
                        break;
                    default:
                        break;
                }
                strPrePar += " AND " + strPara.TABLE_FIELD + CommonMethod.GetOperator(strPara.OPERATOR, EscapeSqlValue(sOutPut ?? string.Empty));
            }
            if (!string.IsNullOrEmpty(strPrePar))
            {
                strategySql = strategySql.Replace(strPar, strPrePar);
            }
            string strTem = rulecondition;

            // The rule line's constraint SQL is appended after the location fragment. When the
            // constraint row is not found, two spaces are appended instead.
            if (!string.IsNullOrEmpty(ptruledetail.CONSTRAINT_ID))
            {
                var constrainDAL = unity.Resolve<CrudRepository<constraints>>();
                string constrainStr = "  ";
                var constraintModel = constrainDAL.GetByID(ptruledetail.CONSTRAINT_ID);
                if (constraintModel != null)
                {
                    constrainStr = constraintModel.CONSTRAINT_SQL;
                }
                strTem += constrainStr;
            }
            List<string> returnLocList = new List<string>();
            try
            {
                // The combined location and constraint fragment replaces the strategy's
                // RULE_PARAMETER placeholder.
                strategySql = strategySql.Replace(ptstrategy.RULE_PARAMETER, strTem);
                var strSorts = _putawayStrantegySortDatas.Where(o => o.PUTAWAY_STRATEGY_ID == ptstrategy.PUTAWAY_STRATEGY_ID && o.IS_ACTIVE == "Y").ToList();
                // Active sort rows are joined in EXECUTE_SEQ_NO order as TABLE.FIELD followed by
                // the sort mode, and appended straight after the SQL with no separator.
                // STRATEGY_SQL must therefore end where such a list can follow. When sorting,
                // every "DISTINCT" in the text is removed, and duplicates are dropped after the
                // query instead.
                if (strSorts.Count > 0)
                {
                    string sort = string.Empty;
                    sort = string.Join(",", strSorts.OrderBy(o => o.EXECUTE_SEQ_NO).Select(s => s.TABLE_NAME + "." + s.PUTAWAY_STRATEGY_FIELD + " " + s.PUTAWAY_STRATEGY_SORT_MODE).ToArray());
                    if (strategySql.Contains("DISTINCT"))
                    {
                        strategySql = strategySql.Replace("DISTINCT", "");
                    }
                    strategySql = strategySql + sort;
                }
                DataTable dt = CommonMethod.GetDataDt(_unitOfWork.DataContext, strategySql);
                if (locInvalidList == null)
                {
                    locInvalidList = new List<string>();
                }
                // Only the first column of each row is read. Empty values and rejected locations
                // are left out, and the final Distinct keeps the first occurrence of each,
                // preserving the query's order.
                foreach (DataRow dr in dt.Rows)
                {
                    if ((dr[0] != null) && !locInvalidList.Contains(dr[0].ToString()) && !string.IsNullOrEmpty(dr[0].ToString()))
                    {
                        returnLocList.Add(dr[0].ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw new BusinessException(C.R("Inbound_000121"));
            }

            return returnLocList.Distinct().ToList();
        }
        public List<PutawayLocValid> GetLocList(IWmsWorkContext unity, List<string> locList, putaway_detail detail, putaway_rule_detail item, sku skumodel)
        {
            // Reads the state of each location in turn, passing the current login user and cookie
            // session id so that each lookup can set them for its own container.
            var loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserCookieSsid();
            var ls = new List<PutawayLocValid>();
            foreach (var loc in locList)
            {
                ls.Add(GetPutawayLocValid(loc, detail, item, skumodel, loginUser, userssid, _whModel));
            }
            return ls;
        }


        private PutawayLocValid GetPutawayLocValid(string loc, putaway_detail detail, putaway_rule_detail item, sku skumodel, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whModel)
        {


            // The login user is set first. Then a child container is created for this one lookup
            // and disposed at the end of the using block, and the repositories here are resolved
            // from that container.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var container = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var resolvedWorkContext = container.WorkContext as IWmsWorkContext;
                var skuDal = resolvedWorkContext.Resolve<CrudRepository<sku>>();
                var locationDAL = resolvedWorkContext.Resolve<CrudRepository<location>>();
                var inv_lot_loc_lpnDAL = resolvedWorkContext.Resolve<CrudRepository<inv_lot_loc_lpn_case>>();
                location locmodel = locationDAL.GetByID(loc);
                var locinvlist = inv_lot_loc_lpnDAL.GetByQuery(d => d.LOC == loc && d.INV_QTY > 0);
                var skuList = new List<sku> { };
                // SKUs of the stored stock are loaded per owner: the first row whose SKU is not
                // yet loaded pulls in all distinct SKUs of that owner in the location at once.
                foreach (var locInv in locinvlist)
                {
                    sku skU = skuList.FirstOrDefault(n => n.OWNER_ID == locInv.SKU_OWNER_ID && n.SKU_ID == locInv.SKU_ID);
                    if (skU == null)
                    {
                        var locinvskulist = locinvlist.Where(n => n.SKU_OWNER_ID == locInv.SKU_OWNER_ID).Select(n => n.SKU_ID).Distinct().ToArray();
                        skuList.AddRange(skuDal.GetByQuery(n => n.OWNER_ID == locInv.SKU_OWNER_ID && locinvskulist.Contains(n.SKU_ID)));
                    }
                }

                var putLoc = new PutawayLocValid();
                putLoc.LOC = locmodel.LOC;
                putLoc.location = WmsAutoMapper.Mapper.Map<location, LocationEditDTO>(locmodel);
                // These counts and lists leave out the incoming line's own case, LPN, SKU and key
                // lot, as well as DataNull.TheNull ids. With stored LPNs L1, L1 and L2 and an
                // incoming line on L2, LOC_LPN_COUNT is 1.
                putLoc.LOC_CASE_COUNT = locinvlist.Where(d => d.CASE_ID != detail.CASE_ID && d.CASE_ID != DataNull.TheNull).Select(d => d.CASE_ID).Distinct().Count();
                putLoc.LOC_LPN_COUNT = locinvlist.Where(d => d.LPN_ID != detail.LPN_ID && d.LPN_ID != DataNull.TheNull).Select(d => d.LPN_ID).Distinct().Count();
                putLoc.LOC_SKU_LIST = locinvlist.Where(d => d.SKU_ID != detail.SKU_ID).Select(d => d.SKU_ID).Distinct().ToList();
                putLoc.LOC_KEY_LOT_LIST = locinvlist.Where(d => d.KEY_LOT != detail.KEY_LOT).Select(d => d.KEY_LOT).Distinct().ToList();
                putLoc.NOW_LOC_INV_DATAS = locinvlist.AutoMapper<List<inv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>();
                var skuClassIds = new List<string> { };
                List<string> skuGroupIds = new List<string> { };
                // Class and group lists likewise keep only values that differ from the incoming
                // SKU's, each listed once.
                foreach (var locInv in locinvlist)
                {
                    var locinvsku = skuList.FirstOrDefault(n => n.OWNER_ID == locInv.SKU_OWNER_ID && n.SKU_ID == locInv.SKU_ID);
                    if (locinvsku != null)
                    {
                        if ((locinvsku.SKU_CLASS_ID != skumodel.SKU_CLASS_ID) && !skuClassIds.Contains(locinvsku.SKU_CLASS_ID))
                        {
                            skuClassIds.Add(locinvsku.SKU_CLASS_ID);
                        }
                        if ((locinvsku.sku_rule != null) && (locinvsku.sku_rule.SKU_GROUP1 != skumodel.sku_rule.SKU_GROUP1) && !skuGroupIds.Contains(locinvsku.sku_rule.SKU_GROUP1))
                        {
                            skuGroupIds.Add(locinvsku.sku_rule.SKU_GROUP1);
                        }
                    }
                }
                putLoc.LOC_SKU_CLASS_LIST = skuClassIds;
                putLoc.LOC_SKU_GROUP_LIST = skuGroupIds;

                // LOC_QTY totals all stock in the location. Weight and volume multiply that total
                // by the incoming SKU's unit gross weight and unit volume.
                putLoc.LOC_QTY = locinvlist.Sum(q => q.INV_QTY);
                putLoc.LOC_WEIGHT = skumodel.GROSS_WGT.GetDecValue() * putLoc.LOC_QTY;
                putLoc.LOC_VOLUME = skumodel.VOLUME.GetDecValue() * putLoc.LOC_QTY;
                putLoc.LOC_LPN_TYPE = locmodel.LPN_TYPE_SC;
                return putLoc;
            }

        }

        /// <summary>
        /// 查询单据的任务明细
        /// </summary>
        /// <param name="search"></param>
        /// <param name="sqlWere"></param>
        /// <returns></returns>
        public List<putaway_detail> SearchDetails(SearchParameters search, string sqlWere)
        {
            // Paged read of putaway lines using the search filters, with sqlWere added as extra
            // condition text.
            return _repo.GetByPage<putaway_detail>(search, sqlWere).ToList();
        }

        /// <summary>
        /// 查询移动上架出库单，并返回能够匹配的出库单ID集合
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<string> SearchPutawayDetailIds(QueryModel search)
        {
            // Applies the dynamic query model and returns each matching RECEIPT_ID once.
            return _repo.GetQueryableByQuery<putaway_detail>().Where(search)
                .Select(n => n.RECEIPT_ID).Distinct().ToList();

        }
        /// <summary>
        /// The putaway line a task belongs to: the receipt's putaway line PT_LINE_ID, on the task's LPN.
        /// </summary>
        private putaway_detail GetPutawayDetail(string receiptId, decimal ptLineId, string lpnId)
        {
            return _repo.Get<putaway_detail>(p => p.RECEIPT_ID == receiptId && p.LINE_ID == ptLineId && p.LPN_ID == lpnId);
        }

        /// <summary>
        /// 根据库位获取解析任务分配信息，并根据明细ID解析作业单据明细
        /// </summary>
        /// <param name="putawayTasks"></param>
        /// <param name="Loc"></param>
        /// <returns></returns>
        public PutawayDetailQueryDTO GetPutawayDetailByLoc(List<putaway_task_detail> putawayTasks, string Loc)
        {
            var dt = new PutawayDetailQueryDTO();
            // Only the first group of tasks at Loc, grouped by owner, SKU and pack, is used, and
            // First throws when no task has that SUGGEST_LOC. The putaway line behind the group's
            // first task fills the DTO. PUTAWAY_QTY is then overwritten with the group's total, so
            // tasks of 4 and 6 give 10.
            var tasks = putawayTasks.Where(p => p.SUGGEST_LOC == Loc).GroupBy(p => new { p.OWNER_ID, p.SKU_ID, p.PACK_ID }).First();
            var singleTask = tasks.First();
            GetPutawayDetail(singleTask.RECEIPT_ID, singleTask.PT_LINE_ID, singleTask.LPN_ID).AutoMapper(dt);
            dt = dt.ToConvertValue(true, 5);
            dt.PUTAWAY_QTY = tasks.Sum(p => p.PUTAWAY_QTY.Value);
            dt.RECOMMEND_LOC = singleTask.SUGGEST_LOC;

            return dt;
        }

        public location GetNextLoc(List<location> locs, string suggestLoc)
        {
            // A single location is returned as it is. Otherwise the first location in list order
            // whose PT_LOGICAL_LOC is greater than the suggested one's is chosen, falling back to
            // the first other location. For [A 5, B 3, C 9] with suggestion B, A is returned. An
            // empty list, or a suggestion not in the list, gives null.
            location loc = null;
            if (locs.Count == 1)
            {
                loc = locs.First();
            }
            else
            {
                var currentLot = locs.FirstOrDefault(l => l.LOC == suggestLoc);
                if (currentLot != null)
                {
                    loc = locs.FirstOrDefault(l => Convert.ToDecimal(l.PT_LOGICAL_LOC) > Convert.ToDecimal(currentLot.PT_LOGICAL_LOC));
                    if (loc == null)
                    {
                        loc = locs.FirstOrDefault(l => l.LOC != currentLot.LOC);
                    }
                }
            }
            return loc;
        }
        public List<putaway_task_detail> GetPutawayTaskDetailByLpn(string lpnId)
        {
            // Tasks on this LPN that are still in Processing status.
            return _repo.GetByQuery<putaway_task_detail>(t => t.LPN_ID == lpnId && t.PT_STATUS_SC == PutawayStatus.Processing);
        }
        public List<location> GetLocations(List<string> locs)
        {
            return _repo.GetByQuery<location>(a => locs.Contains(a.LOC));
        }
        private void CheckIsExists()
        {
            // Throws a BusinessException when no receipt is loaded into _order.
            if (_order == null)
            {

                throw new BusinessException(C.R("RECEIPT") + C.R("单据不存在或已删除"));
            }
        }
    }

}
