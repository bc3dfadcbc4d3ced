/*
 * Provides warehouse operations for receipt lookup, replenishment assignment, shipping order and
 * task queries, and short picking. All collaborators are resolved once from a single
 * IWmsWorkContext in the constructor. Reads go through the CRUD repository, either as SQL
 * templates from JALROTORSql filled with string.Format or as lambda queries. Writes change
 * entities returned by the repository and then call Commit(true) on the unit of work.
 * DollyBusinessHandle hands each Dolly message to MessageTool.SaveEventLog as a serialized event
 * log entry, and ShortPick calls it after marking stock-up lines. Replenishment assignment and
 * short picking run inside a lock from QuantumLockManagerProxy, keyed on the location group or the
 * order.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.ModelBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DapperExtensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.LogProxy;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.RoleManage;
using SCM.Contract.WMS7.Menu;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.JALROTOR;
using SCM.WMS7.DTO.Download;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InBound;
using SCM.WMS7.DTO.Order;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.lppicking;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Entities;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomerHighLight;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService,IAppService
    {
        /// <summary>
        /// Every collaborator field below is filled once in the constructor from the injected work
        /// context.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;


        private readonly NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Supplies the current warehouse: WH_ID is the default for Dolly messages and WH_GID
        /// scopes the replenishment lock.
        /// </summary>
        private WHConfigQueryDTO _whModel;

        private InboundFunction _inboundFunction;
        private BaseInfoService _baseInfoService;
        private CacheLocInfo _cacheLocInfo;
        private AllocationProcessor _allocationProc;

        private vinventory _inv;
        private InvInfoService _invInfoService;

        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private StockupProcessor _stockupProc;

        private ReceiptService _serviceReceipt;
        private InboundInfoService _inboundservice;

        private SkuPackService _skuPackService;
        private InboundCommonMethod _incommonmethod;
        private OutboundInfoService _outboundInfoService;
        private OutboundCommonMethod _outboundCommonMethod;
        private OutboundFunction _outboundFunction;

        public JALROTORService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _stockupProc = _unity.Resolve<StockupProcessor>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _nextNumberGenService = _unity.Resolve<NextNumGenService>();
            _whModel = _unity.Resolve<WHConfigQueryDTO>();
            _inboundFunction = _unity.Resolve<InboundFunction>();
            _incommonmethod = _unity.Resolve<InboundCommonMethod>();
            _invInfoService = _unity.Resolve<InvInfoService>();
            _serviceReceipt = _unity.Resolve<ReceiptService>();
            _baseInfoService = _unity.Resolve<BaseInfoService>();
            _inboundservice = _unity.Resolve<InboundInfoService>();
            _skuPackService = _unity.Resolve<SkuPackService>();
            _cacheLocInfo = _unity.Resolve<CacheLocInfo>();
            _allocationProc = _unity.Resolve<AllocationProcessor>();
            _outboundInfoService = _unity.Resolve<OutboundInfoService>();
            _outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            _outboundFunction = _unity.Resolve<OutboundFunction>();
        }

        /// <summary>
        /// Fetched from UserContext on first access and reused for the rest of this instance's
        /// life; a null result is fetched again on the next access.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private DTO_LOGIN_USER_INFO LoginUser {
            get
            {
                if (_user == null)
                    _user = UserContext.GetLoginUser();
                return _user;
            }
        }

        /// <summary>
        /// Cached the same way as the login user, with null meaning not yet fetched.
        /// </summary>
        private string _ssid = null;

        private string SsID
        {
            get
            {
                if (_ssid == null)
                    _ssid = UserContext.GetUserSessionID();
                return _ssid;
            }
        }

        /// <summary>
        /// Exposes the unit of work resolved in the constructor, which is the one that ShortPick
        /// and the replenishment assignment commit through.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork { get => _unitofWork; }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get => unitOfWorkWrap; }
        #region"Interface"

        /// <summary>
        /// 根据LPN单号，箱单号查询入库单
        /// </summary>
        public ReceiptEditDTO SearchReceiptDataByLpnCase(string lpnId, string caseId)
        {
            // A filter is appended only when its value is non-empty; with both values empty the
            // template gets an empty condition, and both named parameters are passed either way.
            StringBuilder sbWhere = new StringBuilder();
            if (!string.IsNullOrEmpty(lpnId))
            {
                sbWhere.Append(" AND A.LPN_ID = @LpnId ");
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                sbWhere.Append(" AND A.CASE_ID = @CaseId ");
            }
            string sql = string.Format(JALROTORSql.JALROTOR_SEARCH_RECEIPT_BY_LPN_CASE, sbWhere.ToString());
            var receipts = _repo.SqlQuery<ReceiptEditDTO>(sql, new { LpnId = lpnId, CaseId = caseId });

            // More than one distinct RECEIPT_ID means the pallet or case spans several receipts,
            // which is rejected; several rows for one receipt are allowed and the first row is
            // returned.
            if (receipts.Select(s => s.RECEIPT_ID).Distinct().Count() > 1) {
                throw  new BusinessException("托盘或箱号对应多个入库单,请检查");
            }

            // No match returns null. A known code is replaced by its dictionary description, while
            // an unknown code, such as a status absent from ReceiptStatus, is returned unchanged.
            var receipt = receipts.FirstOrDefault();
            if (receipt != null) {
                var receiptTypes = CommonMethod.GetSysCodeDictonary("ReceiptType", _unity);
                var receiptStatus = CommonMethod.GetSysCodeDictonary("ReceiptStatus", _unity);

                receipt.RECEIPT_TYPE_SC =
                    receiptTypes.ContainsKey(receipt.RECEIPT_TYPE_SC)
                        ? receiptTypes[receipt.RECEIPT_TYPE_SC]
                        : receipt.RECEIPT_TYPE_SC;


                receipt.RECEIPT_STATUS_SC =
                    receiptStatus.ContainsKey(receipt.RECEIPT_STATUS_SC)
                        ? receiptStatus[receipt.RECEIPT_STATUS_SC]
                        : receipt.RECEIPT_STATUS_SC;
            }

            return receipt;

        }

        /// <summary>
        /// Dolly业务处理
        /// </summary>
        public void DollyBusinessHandle (List<DollyBusinessHandleDTO> dollyDto) {
            // A null or empty list does nothing.
            if (dollyDto != null && dollyDto.Any()) {
                dollyDto.ForEach(f => {
                    // Fills a missing warehouse from the current warehouse config; this changes
                    // the caller's DTO objects before each one is serialized into its log entry.
                    f.WH_ID = string.IsNullOrEmpty(f.WH_ID) ? _whModel.WH_ID : f.WH_ID;
                    MessageTool.SaveEventLog("WMS", "Dolly业务处理消息", f.JsonSerializer(), LoginUser, SsID, LoginUser.TTID, LoginUser.UserID, null, null, _whModel);
                });
            }
        }

        /// <summary>
        /// 查询补货任务组数据
        /// </summary>
        public List<ReplenishmentTaskGroupDTO> SearchReplenishmentTaskGroupDatas(PageInfo page) {
            StringBuilder sbWhere = new StringBuilder();
            if (page != null)
            {
                // Turns the 1-based page into a row offset, so CurrentPage 3 with PageSize 20
                // gives LIMIT 40,20. A null page adds no limit and returns every group.
                sbWhere.AppendFormat(" LIMIT {0},{1}", (page.CurrentPage - 1) * page.PageSize, page.PageSize);
            }
            
            string sql = string.Format(JALROTORSql.JALROTOR_SEARCH_REP_TASK_GRP_LIST, sbWhere.ToString());
            var datas = _repo.SqlQuery<ReplenishmentTaskGroupDTO>(sql);
            return datas;
        }

        public void ReplenishmentTaskAssignByLocGroup(string locGrp)
        {
             // The lock is scoped by the name DollyRepAssign and the location group; SetWhId is
             // called before Lock(), and the using block disposes it.
             var lplock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DollyRepAssign", locGrp);

            using (lplock)
            {
                lplock.SetWhId(_whModel.WH_GID);
                lplock.Lock();

                // Every location in the group counts here, with no active or status filter, unlike
                // ShortPick. A group with no locations throws.
                var locations = _repo.GetByQuery<location>(q => q.LOC_GROUP == locGrp);
                if (!locations.Any())
                {
                    throw new BusinessException("未查询到货位组对应的补货信息");
                }
                var locs = locations.Select(s => s.LOC).ToList();
                string newStatus = ReplenishmentStatus.New.ToString();
                // Only New replenishments whose destination lies in the group move to Assign, and
                // they all share one timestamp and the current user.
                var replenishments = _repo.GetByQuery<replenishment>(q => q.REPLENISHMENT_STATUS_SC == newStatus && locs.Contains(q.TO_LOC));
                
                if (replenishments.Any())
                {
                    var nowDate = DateTime.Now;
                    replenishments.ForEach(f => {
                        f.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Assign.ToString();
                        f.ASSIGN_BY = LoginUser.UserID;
                        f.ASSIGN_DATE = nowDate;
                    });
                    
                    // Nothing is committed when no New replenishment matches, so a known group
                    // with nothing to assign returns without error.
                    UnitOfWork.Commit(true);
                }
            }
        }
        
        #endregion  

       

        /// <summary>
        /// 获取出库订单信息
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrderInfos(SearchParameters search, string sqlWhere)
        {
           
            BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();
            var result = baseInfoService.GetShippingOrdersByQuery(search, sqlWhere);
            //扩展字段解析
            CommonMethod.SetConvertDescription<ShippingOrderQueryDTO>(result, _unity, "_DESC");

            //处理订单状态：SO_UDF3 有值返回已指派，否则返回开放
            result.ForEach(n => {
                n.ORDER_STATUS_DESC = string.IsNullOrEmpty(n.SO_UDF3) ? "开放" : "已指派";
            });

            //单据排序：优先按照订单状态升序，再按照预计出库日期升序

            return result.OrderBy(n => n.ORDER_STATUS_DESC).ThenBy(n => n.REQUEST_SHIP_DATE).ToList();
        }

        //PDA同GROUP的订单，根据是否有开关分别展示
        public List<ShippingOrderQueryDTO> GetShippingOrderInfosForPickArea(SearchParameters search, string sqlWhere)
        {

            BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();

            // Adds the "no group" filter only when the caller supplied no SO_UDF6 condition of its
            // own; the item is added to the caller's SearchParameters, so a reused object keeps
            // it.
            if(search.QueryModel.Items.Any(n => n.Field == "SO_UDF6") == false)
                search.QueryModel.Items.Add(new ConditionItem("SO_UDF6", QueryMethod.In, new[] { null , "" })); //只查询没有GROUP的

            var result = baseInfoService.GetShippingOrdersByQuery(search, sqlWhere);
            //扩展字段解析
            CommonMethod.SetConvertDescription<ShippingOrderQueryDTO>(result, _unity, "_DESC");

            //处理订单状态：SO_UDF3 有值返回已指派，否则返回开放
            result.ForEach(n => {
                n.ORDER_STATUS_DESC = string.IsNullOrEmpty(n.SO_UDF3) ? "开放" : "已指派";
            });

           
            // With switch SYS-jalrotor-10003 on, each SO_UDF6 value keeps only its
            // earliest-shipping order; for example, orders A (3rd) and B (1st) in group G yield
            // just B, and the kept orders are then sorted by date. Under the default filter, null
            // and empty SO_UDF6 form two separate groups. With the switch off, every order is
            // returned, clustered by SO_UDF6.
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-jalrotor-10003"))
            {
                return result.GroupBy(n => n.SO_UDF6).Select(n => n.OrderBy(a => a.REQUEST_SHIP_DATE).First())
                    .OrderBy(n => n.REQUEST_SHIP_DATE).ToList();
            }
            else
            {
                return result.OrderBy(n => n.SO_UDF6).ThenBy(n => n.REQUEST_SHIP_DATE).ToList();
            }
        }

        /// <summary>
        /// 查询出库捡货任务信息
        /// </summary>
        public List<ShippingPickDetailQueryDTO> SearchPickInfos(SearchParameters search, List<string> groupFields, UserLisenseOption userLisenseOption , string packLevel = null , string extension=null)
        {
            BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();
            // The licence option is set on the resolved instance before the query so that it is in
            // place for GetShippingPickDetailListByQuery.
            baseInfoService.SetUserLisenseOption(userLisenseOption);

            var pidkInfos = baseInfoService.GetShippingPickDetailListByQuery(search, _whModel , packLevel);//捡货明细
            // An empty result returns at once, skipping both extensions and grouping.
            if (!pidkInfos.Any()) return pidkInfos;

            if (!string.IsNullOrEmpty(extension))
            {
                // The extension string decides which sku extensions the factory builds; each one
                // is called with the repository and the full pick list.
                List<IDTOExtension<sku>> extensions =
                    baseInfoService.GetExtensionFactory<sku>().CreateInstance<ShippingPickDetailQueryDTO>(extension);
                foreach (IDTOExtension<sku> item in extensions)
                {
                    item.Extend(_repo, pidkInfos);
                }
            }

            if (groupFields != null && groupFields.Any())
            {
                // Location groups are looked up after grouping, so they use the LOC of the grouped
                // rows; a LOC with no location record leaves PICK_UDF1 null.
                pidkInfos = baseInfoService.ToGroupByFieldIds(pidkInfos, groupFields);

                //货位组写入PICK_UDF1
                List<string> locs = pidkInfos.Select(n => n.LOC).Distinct().ToList();
                List<location> loctions = _repo.GetByIDs<location>(n => n.LOC, locs);

                pidkInfos.ForEach(item =>
                {
                    item.PICK_UDF1= loctions.FirstOrDefault(a => a.LOC == item.LOC)?.LOC_GROUP;
                });
            }

            return pidkInfos;
        }

        /// <summary>
        /// 查询出库备货任务信息
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> SearchStockupInfos(SearchParameters search, List<string> groupFields)
        {
            BaseInfoService baseInfoService = _unity.Resolve<BaseInfoService>();
            // Each returned row is cast explicitly to ShippingStockupDetailQueryDTO, which the
            // grouping helper and the SSD_UDF10 field need.
            var stockupInfos = baseInfoService.SearchShippingStockupDetails(search, false,true)
                .Select(s =>(ShippingStockupDetailQueryDTO)s).ToList();

            if (groupFields != null && groupFields.Any())
            {
                // Follows the same steps as the pick query, but writes the location group into
                // SSD_UDF10, which is null when the location is not found.
                stockupInfos = baseInfoService.ToGroupStockupDatasByFieldIds(stockupInfos, groupFields);
                //货位组写入SSD_UDF10
                List<string> locs = stockupInfos.Select(n => n.LOC).Distinct().ToList();
                List<location> loctions = _repo.GetByIDs<location>(n => n.LOC, locs);
                stockupInfos.ForEach(item =>
                {
                    item.SSD_UDF10 = loctions.FirstOrDefault(a => a.LOC == item.LOC)?.LOC_GROUP;
                });
            }

            return stockupInfos;
        }

        private string GetTaskType(string orderType)
        {
            // Reads SCD_UDF1 of the ShippingOrderType code that matches the order type; the result
            // is null when no code matches, and ShortPick passes that null on to
            // BuildKittingMessage.
            return _repo.Get<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && n.SYS_CODE == orderType)?.SCD_UDF1;
        }

        /// <summary>
        /// 短拣
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="loc"></param>
        /// <param name="locGroup"></param>
        /// <param name="kitting"></param>
        public void ShortPick(string orderId, string loc, string locGroup,string kitting,string pickArea)
        {
            // The lock is scoped by Pick, the order, and either loc or, when loc is empty,
            // locGroup, with the RetyThreeTimes condition; the warehouse GID is set before Lock().
            using (var qgplock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderId,
                    null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, (string.IsNullOrEmpty(loc) ? locGroup : loc)))
            {
                qgplock.SetWhId(CommonMethod.GetWhGid(_unity));
                qgplock.Lock();
                List<string> locs = new List<string>() ;
                // Without a loc, all active OK locations of the group are used. With a loc, it
                // must be active and OK or the call fails, and its own LOC_GROUP fills a missing
                // locGroup for the messages and errors below.
                if (string.IsNullOrEmpty(loc))
                {
                    locs = _repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup && n.IS_ACTIVE == "Y" && n.STATUS == "OK").Select(s => s.LOC).ToList();
                }
                else
                {
                    var locModel = _repo.Get<location>(n => n.LOC == loc && n.IS_ACTIVE == "Y" && n.STATUS == "OK");
                    if (locModel != null)
                    {
                        loc = locModel.LOC;
                    }
                    else
                    {
                        throw new BusinessException($"货位:{loc}在当前系统不存在");
                    }
                    if (string.IsNullOrEmpty(locGroup))
                    {
                        locGroup = locModel.LOC_GROUP;
                    }
                    locs.Add(loc);
                }

                // This list can only be empty in the group branch, when the group has no active OK
                // locations.
                if (!locs.Any())
                {
                    throw new BusinessException($"货位组{locGroup},没有对应的货位");
                }
                // Outstanding lines are those with STOCKUP_QTY above PICKED_QTY, so a line with 10
                // stocked and 10 picked is excluded. If nothing is outstanding, the group is
                // already done and this is reported as an error.
                var details = _repo.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == orderId && locs.Contains(q.LOC) && q.STOCKUP_QTY > q.PICKED_QTY);
                if (!details.Any())
                {
                    throw new BusinessException($"货位组{locGroup},备货完成");
                }
                foreach (var d in details)
                {
                    d.SSD_UDF3 = "缺货";
                }
                // The shortage mark is committed before the checks below, so it is already saved
                // if a later step throws.
                _unitofWork.Commit(true);
                // UDF1 tells the Dolly message whether any stock (INV_QTY > 0) is still on these
                // locations: Y if so, N if not.
                var isShortPick = _repo.GetQueryableByQuery<vinventory>(w => locs.Contains(w.LOC) && w.INV_QTY > 0).Any()==true?"Y": "N";
                DollyBusinessHandle(new List<DollyBusinessHandleDTO>()
                {
                    new DollyBusinessHandleDTO()
                    {
                        // TASK_ID joins the order, the group and SU with ^; for example, order SO1
                        // and group G1 give SO1^G1^SU.
                        TASK_TYPE="PB",
                        END_AREA=pickArea,
                        DOLLY_CODE=locGroup,
                        TASK_ID=orderId+"^"+ locGroup+"^"+"SU",
                        UDF1= isShortPick,
                    }
                });
                // Checks the whole order across all locations. When the only distinct SSD_UDF3
                // among outstanding lines is the shortage mark, every remaining line is short and
                // kitting messages are sent. Any unmarked line, including one with null, gives a
                // second distinct value and skips this step.
                var locGrpDetal = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.STOCKUP_QTY > n.PICKED_QTY).Select(n=>n.SSD_UDF3).Distinct().ToList();

                if (locGrpDetal.Count()==1 && locGrpDetal.First()== "缺货")
                {
                    var udf = _repo.GetByID<shipping_udf>(orderId);
                    // An existing SO_UDF2 is kept; kitting fills it only when it is empty.
                    if (string.IsNullOrEmpty(udf.SO_UDF2))
                    {
                        udf.SO_UDF2 = kitting;
                    }
                    var model = _repo.GetByID<shipping_order>(orderId);
                    var msgs=BuildKittingMessage(udf, GetTaskType(model.ORDER_TYPE_SC));
                    DollyBusinessHandle(msgs);
                }

                // The second commit saves the SO_UDF2 change made in the kitting branch.
                _unitofWork.Commit(true);
            }
        }
    }
}
