/*
 * Holds the working state for one inventory move order and loads related data lazily. Process,
 * Details, Processes and PrevProcess each query once and cache the result in a field, so _order
 * and _orgStatus must be set before any of them is first read. Later reads return the cached value
 * even if the order changes. PrevProcess depends on Process, and both search the Processes list,
 * which is sorted by SEQ_NO. Sort reorders a set of inventory records to match the row order of a
 * database query keyed by lot, location, LPN and case.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.Core.StandardLib.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Cloud;
using SCM.WMS7.DTO.Api.Inv;
using SCM.WMS7.DTO.Api.LpnTracking;
using SCM.WMS7.DTO.Api.OutboundTransaction;
using SCM.WMS7.DTO.Api.RF;
using SCM.WMS7.DTO.Api.RF.ApiProxy;
using SCM.WMS7.DTO.Api.Rf.ToteStore;
using SCM.WMS7.DTO.Api.RF.Type;
using SCM.WMS7.DTO.Api.Wo;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.InterParam;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Inv;
using SCM.WMS7.DTO.Enum.Rf;
using SCM.WMS7.DTO.GroupManager;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.User;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ADO;
using SCM.WMS7.Service.Common.ApiProxy;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cloud;
using SCM.WMS7.Service.Common.ESys;
using SCM.WMS7.Service.Common.ESys.ClientCheckerFactory;
using SCM.WMS7.Service.Common.ESys.RfClient.RfClientChecker;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ESys.RfClient;
using SCM.WMS7.Service.Common.Interact;
using SCM.WMS7.Service.Common.LbmProxy;
using SCM.WMS7.Service.Common.Oss;
using SCM.WMS7.Service.Common.PickTaskAssign;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishment;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentLightCommand;
using SCM.WMS7.Service.Common.Processor.MoveProcess;
using SCM.WMS7.Service.Common.Processor.PickTaskProcess;
using SCM.WMS7.Service.Common.RabbitMQ;
using SCM.WMS7.Service.Common.SkuValidation;
using SCM.WMS7.Service.CreateInbWorkOrder;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using SCM.WMS7.Service.Common.StrategyHandler;
using SCM.WMS7.Service.Complexity;
using SCM.WMS7.Service.CreateInboundWorkOrder;
using SCM.WMS7.Service.InboundTransaction;
using SCM.WMS7.Service.Inv.TimeoutDelete;
using SCM.WMS7.Service.ItemPack;
using SCM.WMS7.Service.LocGroup;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.OperationLog.Operations;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.SysCodeSetting;
using static SCM.WMS7.Service.IService.IOutboundUtilService;
using static SCM.WMS7.Service.Outbound.Allocatopm.AllLocationRealTimeCalQty;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存 移动单 杂项单服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 操作对象
        /// </summary>
        protected readonly IWmsWorkContext _unity;
        /// <summary>
        /// 移动单
        /// </summary>
        protected inv_move _order;

        /// <summary>
        /// 移动单状态
        /// </summary>
        private List<inv_move_status> _allProcess;
        /// <summary>
        /// 状态处理
        /// </summary>
        private readonly SysCodeSetting _sysCode;
        /// <summary>
        /// 公共方法对象
        /// </summary>
        private Inv.InvCommonMethod _invcommonMethod;
        /// <summary>
        /// 操作
        /// </summary>
        protected readonly WMSCrudRepository _repo;
        /// <summary>
        /// 移动单明细
        /// </summary>
        private List<inv_move_detail> _details;
        /// <summary>
        /// 移动单处理状态
        /// </summary>
        private inv_move_status _process;
        /// <summary>
        /// 上一个处理
        /// </summary>
        private inv_move_status _prevProcess;
        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// 服务公共
        /// </summary>
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// 序列
        /// </summary>
        private readonly NextNumGenService _nextNumberGenService;
        /// <summary>
        /// 系统码表明细
        /// </summary>
        private readonly CrudRepository<sys_code_detail> _sys_code_detailRepository;
        /// <summary>
        /// 库存调整单仓储
        /// </summary>
        private readonly CrudRepository<inv_adj> _inv_adjRepository;
        /// <summary>
        /// 库存调整单明细仓储
        /// </summary>
        private readonly CrudRepository<inv_adj_detail> _inv_adj_detailRepository;
        /// <summary>
        /// 库存调整单状态仓储
        /// </summary>
        private readonly CrudRepository<inv_adj_status> _inv_adj_statusRepository;
        /// <summary>
        /// 库存盘点单仓储
        /// </summary>
        private readonly CrudRepository<inv_count> _inv_countRepository;
        /// <summary>
        /// 库存盘点单明细仓储
        /// </summary>
        private readonly CrudRepository<inv_count_detail> _inv_count_detailRepository;
        /// <summary>
        /// 库存盘点单状态仓储
        /// </summary>
        private readonly CrudRepository<inv_count_status> _inv_count_statusRepository;
        /// <summary>
        /// 库存序列仓储
        /// </summary>
        private readonly CrudRepository<inv_serial> _inv_serialRepository;
        /// <summary>
        /// 是否清空界面
        /// </summary>
        public bool _IsClearFrom = false;
        /// <summary>
        /// 原状态
        /// </summary>
        private int _orgStatus;
        /// <summary>
        /// 库存
        /// </summary>
        private readonly CrudRepository<vinventory> _vinventoryRepository;
        /// <summary>
        /// Unit of work whose data context Sort uses to build and run its query, so it must be
        /// assigned before Sort is called.
        /// </summary>
        private WMSUnitOfWork _punitOfWork;
        /// <summary>
        /// Written only through SetIsCommit.
        /// </summary>
        private bool isCommit;


        private UdfMethod _udfmethod;


        /// <summary>
        /// Context handed to the shared CommonMethod.AutoFillModelData helper, separate from
        /// _unity.
        /// </summary>
        private IWmsWorkContext pubunity;
        private string inventroyByInvcountSql;
        private List<string> secInventroyByInvcountSql;
        private string skuPropertyDefaultValue;
        /// <summary>
        /// 货主信息缓存
        /// </summary>
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// 物料包装功能
        /// </summary>
        private ISkuPackService _skuPackService;
        /// <summary>
        /// 操作日志
        /// </summary>
        private IOperationLogProcessor _operationLogProcessor;
        /// <summary>
        /// 批次属性信息
        /// </summary>
        private LotAttributeApiDTO _lotAttribute;
        /// <summary>
        /// 补货返回库存对应
        /// </summary>
        private Dictionary<ReplenishmentRenturnInv, vinventory> invMap;
        /// <summary>
        /// 库位组补货库存
        /// </summary>
        private List<replenishmentInv> locGroupReplenishmentInvs;
        /// <summary>
        /// 确认补货附加处理
        /// </summary>
        private IConfirmReplenishmentAdditionalProcess replenishmentAdditionalProcess;
        /// <summary>
        /// 补货模板
        /// </summary>
        private Dictionary<string, replenishment_template> replenshmentTemplates;
        /// <summary>
        /// 移动单拣货明细
        /// </summary>
        private List<inv_move_pick_detail> invmovePicks;
        /// <summary>
        /// 库存调整选项
        /// </summary>
        private InvAdjOptions invAdjOptions;
        /// <summary>
        /// 当前盘点单状态
        /// </summary>
        private inv_count_status currentInvCountStatus;
        /// <summary>
        /// 是否允许收货后盘点
        /// </summary>
        private bool isAllowInvCountAfterREC;
        /// <summary>
        /// 盘点相关数据缓存
        /// </summary>
        private CacheInvCountRelatedData cacheInvCountRelatedData;
        private string originalInvSql;
        /// <summary>
        /// 移动选项
        /// </summary>
        private MoveOptions moveOptions;

        public void SetIsCommit(bool isAutoCommit)
        {
            isCommit = isAutoCommit;
        }

        /// <summary>
        /// 移动单处理状态
        /// </summary>
        protected inv_move_status Process
        {
            get
            {
                // Resolved once, then cached; a later change to _orgStatus has no effect after the
                // first read.
                if (_process == null)
                {
                    // Uses the order's own status record for the original status if one exists.
                    _process = Processes.FirstOrDefault(q => q.STATUS == this._orgStatus);

                    // No record for the original status, so the next status in MOVE_STATUS code
                    // order is used instead.
                    if (_process == null)
                    {
                        SysCodeSetting sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, this._unity);

                        // GetDetail is given the status as its string code, matching how SYS_CODE
                        // values are compared below.
                        sys_code_detail currDetail = sysCode.GetDetail(this._orgStatus.ToString());

                        // Takes the first code whose SEQ_NO is above the current one. For example,
                        // with codes at SEQ_NO 10, 20 and 30 and the current code at 20, the code
                        // at 30 is chosen. First throws if the current code is already the last.
                        int status = Convert.ToInt32(sysCode.Details.OrderBy(n => n.SEQ_NO).Where(n => n.SEQ_NO > currDetail.SEQ_NO).First().SYS_CODE);
                        // First throws if the order has no status record for that next code.
                        _process = Processes.First(q => q.STATUS == status);
                    }
                }
                return _process;
            }
        }

        /// <summary>
        /// 登录用户
        /// </summary>
        protected DTO_LOGIN_USER_INFO loginUser
        {
            get
            {
                // Fetched from UserContext on first use and reused for the life of this instance.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// 移动单明细
        /// </summary>
        protected List<inv_move_detail> Details
        {
            get
            {
                // Loaded once by MOVE_ID. Items added to or removed from this list are not written
                // back by the getter.
                if (_details == null)
                {
                    _details = _repo.GetByQuery<inv_move_detail>(q => q.MOVE_ID == _order.MOVE_ID);
                }
                return _details;
            }
        }

        /// <summary>
        /// 上一个处理
        /// </summary>
        protected inv_move_status PrevProcess
        {
            get
            {
                // A New status has no predecessor, so the result stays null and the check runs
                // again on every read.
                if (_prevProcess == null && Process.STATUS != InvMoveStatus.New)
                {
                    // Processes is in ascending SEQ_NO order, so Last gives the nearest earlier
                    // step. For steps at 10, 20 and 30 with Process at 30, the step at 20 is
                    // returned. Last throws if no earlier step exists.
                    _prevProcess = Processes.Last(q => q.SEQ_NO < Process.SEQ_NO);
                }
                return _prevProcess;
            }
        }

        /// <summary>
        /// 移动单状态
        /// </summary>
        protected List<inv_move_status> Processes
        {
            get
            {
                if (_allProcess == null)
                {
                    // Sorting here is what lets Process, PrevProcess and First/Last lookups rely
                    // on SEQ_NO order.
                    _allProcess = _repo.GetQueryableByQuery<inv_move_status>(q => q.ORDER_ID == _order.MOVE_ID, false).OrderBy(n => n.SEQ_NO).ToList();
                }
                return _allProcess;
            }
        }

        #region 公共方法
        /// <summary>
        /// 填充基本数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        /// <param name="isConvertNull">是否转空白为空值</param>
        public void AutoFillModelData<T>(T oraModel, bool isConvertNull = true)
        {
            // The shared helper fills the object first, using pubunity, and then the base class
            // fill runs on the same object.
            CommonMethod.AutoFillModelData<T>(oraModel, pubunity, false, isConvertNull);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 设置属性信息
        /// </summary>
        /// <param name="lotAttribute"></param>
        public void SetLotAttribute(LotAttributeApiDTO lotAttribute)
        {
            // Stored for use by other members of the class. Nothing is copied or validated here.
            _lotAttribute = lotAttribute;
        }

        /// <summary>
        /// Returns the records of invs that the query also returns, in the query's row order.
        /// Records the query does not return are dropped, and query rows with no matching record
        /// are skipped.
        /// </summary>
        public List<vinventory> Sort(List<vinventory> invs, string where, string sort)
        {

            var unitOfWork = _punitOfWork;
            // An empty or null input gives an empty list without touching the database.
            if (invs == null || invs.Count == 0)
            {
                return new List<vinventory>();
            }
            // Owner and SKU for the query come from the first record only, so every record is
            // expected to share them.
            var firstInvs = invs.First();
            if (!string.IsNullOrEmpty(sort))
            {
                // The ORDER BY keyword is added only when a sort is given. An empty sort leaves
                // the query order to the database.
                sort = " ORDER BY " + sort;
            }
            // Distinct LPNs restrict the query to the containers of the given records.
            List<string> lpns = invs.Select(n => n.LPN_ID).Distinct().ToList();
            where = " AND " + RepositoryConditionUtil.UnionWhere(new List<string>
            {
                where,
                $"INV_LOT_LOC_LPN_CASE.LPN_ID IN ('{GetSqlIn(lpns)}')"
            });

            // The query text comes from the GET_REP_INV_ALL template, filled in with owner, SKU,
            // the combined filter and the sort clause.
            var sql = DBSql.GetRepInvSql("GET_REP_INV_ALL", unitOfWork.DataContext.Database, null,
                new string[] { firstInvs.OWNER_ID, firstInvs.SKU_ID, where, sort});
            // Keys combine lot, location, LPN and case. ToDictionary throws if two input records
            // share all four, so invs must be unique on that combination.
            Dictionary<string, vinventory> invsDic = invs.ToDictionary(n => GenerateUniqueKey(new string[] { n.LOT, n.LOC, n.LPN_ID, n.CASE_ID }), n => n);
            List<InvKey> invkeys = GetDataObjectList<InvKey>(unitOfWork.DataContext, sql);
            List<vinventory> result = new List<vinventory>();
            foreach (var inv in invkeys)
            {
                // Builds the key the same way as above so that query rows line up with input
                // records.
                var key = GenerateUniqueKey(new string[] { inv.LOT, inv.LOC, inv.LPN_ID, inv.CASE_ID });
                if (invsDic.ContainsKey(key))
                {
                    // For example, if invs holds A then B and the query returns B's key and then
                    // A's, the result is B, A.
                    result.Add(invsDic[key]);
                }
            }
            return result;
        }
        #endregion
    }
}
