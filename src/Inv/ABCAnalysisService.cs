/*
 * Runs an ABC classification of stock items, kept as one analysis record stored under the fixed id
 * uniqueId together with its detail lines. Create builds the lines through a detail service,
 * replaces the earlier lines and record, and commits. Processing, ReOpen and Complete move the
 * record's status. Analysis ranks the lines by weight and gives them levels from the rule's
 * cumulative percents. ExecuteAnalysisResult, allowed only on a Complete record, passes the view
 * rows to an execute service. Every public operation except the search and delete-by-id methods
 * starts with Init, which reloads the record, clears the rule and line fields the helpers share,
 * and picks the detail, analysis and execute services from the rule's cycle type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MultiDataHandler;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.ABCAnalysisService;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.DapperSupport;
using Quantum.FrameWorkCore.Log;
namespace SCM.WMS7.Service.Inv
{
    public partial class ABCAnalysisService : IABCAnalysisService
    {
        /// <summary>
        /// The id every new analysis is stored under; Delete and Create load the record by it, so
        /// only one analysis exists at a time.
        /// </summary>
        private const string uniqueId = "0";
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Created on first use, so all operations on one instance share this unit of work; inserts
        /// and deletes wait until Commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<scmwmsContext>();
        BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Per-call state that Init or InitRule sets, shared by the helper methods below.
        /// </summary>
        private abc_analysis order;
        private List<abc_analysis_detail> details;
        private abc_rule rule;
        private abc_rule_detail[] ruleDetails;
        private DTO_LOGIN_USER_INFO _user;

        private IABCAnalysisGeneralDetailService _generalDetailService;
        private IABCAnalysisAnalysisService _analysisService;
        private IABCAnalysisExecuteService _executeService;
        private bool _isOnlyDiff;

        /// <summary>
        /// Set true only at the end of Analysis, after its commit.
        /// </summary>
        public bool IsComplate { get; set; }

        public ABCAnalysisService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        ABCExecuteAnalysisOptions options;
        /// <summary>
        /// Built on first access when SetOptions gave nothing; the default IsNotCreateOrder is
        /// false, so Create inserts the record.
        /// </summary>
        private ABCExecuteAnalysisOptions Options
        {
            get
            {
                if (options == null)
                {
                    options = new ABCExecuteAnalysisOptions();
                }
                return options;
            }
        }
        public class ABCExecuteAnalysisOptions
        {
            /// <summary>
            /// 在执行ABC分析的同时不生成ABC分析订单
            /// </summary>
            public bool IsNotCreateOrder { get; set; }
        }
        /// <summary>
        /// Once set, Init uses this record instead of the one loaded by id, for every later call on
        /// this instance.
        /// </summary>
        private abc_analysis processData;
        public void SetProcessData(abc_analysis processData)
        {
            this.processData = processData;
        }

        

        public void SetOptions(ABCExecuteAnalysisOptions options)
        {
            this.options = options;
        }

        #region 订单keep 单主操作
        /// <summary>
        /// Removes only the record under uniqueId, and does nothing when there is none;
        /// DeleteDetails removes the lines.
        /// </summary>
        public void Delete()
        {
            Init(uniqueId);
            if (order == null)
            {
                return;
            }
            UnitofWorkWrap.Delete(order);
            UnitofWorkWrap.Commit();
        }
        /// <summary>
        /// Commits on its own, ahead of the inserts that Create commits later.
        /// </summary>
        public void DeleteDetails()
        {
            UnitofWorkWrap.DeleteAll<abc_analysis_detail>();
            UnitofWorkWrap.Commit();
        }

        #endregion

        //创建订单
        public string Create(ABCExecuteAnalysisEditDTO request, QueryModel filter)
        {
            // Start time for the log lines below; each reports milliseconds elapsed since this
            // point.
            var date = DateTime.Now;
            // The request is passed so that, with no stored record, the services are chosen by the
            // request's rule.
            Init(uniqueId, request);
            _user = UserContext.GetLoginUser();
            // A stored analysis that is New or Processing blocks a new one; only a Complete one,
            // or none, lets Create go on.
            if (order != null && order.STATUS.IsIn(ProcessStatus.New, ProcessStatus.Processing))
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00001"), _user.UserID));
            InitRule(request);
            CheckRuleValid();
            // The detail service chosen in Init builds the lines from the request, the filter and
            // the rule.
            _generalDetailService.Init(request, filter, rule);
            details = _generalDetailService.BuildDetails();
            
            LogEx.LogInfo($"ABCAnalysisService-create-BuildDetails,耗时{(DateTime.Now - date).TotalMilliseconds}ms");

            // Throws with code AAD000001 when no lines were built, before anything is deleted.
            CheckHasDetails(details);
            // The analysis takes the one fixed id, so the earlier analysis's lines go once the new one has passed its checks.
            DeleteDetails();
            // BuildOrder must run before GenerateDetail, which copies the new record's id onto
            // each line.
            BuildOrder(request);
            GenerateDetail();
            UnitofWorkWrap.Insert(details);
            LogEx.LogInfo($"ABCAnalysisService-create-BuildOrder,耗时{(DateTime.Now - date).TotalMilliseconds}ms");
            // With IsNotCreateOrder the lines are still inserted but no new record is, while
            // BuildOrder has already queued the old record's delete.
            if (!Options.IsNotCreateOrder)
            {
                UnitofWorkWrap.Insert(order);
            }

            UnitofWorkWrap.Commit();
            LogEx.LogInfo($"ABCAnalysisService-create-Commit,耗时{(DateTime.Now - date).TotalMilliseconds}ms");
            // Always uniqueId.
            return order.ABC_ANALYSIS_ID;
        }
        
        /// <summary>
        /// Gives each line a new GUID, ties it to the record and zeroes the three percent fields
        /// before the defaults are filled in.
        /// </summary>
        void GenerateDetail()
        {
            foreach (var s in details)
            {
                s.GUID = CommonMethod.GenerateUUID();
                s.ABC_ANALYSIS_ID = order.ABC_ANALYSIS_ID;
                s.INVENTORY_ROTATION_PERCENT = 0;
                s.PICK_FREQUENCY_PERCENT = 0;
                s.SHIPPED_QTY_PERCENT = 0;
                BaseService.AutoFillModelData(s);
            }
        }
        /// <summary>
        /// The analysis order of the request: the one fixed order (uniqueId) replaces an earlier one, New, with the
        /// request's rule and period, the analysing user and the totals of the details built.
        /// </summary>
        void BuildOrder(ABCExecuteAnalysisEditDTO request)
        {
            // The old record is deleted so the new one, with the same id, can be inserted in the
            // same commit.
            if (order != null)
            {
                UnitofWorkWrap.Delete(order);
            }
            order = new abc_analysis
            {
                ABC_ANALYSIS_ID = uniqueId,
                ABC_RULE_ID = request.ABC_RULE_ID,
                ABC_ANALYSIS_START_DATE = request.ABC_ANALYSIS_START_DATE,
                ABC_ANALYSIS_END_DATE = request.ABC_ANALYSIS_END_DATE,
                ANALYSIS_BY = _user.UserID,
                STATUS = ProcessStatus.New,
                TOTAL_IK = (int)details.Sum(n => n.IK.GetValueOrDefault()),
                TOTAL_PICK_FREQUENCY = (int)details.Sum(n => n.PICK_FREQUENCY.GetValueOrDefault()),
                TOTAL_REP_FREQUENCY = (int)details.Sum(n => n.REP_FREQUENCY.GetValueOrDefault()),
                TOTAL_SHIPPED_QTY = details.Sum(n => n.SHIPPED_QTY.GetValueOrDefault())
            };
            BaseService.AutoFillModelData(order);
        }

        /// <summary>
        /// The detail rows of an analysis order.
        /// </summary>
        List<abc_analysis_detail> GetAllDetails(string orderId)
        {
            return repo.GetByQuery<abc_analysis_detail>(n => n.ABC_ANALYSIS_ID == orderId);
        }

        /// <summary>
        /// The detail, analysis and execute services of the rule's ABC_CYCLE_TYPE (the order's rule, else the request's):
        /// the weighted types (ABCRuleService.CheckWeight asks the five weights of every type but Ordinal) weigh the
        /// shipping figures (GeneralDetailByShippingInfoService, AnlysisByRotationService) and keep the SKU's ABC code
        /// (ExecuteUpdateABCService); Ordinal, without weights, ranks the stocked SKUs by cost price
        /// (GeneralDetailByInvService, AnlysisBySkuPriceService) and keeps the ABC value (ExecuteUpdateABCValueService).
        /// </summary>
        void BuildIABCAnalysisByCycleTypeService(ABCExecuteAnalysisEditDTO request)
        {
            // The stored record's rule wins over the request's.
            string ruleId = order?.ABC_RULE_ID ?? request?.ABC_RULE_ID;
            // An unknown rule id gives a null cycle type, which falls to the else branch below.
            var cycleType = repo.Get<abc_rule>(n => n.ABC_RULE_ID == ruleId)?.ABC_CYCLE_TYPE;
            // The enum member's Ordinal() value, as a string, is matched against the stored cycle
            // type.
            if (AbcCycleType.Ordinal.Ordinal().ToString() == cycleType)
            {
                _generalDetailService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.GeneralDetailByInvService>();
                _analysisService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnlysisBySkuPriceService>();
                _executeService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.ExecuteUpdateABCValueService>();
            }
            else
            {
                _generalDetailService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.GeneralDetailByShippingInfoService>();
                _analysisService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnlysisByRotationService>();
                _executeService = unity.Resolve<SCM.WMS7.Service.Inv.ABCAnalysisProvide.ExecuteUpdateABCService>();
            }
        }

        void CheckHasDetails(List<abc_analysis_detail> details)
        {
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("ABCAnalysisService_00002"), "AAD000001");
            }
        }
        /// <summary>
        /// Three checks in order: the rule exists, its IS_ACTIVE is "Y", and it has at least one
        /// level row; InitRule must run first.
        /// </summary>
        void CheckRuleValid()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00003"),C.R("ABC_RULE_ID"),order?.ABC_RULE_ID));
            }
            if (rule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00004"),C.R("ABC_RULE_ID"),order?.ABC_RULE_ID));
            }
            if (ruleDetails.Length == 0)
            {
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00005"),C.R("ABC_RULE_ID"),order?.ABC_RULE_ID));
            }
        }
        void CheckExist()
        {
            if (order == null)
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00007"),C.R("ABC_RULE_ID")));
        }

        //订单操作
        public void Processing(string id)
        {
            // Throws only when the record is already Processing; from New or Complete it moves to
            // Processing.
            Init(id);
            CheckExist();
             
            if (order.STATUS == ProcessStatus.Processing)
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00008"), order.ANALYSIS_BY));
            order.STATUS = ProcessStatus.Processing;
            UnitofWorkWrap.Commit();
        }

        public void ReOpen(string id)
        {
            Init(id);
            CheckExist();
            // ReOpen only takes a Processing record back to New.
            if (order.STATUS != ProcessStatus.Processing)
                throw new BusinessException(string.Format(C.R("ABCAnalysisService_00009"), order.ANALYSIS_BY));
            order.STATUS = ProcessStatus.New;
            UnitofWorkWrap.Commit();
        }

        public void Complete(string id)
        {
            Init(id);
            CheckExist();
            // Complete is only reached from Processing.
            if (order.STATUS != ProcessStatus.Processing)
                throw new BusinessException(C.R("ABCAnalysisService_00009"));
            order.STATUS = ProcessStatus.Complete;
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        ///订单商品分类分析
        /// </summary>
        /// <param name="id"></param>
        public void Analysis(string id = null)
        {
            // The id may be left null when SetProcessData has supplied the record, since Init
            // prefers that record.
            Init(id);

            CheckExist();

            details = GetAllDetails(order.ABC_ANALYSIS_ID);
            // No lines: returns without loading the rule, committing or setting IsComplate.
            if (details.Count == 0)
                return;
            InitRule();
            CheckRuleValid();

            // Thread count comes from the ABCAnalysis sub-module setting, 1 when unset.
            int threadCount = CommonMethod.GetSubModuleThreadsCount(unity, "ABCAnalysis", 1);//默认1
            IMultiDataBatchHandler<abc_analysis_detail> multiDataHandler = new MultiThreadBatchDataHandler<abc_analysis_detail>(unity);
            multiDataHandler.SetThreadCount(threadCount);
            // Every callback sets the record, rule and levels on the one shared analysis service
            // before analysing its batch; the returned list is always empty.
            multiDataHandler.Handler(details, (data) =>
            {
                _analysisService.SetParam(order, rule, ruleDetails);
                _analysisService.Analysis(data.ToList());
                return new List<DTO.Other.SyncResult>();
            });
           
            // Ranking needs the lines after the analysis service has run on all batches.
            SetAnalysisResult();

            UnitofWorkWrap.Commit();
            IsComplate = true;
        }

        //执行分析结果
        public void ExecuteAnalysisResult(string id)
        {
            // Only a Complete record may be executed.
            Init(id);
            CheckExist();
            if (order.STATUS != ProcessStatus.Complete)
                throw new BusinessException(C.R("ABCAnalysisService_00010"));
            var searchParameters = new SearchParameters();
            // No paging, so SearchVDetails returns every view row of this analysis rather than one
            // page.
            searchParameters.PageInfo.IsPaging = false;
            searchParameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = nameof(v_abc_analysis_detail.ABC_ANALYSIS_ID),
                Method = QueryMethod.EqualTo,
                Value = id
            });
            // Passes _isOnlyDiff as the diff filter.
            var details = SearchVDetails(searchParameters, _isOnlyDiff);
            _executeService.Execute(details);
            UnitofWorkWrap.Commit();
        }


        void SetAnalysisResult()
        {
            // A null weighting counts as 0; the sort is stable, so equal weights keep their loaded
            // order.
            details = details.OrderByDescending(n => n.ABC_WEIGHTING.GetValueOrDefault()).ToList();
            int totalCount = details.Count; ;
            var seqNo = 0;
            // ruleDetails are in ABC_LEVEL order (see InitRule). For example, 10 lines with levels
            // at 20, 50 and 100 percent: the first level gets Ceiling(2) - 0 = 2 lines (SEQ_NO 1
            // to 2), the second Ceiling(5) - 2 = 3 (3 to 5), and the third 10 - 5 = 5 (6 to 10). A
            // percent lower than the one before gives a count of zero or less, and Take then
            // yields nothing.
            foreach (var ruleDetail in ruleDetails)
            {
                // The level's cumulative percent of the total line count, rounded up, gives the lines
                // covered up to and including this level; the slice is that count minus the lines
                // already ranked. For example, 7 lines at 50 percent gives Math.Ceiling(3.5) = 4 lines.
                var skuCount =
                    Convert.ToInt32(Math.Ceiling(totalCount * (ruleDetail.ABC_ACCUMULATIVE_TOTAL_PERCENT.GetValueOrDefault() / 100))) - seqNo;
                foreach (var analysisDetail in details.Skip(seqNo).Take(skuCount).ToList())
                {
                    analysisDetail.SEQ_NO = ++seqNo;
                    analysisDetail.ABC_ANALYSIS_LEVEL = ruleDetail.ABC_LEVEL;
                }
                // Stops once every line has a level, even if levels remain.
                if (seqNo == totalCount)
                    break;
            }
            // When the last cumulative percent is under 100, the leftover lines get sequence
            // numbers but no level is set on them here.
            if (seqNo != totalCount)
            {
                details.Skip(seqNo).ToList().ForEach(x => { x.SEQ_NO = ++seqNo; });
            }
        }

        //查询订单列表
        public List<abc_analysis> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<abc_analysis>(searchParameters).ToList();
        }
        // 查询明细
        public List<v_abc_analysis_detail> SearchVDetails(SearchParameters searchParameters, bool isOnlyDiff = false)
        {
            // Paged queries without the diff filter go to GetByPage; otherwise the query is built
            // here so the diff filter applies before counting and paging.
            if (searchParameters.PageInfo.IsPaging && !isOnlyDiff)
            {
                return repo.GetByPage<v_abc_analysis_detail>(searchParameters).ToList();
            }
            else
            {
                var q = repo.GetQueryableByQuery<v_abc_analysis_detail>().Where(searchParameters.QueryModel);
                // Keeps only lines whose analysed level differs from the SKU's original ABC code.
                if (isOnlyDiff)
                    q = q.Where(n => n.ORIGINAL_SKU_ABC != n.ABC_ANALYSIS_LEVEL);
                if (searchParameters.PageInfo.IsPaging)
                {
                    // The count is taken after filtering and written back into the caller's
                    // PageInfo.
                    searchParameters.PageInfo.TotalCount = q.Count();
                    if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                        q = q.OrderBy(searchParameters.PageInfo.SortField);
                    else
                        q = q.OrderBy(n => n.SEQ_NO);

                    // CurrentPage counts from 1: page 3 with PageSize 20 skips 40 rows and takes
                    // 20.
                    q = q.Skip(searchParameters.PageInfo.PageSize * (searchParameters.PageInfo.CurrentPage - 1))
                        .Take(searchParameters.PageInfo.PageSize);

                }
                return q.ToList();
            }
        }

        /// <summary>
        /// Always builds the query itself; when paged without a sort field it orders by owner, SKU
        /// and location.
        /// </summary>
        public List<v_abc_inv_loc_diff_detail> SearchInvLocDiffDetail(SearchParameters searchParameters)
        {
            var q = repo.GetQueryableByQuery<v_abc_inv_loc_diff_detail>().Where(searchParameters.QueryModel);
            if (searchParameters.PageInfo.IsPaging)
            {
                searchParameters.PageInfo.TotalCount = q.Count();
                if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                    q = q.OrderBy(searchParameters.PageInfo.SortField);
                else
                    q = q.OrderBy(n => n.OWNER_ID).ThenBy(n => n.SKU_ID).ThenBy(n => n.LOC);

                q = q.Skip(searchParameters.PageInfo.PageSize * (searchParameters.PageInfo.CurrentPage - 1))
                    .Take(searchParameters.PageInfo.PageSize);

            }
            return q.ToList();
        }

        /// <summary>
        /// Clears details, rule and ruleDetails so nothing from an earlier call carries over, then
        /// picks the services; a record given by SetProcessData replaces the loaded one.
        /// </summary>
        void Init(string id, ABCExecuteAnalysisEditDTO request = null)
        {
            order = repo.Get<abc_analysis>(n => n.ABC_ANALYSIS_ID == id);
            if (processData != null)
            {
                order = processData;
            }
            details = null;
            rule = null;
            ruleDetails = null;

            BuildIABCAnalysisByCycleTypeService(request);
        }
        void InitRule(ABCExecuteAnalysisEditDTO request = null)
        {
            string ruleId = order?.ABC_RULE_ID ?? request?.ABC_RULE_ID;
            rule = repo.Get<abc_rule>(n => n.ABC_RULE_ID == ruleId);
            // Loaded without change tracking and sorted by ABC_LEVEL, the order SetAnalysisResult
            // walks the levels in.
            ruleDetails = repo.GetQueryableByQuery<abc_rule_detail>(n => n.ABC_RULE_ID == ruleId).AsNoTracking().OrderBy(n => n.ABC_LEVEL).ToArray();
        }

        public List<v_abc_analysis_detail_list> GetDetailsById(string orderId)
        {
            return repo.GetByQuery<v_abc_analysis_detail_list>(a => a.ABC_ANALYSIS_ID == orderId).ToList();
        }

        /// <summary>
        ///删除订单明细
        /// </summary>
        /// <param name="id"></param>
        public void DeleteDetails(string id)
        {
            // Deletes the lines of the given analysis only, then commits.
            repo.BatchDelete<abc_analysis_detail>(a => a.ABC_ANALYSIS_ID == id);
            UnitofWorkWrap.Commit();
        }
        /// <summary>
        /// 查询明细明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="isOnlyDiff">是否只查不一致的</param>
        /// <returns></returns>
        public List<v_abc_analysis_detail_list> SearchVDetailLists(SearchParameters searchParameters, bool isOnlyDiff)
        {
            // Same paging and diff logic as SearchVDetails, over the detail-list view.
            if (searchParameters.PageInfo.IsPaging && !isOnlyDiff)
            {
                return repo.GetByPage<v_abc_analysis_detail_list>(searchParameters).ToList();
            }
            else
            {
                var q = repo.GetQueryableByQuery<v_abc_analysis_detail_list>().Where(searchParameters.QueryModel);
                if (isOnlyDiff)
                    q = q.Where(n => n.ORIGINAL_SKU_ABC != n.ABC_ANALYSIS_LEVEL);
                if (searchParameters.PageInfo.IsPaging)
                {
                    searchParameters.PageInfo.TotalCount = q.Count();
                    if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                        q = q.OrderBy(searchParameters.PageInfo.SortField);
                    else
                        q = q.OrderBy(n => n.SEQ_NO);

                    q = q.Skip(searchParameters.PageInfo.PageSize * (searchParameters.PageInfo.CurrentPage - 1))
                        .Take(searchParameters.PageInfo.PageSize);

                }
                return q.ToList();
            }
        }
    }
}
