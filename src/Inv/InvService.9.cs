/*
 * Sets up the inventory service and provides its basic inventory lookups. The constructor stores
 * the work context and resolves the base service, unit of work, repository, warehouse config and
 * owner cache from it. It also captures the login user and session id once. Reflection metadata,
 * options and snapshot summary fields are cached lazily on first read. Lookups either filter
 * vinventory rows by one named property with positive quantity, or hand date-based expiry searches
 * to an SQL object created from the same work context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Filters;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseService;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.Contract.Common.Service;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.Service;
using SCM.Contract.WMS7.Service;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Log;
using SCM.RoleManage.DTO.MessageTable;
using SCM.RoleManage.Enum.InputEnum;
using SCM.RoleManage.Utilities;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.ECEnum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WMSModel;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.SKU;
using SCM.WMS7.Service.Common.WorkTask;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Service.CommonServices.PrintWMSService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WebApiSSOClient;
using SCM.WMS7.Service.Common.Cache.BaseData.Sku;
using SCM.WMS7.Service.Common.Utilities;
using SCM.WMS7.Service.Common.ControlFeature;
using Microsoft.AspNetCore.Mvc.Routing;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvService : IInvService
    {
        /// <summary>
        /// Source of every other dependency; it is also passed on to the SQL factory and the
        /// system-setting cache, so it must be set before InitUnity runs.
        /// </summary>
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// 类型信息缓存
        /// </summary>
        private PropertyInfo[] _properties;
        /// <summary>
        /// wh缓存
        /// </summary>
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// 货主缓存
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo;

        #region 库存调整用到的变量
        /// <summary>
        /// Filled once in InitUnity, so an instance keeps the user and session that were current
        /// when it was constructed.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private string _ssId;
        //当前库存调整的层级保存
        private List<string> _packLevel;

        //调整的数量
        int _invSucessCount = 0;
        //调整时失败的数量
        int _invErrorCount = 0;
        //调整失败的原因，用于进入出事类型方法时输出所有库存调整的返回消息
        private string _invErrorMsg;
        #endregion

        /// <summary>
        /// Backing field for Options, created on first read and then reused for the life of the
        /// instance.
        /// </summary>
        private InvOptions options;

        public PropertyInfo[] Properties
        {
            get
            {
                // The public properties of vinventory are reflected once per instance;
                // GetByUniqueKey matches its field argument against this array.
                if (_properties == null) {
                    _properties = typeof(vinventory).GetProperties();
                }
                return _properties;
            }
        }

        /// <summary>
        /// 库存调整方法中的配置项
        /// </summary>
        private InvOptions Options
        {
            get
            {
                // Default InvOptions are created only when none exist yet.
                if (options == null) {
                    options = new InvOptions();
                }

                return options;
            }
        }
        //出事类型字典
        public Dictionary<string, string> SourceTransType
        {
            get
            {
                // A new dictionary is built on every read, so changes a caller makes to it are
                // never seen by others. Each Sub type maps to its Add counterpart and back, e.g.
                // "PickSub" gives "PickAdd" and "PickAdd" gives "PickSub", while "AdjAdd" maps to
                // itself. Reading an unlisted key through the indexer throws KeyNotFoundException.
                return new Dictionary<string, string>
                {
                    { "AdjAdd", "AdjAdd" },
                    { "PickSub", "PickAdd" },
                    { "ShippingSub", "ShippingAdd" },
                    { "ReceiptSub", "ReceiptAdd" },
                    { "PutawaySub", "PutawayAdd" },
                    { "TransferSub", "TransferAdd" },
                    { "OTransferSub", "OTransferAdd" },
                    { "MoveSub", "MoveAdd" },
                    { "AssemblySub", "AssemblyAdd" },
                    { "RPutawaySub", "RPutawayAdd" },
                    { "DisassemblySub", "DisassemblyAdd" },
                    { "RDisAssemblySub", "RDisAssemblyAdd" },
                    { "VasSub", "VasAdd" },
                    { "PickAdd", "PickSub" },
                    { "ShippingAdd", "ShippingSub" },
                    { "ReceiptAdd", "ReceiptSub" },
                    { "PutawayAdd", "PutawaySub" },
                    { "TransferAdd", "TransferSub" },
                    { "OTransferAdd", "OTransferSub" },
                    { "MoveAdd", "MoveSub" },
                    { "AssemblyAdd", "AssemblySub" },
                    { "RPutawayAdd", "RPutawaySub" },
                    { "DisassemblyAdd", "DisassemblySub" },
                    { "RDisAssemblyAdd", "RDisAssemblySub" },
                    { "VasAdd", "VasSub" },
                    { "RPickSub", "RPickAdd" },
                    { "RPickAdd", "RPickSub" }
                };
            }
        }

        public InvService(IWmsWorkContext unity)
        {
            this._unity = unity;
            // InitUnity resolves from _unity, so the assignment above must come first.
            InitUnity();
        }

        private void InitUnity()
        {
            this._baseService = _unity.Resolve<BaseService>();
            this._unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._repo = _unity.Resolve<CrudRepositoryBase>();

            this._whModel = _unity.Resolve<WHConfigQueryDTO>();

            this._cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();

            //库存调整初始化用户信息、session

            _user = UserContext.GetLoginUser();
            // Taken from UserContext at construction time rather than per call, which is why
            // LoginUser and SSID need no lookup.
            _ssId = UserContext.GetUserSessionID();
        }


        /// <summary>
        /// 库存调整工作类: 当前登陆用户（库存调整用） 后面可能所有集约模块会用
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return this._user;
            }
        }

        /// <summary>
        /// 库存调整工作类: 当前用户回话SessionID（库存调整用）后面可能所有集约模块会用
        /// </summary>
        public string SSID
        {
            get { return _ssId; }
        }

        /// <summary>
        /// 层级描述:库存调整单所有层级 pack
        /// </summary>
        public List<string> PackLevel
        {
            get
            {
                // A fresh list holding "1", "3" and "4" is returned each time, so callers cannot
                // alter the shared set.
                return new List<string>() { "1", "3", "4" };
            }
        }

        /// <summary>
        /// 库存快照 -- 搜索指标
        /// </summary>
        private List<string> _invSnapshotSummaryFields;

        private List<string> InvSnapshotSummaryFields
        {
            get
            {
                // The value is cached only when setting SYS-10158 is not blank. A blank setting
                // leaves the field null, so the setting is read again on every access and null is
                // returned.
                if (this._invSnapshotSummaryFields == null) {
                    string summary = CacheSysSetting.GetSettingValue(this._unity, "SYS-10158");
                    if (!string.IsNullOrWhiteSpace(summary)) {
                        // The split is on commas only, with no trimming, so a value of "A, B"
                        // yields "A" and " B".
                        this._invSnapshotSummaryFields = summary.Split(',').ToList();
                    }
                }

                return this._invSnapshotSummaryFields;
            }
        }

        /// <summary>
        /// 根据唯一键获取库存数据
        /// </summary>
        /// <param name="field">查询的外键字段</param>
        /// <param name="uniqueKey">外键值</param>
        /// <returns></returns>

        public List<VInventoryQueryDTO> GetByUniqueKey(string field, string uniqueKey)
        {
            // A null or empty field skips all querying and falls through to the empty list at the
            // end.
            if (!string.IsNullOrEmpty(field)) {
                DefaultLambdaExpression<vinventory> pExp = null;

                ParameterExpression parameter = Expression.Parameter(typeof(vinventory), "n");

                // Base filter n => n.INV_QTY > 0, so rows with zero or negative quantity are never
                // returned whatever the key.
                pExp = new DefaultLambdaExpression<vinventory>(
                    Expression.Lambda<Func<vinventory, bool>>
                    (
                        Expression.GreaterThan
                        (
                            Expression.Property(parameter, typeof(vinventory).GetMethod("get_INV_QTY")),
                            Expression.Constant(0.0000m)
                        ),
                        new[] { parameter }
                    ));

                // The name match ignores case. An unknown field name leaves curr null and returns
                // an empty list.
                PropertyInfo curr = Properties.FirstOrDefault(n => n.Name.Equals(field, StringComparison.OrdinalIgnoreCase));

                if (curr != null) {
                    // The matched property and the raw uniqueKey are handed to the expression
                    // builder, which extends the quantity filter with them.
                    pExp.Append(curr, uniqueKey);

                    int total = 0;

                    //库存数据量最新数据集为2条
                    int pageSize = 2;

                    // This check is exact and case-sensitive. "lpn_id" passes the case-insensitive
                    // property match above but keeps the page size of 2, while "LPN_ID" allows up
                    // to 1000 rows.
                    if (field == "LPN_ID") {
                        pageSize = 1000;
                    }
                    // Only the first page is fetched, and the total count output is ignored. A key
                    // that matches more rows than pageSize is silently truncated.
                    var data = _repo.GetByPage(pExp.GetExpression(), new PageInfo() { PageSize = pageSize }, out total).ToList();

                    // Repository entities are mapped to query DTOs before returning, so callers
                    // never receive vinventory objects from this method.
                    return WmsAutoMapper.Mapper.Map<List<vinventory>, List<VInventoryQueryDTO>>(data);
                }
            }
            return new List<VInventoryQueryDTO>();
        }

        public List<vinventory> SearchExipredByDate(DateTime date)
        {
            // Each call creates a new IInventorySql through SqlFactory with this work context, and
            // the date is passed through unchanged.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchExipredByDate(date);
        }
        /// <summary>
        /// 库存自定义查询  --  基于保质期
        /// </summary>
        /// <returns></returns>
        public List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date)
        {
            // Same delegation pattern as SearchExipredByDate, selecting by shelf-life days against
            // the given date.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchExipredByShelfLifeOTDays(date);
        }
        /// <summary>
        /// 库存自定义查询  --  基于保质期+收货超天数
        /// </summary>
        public List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date)
        {
            // Same delegation pattern, combining the shelf-life condition with days since receipt
            // as this method's summary describes.
            return SqlFactory.CreateInstance<IInventorySql>(_unity).SearchIncomingAndExipredByShelfLifeOTDays(date);
        }

    }
}
