/*
 * Base for job services that run one request. A caller passes parameters to SetRequest, which
 * converts them into TRequest, and then calls Execute. Execute logs, checks the [Required] request
 * properties and runs the subclass's Handle, then commits, handing AfterProcess and the dashboard
 * push to the commit as a callback. The constructor resolves the repository, caches and warehouse
 * configuration that subclasses share. Subclasses describe their filter in BuildSearch, and the
 * helpers turn it into paged search parameters to load shipping or receipt order ids, throwing a
 * BusinessException when none match.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.UIAdapter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Remote.Dashboard;
using SCM.WMS7.Service.IService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models.Menu;

namespace SCM.WMS7.Service.Jobs
{
    /// <summary>
    /// 自动化Job和curlJob基础类
    /// </summary>
    public abstract partial class BaseJobService<TRequest> : AppServiceBase where TRequest : WmsApiJobDTO
    {
        /// <summary>
        /// 初始化的仓库数据
        /// </summary>
        protected CrudRepositoryBase _repo;

        /// <summary>
        /// 初始化的货主数据
        /// </summary>
        protected CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// Shipping and receipt caches, resolved once in the constructor and shared by all steps of
        /// one run.
        /// </summary>
        protected CacheShippingOrderRelatedData _shippingRelatedData;
        protected CacheReceiptRelatedData _receiptRelatedData;

        /// <summary>
        /// 数据库对象
        /// </summary>
        protected scmwmsContext _dbContext;

        /// <summary>
        /// 请求的参数
        /// </summary>
        protected TRequest _requestParam;

        /// <summary>
        /// Warehouse configuration, read once at construction through CommonMethod.GetWh.
        /// </summary>
        protected WHConfigQueryDTO _whModel;

        public BaseJobService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _dbContext = unitOfWork.DataContext;
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            _whModel = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 当前货主(推送仪表盘用)
        /// </summary>
        protected string OwnerId => _ownerInfo?.OwnerId;

        /// <summary>
        /// 验证参数: 标了[Required]的属性不能为空
        /// </summary>
        protected virtual void ValidateParameter()
        {
            // Reads every public property of TRequest that carries [Required], including inherited
            // attributes. A property counts as empty when its value is null or renders as an empty
            // string, so a numeric 0 renders as "0" and passes. This reads _requestParam, so
            // SetRequest must run before Execute.
            var empty = typeof(TRequest).GetProperties().Where(p => p.IsDefined(typeof(RequiredAttribute), true))
                .Where(p => string.IsNullOrEmpty(p.GetValue(_requestParam)?.ToString())).Select(p => p.Name).ToList();
            if (empty.Count > 0)
            {
                // Names of all empty properties are joined with commas into one message, and the
                // run stops before Handle is called.
                throw new BusinessException(string.Join(",", empty) + "为空此次不执行!");
            }
        }

        /// <summary>
        /// 处理业务
        /// </summary>
        protected virtual void Handle() { }
        /// <summary>
        /// 设置Request对象
        /// </summary>
        /// <param name="param"></param>
        public void SetRequest(object param)
        {
            // A round trip through JSON turns any object whose member names match TRequest, such
            // as an anonymous object or a dictionary, into a TRequest; members without a matching
            // property are ignored.
            object o = Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(param), typeof(TRequest));
            this._requestParam = (TRequest)o;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public virtual void Execute()
        {
            AddLog("开始执行" + this.GetType().Name + "服务");
            ValidateParameter();
            // ProhibitCommit is called before Handle, and the commit comes only after Handle
            // returns; an exception from validation or Handle leaves Commit and its callback
            // unreached.
            UnitOfWorkWrap.ProhibitCommit();
            Handle();
            // AfterProcess and then SendMessage run inside the callback handed to
            // AppServiceCommon.Commit, not directly.
            AppServiceCommon.Commit(this, () =>
            {
                AfterProcess();
                SendMessage();
            });
        }
        /// <summary>
        /// 构建查询条件，用在GetByPage方法中
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<string, object> BuildSearch()
        {
            // An empty dictionary makes GetConditionItem return at once, before
            // ConditionItemExtend is added, so only SQL_WHERE can filter.
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// 构建查询参数
        /// </summary>
        /// <returns></returns>
        protected SearchParameters BuildSearchParameters<TModel>()
            where TModel : class
        {
            // MAX_COUNT sets the page size when it is above zero; 0 or a negative value falls back
            // to 9999 rows. A given SORT_FIELD replaces the sort field, and the final parameters
            // are logged as JSON.
            var searchParameters = CommonMethod.BuildSearchParameters(_requestParam.MAX_COUNT > 0 ? _requestParam.MAX_COUNT : 9999, GetConditionItem<TModel>().ToArray());
            if (_requestParam.SORT_FIELD.IsNotNullOrEmpty())
            {
                searchParameters.PageInfo.SortField = _requestParam.SORT_FIELD;
            }
            AddLog("查询条件:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(searchParameters, false));
            return searchParameters;
        }

        /// <summary>
        /// Extra conditions a subclass may supply. They are appended after those from BuildSearch,
        /// but only when BuildSearch returned at least one entry.
        /// </summary>
        protected virtual List<ConditionItem> ConditionItemExtend { get; }

        private List<ConditionItem> GetConditionItem<TModel>()
            where TModel : class
        {
            List<ConditionItem> cidList = new List<ConditionItem>();
            var searchDic = BuildSearch();
            if (searchDic == null || searchDic.Count() == 0)
                return cidList;
            foreach (var search in searchDic)
            {
                // Keys that are not properties of TModel, and null or empty values, are skipped;
                // properties that are not string, decimal or int add no condition either.
                var prop = ReflectionTool.GetPropertyInfoFromCache(typeof(TModel), search.Key);
                if (prop == null || search.Value == null || string.IsNullOrEmpty(search.Value.ToString()))
                {
                    continue;
                }
                // Each value is a comma list matched with In. For example, "10,20" gives In
                // ["10","20"] on a string column and In [10, 20] on an int column. Empty entries
                // are dropped, and a non-numeric int entry makes Convert.ToInt32 throw.
                if (prop.IsString())
                {
                    cidList.Add(new ConditionItem()
                    {
                        Field = search.Key,
                        Method = QueryMethod.In,
                        Value = search.Value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
                    });
                    continue;
                }
                if (prop.IsDecimal())
                {
                    cidList.Add(new ConditionItem()
                    {
                        Field = search.Key,
                        Method = QueryMethod.In,
                        Value = search.Value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => CommonMethod.ConvertString2Decimal(x)).ToArray()
                    });
                    continue;
                }
                if (prop.IsInt())
                {
                    cidList.Add(new ConditionItem()
                    {
                        Field = search.Key,
                        Method = QueryMethod.In,
                        Value = search.Value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToInt32(x)).ToArray()
                    });
                    continue;
                }
            }
            if (!ConditionItemExtend.IsEmpty())
            {
                cidList.AddRange(ConditionItemExtend);
            }
            return cidList;
        }

        /// <summary>
        /// 后处理
        /// </summary>
        protected virtual void AfterProcess()
        {
        }
        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="message"></param>
        protected void AddLog(string message)
        {
            LogEx.LogInfo(message);
        }
        protected void AddErrorLog(string message)
        {
            LogEx.LogError(message);
        }
        protected virtual void AddJsonLog(object obj)
        {
            // Lists are wrapped as { data: [...] } so the logged JSON is an object; other values
            // are serialized as they are.
            object logObj = null;
            if (obj is IList)
            {
                logObj = new
                {
                    data = obj
                };
            }
            else
            {
                logObj = obj;
            }
            AddLog(Newtonsoft.Json.JsonConvert.SerializeObject(logObj));
        }
        /// <summary>
        /// 推送消息给前端系统(给仪表盘)
        /// </summary>
        protected void SendMessage()
        {
            // The dashboard query runs as a separate task with its own db context and unit of
            // work, not the job's. It reports the current OwnerId with BIN_BOUND_FLAG_SC "40", and
            // its messages go to LogEx.LogInfo.
            new TaskContextWithWh(this.Unity).RunAsync((RunWork) =>
            {
                var dbContext = CommonMethod.CreateWmsDbContext(Unity);
                var unitOfWork = new UnitOfWork<scmwmsContext>(dbContext);
                var serviceLocation = new ServiceLocation(unitOfWork);
                var reader = serviceLocation.CreateService<IServiceOutBound>(dbContext, RunWork);
                var binbounddto = new WMS7.DTO.Edit.BinBoundRequestDTO
                {
                    OWNER_SC = OwnerId,
                    BIN_BOUND_FLAG_SC = "40"
                };
                var resultDto = reader.CheckDashboardData(binbounddto);
                DashboardHelper.SendWmsDashboardOutBound(resultDto, (m) => { LogEx.LogInfo(m); });
            });
        }
        #region Helper方法

        /// <summary>
        /// 获取SqlWhere
        /// </summary>
        /// <returns></returns>
        protected string GetSqlWhereValue()
        {
            // A null or empty SQL_WHERE becomes an empty string, which is passed to GetByPage
            // together with the built parameters.
            if (!_requestParam.SQL_WHERE.IsNotNullOrEmpty())
            {
                return string.Empty;
            }
            return _requestParam.SQL_WHERE;
        }
        /// <summary>
        /// 获取出库单
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        protected List<string> GetShippingOrderIds()
        {
            // Pages v_shipping_list with the request's conditions and SQL_WHERE and keeps only the
            // ids. No match throws, which ends Execute before any commit.
            var shippingOrderIds = _repo.GetByPage<v_shipping_list>(this.BuildSearchParameters<v_shipping_list>(), GetSqlWhereValue(), true).Select(x => x.SHIPPING_ORDER_ID).ToList();
            if (shippingOrderIds.IsEmpty())
            {
                throw new BusinessException(C.R("没有查询到符合条件的出库单"));
            }
            return shippingOrderIds;
        }
        /// <summary>
        /// 获取入库单
        /// </summary>
        /// <returns></returns>
        protected List<string> GetReceiptOrderIds()
        {
            // Same as above, for v_receipt_list and RECEIPT_ID.
            var receiptIds = _repo.GetByPage<v_receipt_list>(this.BuildSearchParameters<v_receipt_list>(), GetSqlWhereValue(), true).Select(x => x.RECEIPT_ID).ToList();
            if (receiptIds.IsEmpty())
            {
                throw new BusinessException(C.R("没有查询到符合条件的入库单"));
            }
            return receiptIds;
        }

        #endregion
    }
}
