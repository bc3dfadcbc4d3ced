/*
 * Serves warehouse handling for pallets, cases, dollies, replenishment and picking on top of a
 * shared repository (_repo), unit of work (_unitofWork) and current-warehouse model (_whModel),
 * which must all be set before any method runs. Receipt lookup and replenishment-group paging fill
 * SQL templates with optional filter or LIMIT fragments. Replenishment assignment and short
 * picking each hold a named lock while they read rows, change their status and commit. ShortPick
 * then reports through DollyBusinessHandle, which records each message as an event log. If every
 * unfinished detail of the order ends up flagged, it also builds and logs kitting messages.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Customization.MiberaSpecial;
using SCM.WMS7.DTO.Customization.JALROTOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Implementation.Query;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Save;
using SCM.WMS7.DTO.Specification;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DataAccess;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.ApplicationService;
using SCM.WMS7.Service.Serialnbr;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {

        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        private NextNumGenService _nextNumberGenService;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

        private SCM.WMS7.Service.Inbound.InboundFunction _inboundFunction;

        private BaseInfoService _baseInfoService;
        private CacheLocInfo _cacheLocInfo;
        private AllocationProcessor _allocationProc;
        private Model.Models.vinventory _inv;
        private InvInfoService _invInfoService;

        /// <summary>
        /// Filled on the first read of LoginUser and reused for the rest of this instance's life.
        /// </summary>
        DTO_LOGIN_USER_INFO _user = null;
        DTO_LOGIN_USER_INFO LoginUser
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

        /// <summary>
        /// Filled on the first read of SsID and reused afterwards, like _user.
        /// </summary>
        string _ssid = null;
        string SsID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => _unitofWork;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        private StockupProcessor _stockupProc;

        private ReceiptService _serviceReceipt;

        private InboundInfoService _inboundservice;
        private SkuPackService _skuPackService;
        private InboundCommonMethod _incommonmethod;
        private OutboundInfoService _outboundInfoService;
        private OutboundCommonMethod _outboundCommonMethod;
        private OutboundFunction _outboundFunction;

        #region 公共方法

        /// <summary>
        /// 根据lpnId、caseId查询入库单
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public ReceiptEditDTO SearchReceiptDataByLpnCase(string lpnId, string caseId)
        {
            // Each non-empty argument adds one filter. For example, lpnId "P1" with an empty
            // caseId gives "AND A.LPN_ID = @LpnId". With both empty, the template runs unfiltered.
            // Both parameters are always passed, even when the SQL does not use them.
            StringBuilder where = new StringBuilder();
            if (!string.IsNullOrEmpty(lpnId) )
            {
                where.Append("AND A.LPN_ID = @LpnId");
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                where.Append(" AND A.CASE_ID = @CaseId");
            }

            var strSql = string.Format(JALROTORSql.JALROTOR_SEARCH_RECEIPT_BY_LPN_CASE, where.ToString());
            var datas = _repo.SqlQuery<ReceiptEditDTO>(strSql, new { LpnId = lpnId, CaseId = caseId });

            // Several rows of the same receipt are allowed. Rows spanning two or more distinct
            // RECEIPT_IDs are rejected, so the single model returned is unambiguous.
            if (datas.Select(s => s.RECEIPT_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("托盘或箱号对应多个入库单,请检查");
            }

            var model = datas.FirstOrDefault();
            if (model != null)
            {
                // Replaces the type and status codes with their sys-code dictionary values. A code
                // missing from a dictionary is left as the raw code.
                var sysReceiptTypeDic = CommonMethod.GetSysCodeDictonary(SysCodeTypeDictionary.ReceiptType.ToString(), _unity);
                var sysReceiptStatusDic = CommonMethod.GetSysCodeDictonary(SysCodeTypeDictionary.ReceiptStatus.ToString(), _unity);
                model.RECEIPT_TYPE_SC = sysReceiptTypeDic.ContainsKey(model.RECEIPT_TYPE_SC) ? sysReceiptTypeDic[model.RECEIPT_TYPE_SC] : model.RECEIPT_TYPE_SC;
                model.RECEIPT_STATUS_SC = sysReceiptStatusDic.ContainsKey(model.RECEIPT_STATUS_SC) ? sysReceiptStatusDic[model.RECEIPT_STATUS_SC] : model.RECEIPT_STATUS_SC;
            }
            return model;
        }


        /// <summary>
        /// Dolly业务处理消息
        /// </summary>
        /// <param name="dollyDto"></param>
        public void DollyBusinessHandle(List<DollyBusinessHandleDTO> dollyDto)
        {
            // A null or empty list logs nothing.
            if (dollyDto == null || !dollyDto.Any())
            {
                return;
            }
            dollyDto.ForEach(f =>
            {
                // Fills a missing WH_ID with the current warehouse on the caller's own objects,
                // before serialization, so the logged JSON carries it.
                f.WH_ID = string.IsNullOrEmpty(f.WH_ID) ? _whModel.WH_ID : f.WH_ID;
                MessageTool.SaveEventLog("WMS", "Dolly业务处理消息", JsonConvert.JsonSerializer(f, false), LoginUser, SsID, LoginUser.TTID, LoginUser.UserID, null, null, _whModel);
            });
        }

        /// <summary>
        /// 查询补货任务组
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<ReplenishmentTaskGroupDTO> SearchReplenishmentTaskGroupDatas(PageInfo page)
        {
            StringBuilder where = new StringBuilder();
            // Converts the 1-based page to a MySQL-style offset. For example, CurrentPage 3 with
            // PageSize 20 gives " LIMIT 40,20". A null page adds nothing and returns every row.
            if (page != null)
            {
                where.AppendFormat(" LIMIT {0},{1}", (page.CurrentPage - 1) * page.PageSize, page.PageSize);
            }
            var strSql = string.Format(JALROTORSql.JALROTOR_SEARCH_REP_TASK_GRP_LIST, where.ToString());
            var datas = _repo.SqlQuery<ReplenishmentTaskGroupDTO>(strSql);
            return datas;
        }


        /// <summary>
        /// 领取货位组对应的补货任务
        /// </summary>
        /// <param name="locGrp"></param>
        public void ReplenishmentTaskAssignByLocGroup(string locGrp)
        {
            // The lock is keyed by the location group within the warehouse, so two assignments for
            // the same group run one after another. The using block releases the lock after the
            // commit.
            using (var qgplock = QuantumLockManagerProxy.GetQuantumLockManager(QuantumLockType.DollyRepAssign.ToString(), locGrp))
            {
                qgplock.SetWhId(_whModel.WH_GID);
                qgplock.Lock();
                var locModels = _repo.GetByQuery<location>(q => q.LOC_GROUP == locGrp);
                // A group with no location rows at all is an error, not an empty assignment.
                if (!locModels.Any())
                {
                    throw new BusinessException("未查询到货位组对应的补货信息");
                }
                var locs = locModels.Select(s => s.LOC).ToList();
                var newStatus = ReplenishmentStatus.New.ToString();
                // Only replenishments still in New whose TO_LOC lies in the group are taken.
                // Already assigned ones are left with their current assignee.
                var models = _repo.GetByQuery<replenishment>(q => q.REPLENISHMENT_STATUS_SC == newStatus && locs.Contains(q.TO_LOC));
                if (models.Any())
                {
                    // One timestamp is shared by every task assigned in this call.
                    var nowDate = DateTime.Now;
                    models.ForEach(f =>
                    {
                        f.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Assign.ToString();
                        f.ASSIGN_BY = LoginUser.UserID;
                        f.ASSIGN_DATE = nowDate;
                    });
                    // Runs only when something changed. An empty match leaves the database
                    // untouched without raising an error.
                    _unitofWork.Commit(true);
                }
            }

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
            // Locks per order for picking and retries three times. The extra key is the single
            // location if given, otherwise the group, so short picks on different groups of one
            // order do not block each other.
            using (var qgplock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderId,
                    null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, (string.IsNullOrEmpty(loc) ? locGroup : loc)))
            {
                qgplock.SetWhId(CommonMethod.GetWhGid(_unity));
                qgplock.Lock();
                List<string> locs = new List<string>() ;
                // Without a location, the candidates are all active, OK-status locations of the
                // group. With one, it must be active and OK, and it supplies the group when
                // locGroup is empty.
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

                // Reached with an empty list only when the group has no active, OK locations.
                if (!locs.Any())
                {
                    throw new BusinessException($"货位组{locGroup},没有对应的货位");
                }
                // Only lines with quantity still left to pick (STOCKUP_QTY > PICKED_QTY) are
                // marked. If none remain, the group counts as fully stocked up and an error is
                // raised.
                var details = _repo.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == orderId && locs.Contains(q.LOC) && q.STOCKUP_QTY > q.PICKED_QTY);
                if (!details.Any())
                {
                    throw new BusinessException($"货位组{locGroup},备货完成");
                }
                foreach (var d in details)
                {
                    d.SSD_UDF3 = "缺货";
                }
                // Commits the flags first so that the order-wide query below sees them.
                _unitofWork.Commit(true);
                // "Y" when any of these locations still hold positive inventory, otherwise "N". It
                // is sent to the dolly as UDF1.
                var isShortPick = _repo.GetQueryableByQuery<vinventory>(w => locs.Contains(w.LOC) && w.INV_QTY > 0).Any()==true?"Y": "N";
                DollyBusinessHandle(new List<DollyBusinessHandleDTO>()
                {
                    new DollyBusinessHandleDTO()
                    {
                        // The task id joins order, group and "SU" with carets. For example, order
                        // "SO1" with group "G1" gives "SO1^G1^SU".
                        TASK_TYPE="PB",
                        END_AREA=pickArea,
                        DOLLY_CODE=locGroup,
                        TASK_ID=orderId+"^"+ locGroup+"^"+"SU",
                        UDF1= isShortPick,
                    }
                });
                // Collects the distinct flag values over every unfinished line of the whole order,
                // not just this group.
                var locGrpDetal = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.STOCKUP_QTY > n.PICKED_QTY).Select(n=>n.SSD_UDF3).Distinct().ToList();

                // Kitting messages go out only when the single remaining value is the short-pick
                // flag. For example, {"缺货"} triggers them, while {"缺货", null} does not, because
                // some unfinished line is still unflagged.
                if (locGrpDetal.Count()==1 && locGrpDetal.First()== "缺货")
                {
                    var udf = _repo.GetByID<shipping_udf>(orderId);
                    // An existing SO_UDF2 is kept. The kitting argument fills it only when it is
                    // blank.
                    if (string.IsNullOrEmpty(udf.SO_UDF2))
                    {
                        udf.SO_UDF2 = kitting;
                    }
                    var model = _repo.GetByID<shipping_order>(orderId);
                    var msgs=BuildKittingMessage(udf, GetTaskType(model.ORDER_TYPE_SC));
                    DollyBusinessHandle(msgs);
                }
               
                // Persists the SO_UDF2 change made for the kitting case.
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// Looks up the ShippingOrderType sys code matching the order type and returns its
        /// SCD_UDF1. Returns null when no such code exists.
        /// </summary>
        private string GetTaskType(string orderType)
        {
            return _repo.Get<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && n.SYS_CODE == orderType)?.SCD_UDF1;
        }

        #endregion


    }
}
