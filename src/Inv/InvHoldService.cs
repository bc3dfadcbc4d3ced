/*
 * Builds, checks and runs inventory holds and releases for warehouse stock. Stock rows
 * (vinventory) are read with the user's owner authority added and turned into InvHoldEditDTO rows
 * by BuildEdit. A requested total is split across those rows through a shared ref remainder, and
 * the rows are handed to InvInfoService.ExecuteHold. Releases by external order go through
 * InvHoldServiceNew. The repository, unit of work and login user are resolved once in the
 * constructor, and GenerateProcessData reads the identity and owner/SKU filter that SetIdentity
 * and SetOwnerSku leave in fields, so those setters must be called first.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Instance state (createMode, identity, owner/SKU filter) stays on the object across calls, so
    /// values set for one operation carry into the next on the same instance.
    /// </summary>
    public class InvHoldService : BaseService, IInvHoldService
    {
        IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _unitofWork;
        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// Every query and write in this class goes through this repository; the unit of work above
        /// is committed only by SaveInvHoldDetail.
        /// </summary>
        CrudRepositoryBase _repo;

        /// <summary>
        /// Captured once at construction; HOLD_BY and UNHOLD_BY on every built row come from this
        /// user, not from whoever is logged in when the build runs.
        /// </summary>
        DTO_LOGIN_USER_INFO user;
        string userSessionID;

        #region client parameter


        /// <summary>
        /// Copied onto every row BuildHoldEdit and BuildUnHoldEdit create; it stays null unless the
        /// caller sets it before building.
        /// </summary>
        public string _createMode { get; set; }
        #endregion
        public bool isOms = false;
        private string identity;
        /// <summary>
        /// Null or empty owner or SKU means that filter is skipped in GetNeedHoldInvsByReason.
        /// </summary>
        private string ownerId;
        private string skuId;

        public InvHoldService(IWmsWorkContext unity) : base()
        {
            _unity = unity;
            // InitUnity must run before any method touches _repo or _unitofWork.
            InitUnity();

            user = UserContext.GetLoginUser();
            userSessionID = UserContext.GetUserSessionID();

        }




        /// <summary>
        /// 获取Hold列表数据
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <param name="operateType">Hold or UnHold</param>
        /// <returns></returns>
        public List<vinventory> GetInvHoldDatas(SearchParameters searchParameters, string operateType)
        {
            // Conditions are appended to the caller's own QueryModel.Items, so the passed
            // SearchParameters is changed in place.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, new string[] { "OWNER" }));
            // Only the exact, case-sensitive string "Hold" selects free stock; any other value
            // lists rows that still have HOLD_QTY above zero for release.
            if (operateType == "Hold")
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            }
            else
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "HOLD_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            }

            var datas = _repo.GetByPage<vinventory>(searchParameters).ToList();

            return datas;
        }



        /// <summary>
        /// oddQty is the remaining quantity still to place; callers pass the same variable for each
        /// row in turn so a total is spread across rows. Same "Hold" rule as above picks the
        /// builder.
        /// </summary>
        public InvHoldEditDTO BuildEdit(string operateType, decimal qty, vinventory inventory, ref decimal oddQty, string holdreasonsc, string holdreasondescr)
        {
            if (operateType == "Hold")
            {
                return BuildHoldEdit(qty, inventory, holdreasonsc, holdreasondescr, ref oddQty);
            }
            else
            {
                return BuildUnHoldEdit(qty, inventory, ref oddQty);
            }
        }

        /// <summary>
        /// Amount held per row: qty of zero means the row's whole available quantity and oddQty is
        /// left untouched; any other qty only switches to remainder mode, where the amount comes
        /// from oddQty. Example: oddQty 25 over rows with 10, 10 and 10 available holds 10 (15
        /// left), 10 (5 left), then 5 (0 left); any later row gets 0.
        /// </summary>
        private InvHoldEditDTO BuildHoldEdit(decimal qty, vinventory inventory, string holdreasonsc, string holdreasondescr, ref decimal oddQty)
        {
            InvHoldEditDTO holdDeitDto = new InvHoldEditDTO();
            holdDeitDto = WmsAutoMapper.Mapper.Map<vinventory, InvHoldEditDTO>(inventory, holdDeitDto);

            holdDeitDto.HOLD_REASON_DESCR = holdreasondescr;
            holdDeitDto.HOLD_REASON_SC = holdreasonsc;
            holdDeitDto.HOLD_BY = user.UserID;
            holdDeitDto.HOLD_DATE = DateTime.Now;
            holdDeitDto.CREATE_MODE = _createMode;

            decimal sku_qty = inventory.AVAILABLE_QTY.GetDecValue();

            if (qty == 0)
            {
                holdDeitDto.HOLD_QTY = sku_qty;
            }
            else
            {
                // Strictly greater: when oddQty equals the row's quantity the else branch holds it
                // all and sets oddQty to 0.
                if (oddQty > sku_qty)
                {
                    holdDeitDto.HOLD_QTY = sku_qty;
                    oddQty = oddQty - sku_qty;
                }
                else
                {
                    holdDeitDto.HOLD_QTY = oddQty;
                    oddQty = 0;
                }
            }



            return holdDeitDto;
        }

        /// <summary>
        /// Mirror of BuildHoldEdit, but the quantity source is the row's HOLD_QTY and the result
        /// goes to UNHOLD_QTY; hold reason fields are not set here.
        /// </summary>
        private InvHoldEditDTO BuildUnHoldEdit(decimal qty, vinventory inventory, ref decimal oddQty)
        {
            InvHoldEditDTO holdDeitDto = new InvHoldEditDTO();
            holdDeitDto = WmsAutoMapper.Mapper.Map<vinventory, InvHoldEditDTO>(inventory, holdDeitDto);

            holdDeitDto.UNHOLD_BY = user.UserID;
            holdDeitDto.UNHOLD_DATE = DateTime.Now;
            holdDeitDto.CREATE_MODE = _createMode;

            decimal sku_qty = CommonMethod.GetDecValue(inventory.HOLD_QTY);

            if (qty == 0)
            {
                holdDeitDto.UNHOLD_QTY = sku_qty;
            }
            else
            {
                if (oddQty > sku_qty)
                {
                    holdDeitDto.UNHOLD_QTY = sku_qty;
                    oddQty = oddQty - sku_qty;
                }
                else
                {
                    holdDeitDto.UNHOLD_QTY = oddQty;
                    oddQty = 0;
                }
            }

            return holdDeitDto;
        }


        /// <summary>
        /// Folds sync results into one message. Order: no "N" at all gives success; any "Y"
        /// together with failures gives a success flag with counts; otherwise the first result's
        /// error; an empty list gives a failure naming the model.
        /// </summary>
        private SimpleJsonData BuildResult(List<SyncResult> syncResults, string modelName, bool includeId = false)
        {
            if (syncResults.Count > 0)
            {
                // Results whose IS_OK is neither "Y" nor "N" do not block this success branch.
                if (syncResults.FirstOrDefault(s => s.IS_OK == "N") == null)
                {
                    return new SimpleJsonData() { Flag = true, Msg = modelName + " " + C.R("成功") };
                }
            }

            if (syncResults.Count > 0)
            {
                if (syncResults.FirstOrDefault(s => s.IS_OK == "Y") != null)
                {
                    // Counts skip results with an empty DATA_LINE_ID, while the reason text below
                    // takes every failed result. Example: Y, N, N with line ids gives 1 success, 2
                    // failures and the distinct error texts joined by semicolons.
                    var success = syncResults.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                    var fail = syncResults.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
                    var reason = string.Join(";", syncResults.Where(w => w.IS_OK == "N").ToList().Select(s => s.ERROR_MSG).Distinct().ToArray());

                    string msg = string.Format(C.R("Inv_000139"), modelName, success.Count, fail.Count, reason);
                    if (includeId)
                    {
                        // Appends the distinct non-empty DATA_IDs of the counted failures in
                        // brackets.
                        msg += $"[{string.Join(",", fail.Where(n => !string.IsNullOrEmpty(n.DATA_ID)).Select(n => n.DATA_ID).Distinct())}]";
                    }
                    return new SimpleJsonData() { Flag = true, Msg = msg };
                }
            }
            string jivtake = string.Empty;

            if (syncResults.Count > 0)
            {
                // Reached when nothing is "Y"; the message is taken from the first result in the
                // list.
                jivtake = syncResults[0].ERROR_MSG;

                return new SimpleJsonData() { Flag = false, Msg = jivtake };

            }

            return new SimpleJsonData() { Flag = false, Msg = modelName + C.R("Inbound_000183") };
        }



        /// <summary>
        /// 检索库存
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<v_inv_hold> Search(SearchParameters seachParameters)
        {
            // Unlike GetInvHoldDatas, no owner authority condition is added here; the caller's
            // parameters are used as given.
            var list = _repo.GetByPage<v_inv_hold>(seachParameters).ToList();
            return list;
        }

        /// <summary>
        /// 保存Hold/UnHold单明细
        /// </summary>
        /// <param name="invHoldDetailDto"></param>
        /// <param name="isAutoCommit"></param>
        public void SaveInvHoldDetail(InvHoldDetailEditDTO invHoldDetailDto, bool isAutoCommit = true)
        {
            var existingModels = _repo.GetByQuery<inv_hold_detail>(p => p.HOLD_ID == invHoldDetailDto.HOLD_ID);

            ///获取行号
            if (existingModels == null || existingModels.Count == 0)
            {
                invHoldDetailDto.LINE_ID = 1;
            }
            else
            {
                invHoldDetailDto.LINE_ID = existingModels.Max(xx => xx.LINE_ID).Value + 1;
            }

            var modelToChange = existingModels.FirstOrDefault(p => p.HOLD_ID == invHoldDetailDto.HOLD_ID && p.LINE_ID == invHoldDetailDto.LINE_ID);
            if (modelToChange == null)
            {
                modelToChange = new inv_hold_detail();
                WmsAutoMapper.Mapper.Map(invHoldDetailDto, modelToChange);
                // Fill and null conversion run after mapping so they act on the mapped values.
                AutoFillModelData(modelToChange);
                modelToChange.ConvertNULL(true);
                _repo.Insert(modelToChange);
            }
            else
            {
                WmsAutoMapper.Mapper.Map(invHoldDetailDto, modelToChange);
                AutoFillModelData(modelToChange);
                modelToChange.ConvertNULL(true);
                _repo.Update(modelToChange);
            }

            // Passing false lets a caller save several details and commit them together through
            // the same unit of work.
            if (isAutoCommit)
            {
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 根据收货历史记录表OR调拨历史记录表创建入库HOLD
        /// </summary>
        /// <param name="history">入库-收货历史记录表OR调拨历史记录表</param>
        /// <param name="holdreasonsc">hold原因</param>
        /// <param name="holdreasondescr">hold原因</param>
        /// <param name="holdIdentity">单号，填写传入值</param>
        /// <param name="createMode">单据来源（默认为FromSystem，如果调用方已知道，请传入）</param>
        /// <returns></returns>
        public InvHoldEditDTO BuildInvHold(receipt_detail_history history, string holdreasonsc, string holdreasondescr, string holdIdentity, string createMode = "FromSystem")
        {
            InvHoldEditDTO holdDeitDto = new InvHoldEditDTO();
            // The row starts from the receipt history record and holds its full received quantity;
            // nothing is saved here.
            holdDeitDto = WmsAutoMapper.Mapper.Map<receipt_detail_history, InvHoldEditDTO>(history, holdDeitDto);

            holdDeitDto.HOLD_BY = user.UserID;
            holdDeitDto.HOLD_DATE = DateTime.Now;
            holdDeitDto.CREATE_MODE = createMode;
            holdDeitDto.HOLD_QTY = history.RECEIVED_QTY;
            // HOLD_QTY keeps a null received quantity, while AVAILABLE_QTY gets 0 for it.
            holdDeitDto.AVAILABLE_QTY = history.RECEIVED_QTY.GetValueOrDefault();
            holdDeitDto.HOLD_STATUS_SC = 10;
            holdDeitDto.IS_EDI_SYNC_FLG = "N";
            holdDeitDto.HOLD_IDENTITY = holdIdentity;

            return holdDeitDto;
        }

        /// <summary>
        /// hold库存: the holds are saved and the stock held through InvInfoService.ExecuteHold (the
        /// standard hold); the first failed hold is raised.
        /// </summary>
        public void Hold(List<InvHoldEditDTO> processData)
        {
            // Only the first failed result is raised; the results of the other rows are not
            // returned to the caller.
            var failed = _unity.Resolve<InvInfoService>().ExecuteHold(processData).FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }

        /// <summary>
        /// Holds the given stock (Hold); the lot attributes passed along are those of the held
        /// stock, which the hold rows already carry by LOT.
        /// </summary>
        public void ExecuteHold(List<InvHoldEditDTO> holds, List<lot_attribute> lotAttributes = null)
        {
            Hold(holds);
        }

        /// <summary>
        /// 按外部单号解冻: the holds still holding stock that were made for the external order
        /// (EXTERNAL_ORDER_ID; only the given EXTERNAL_LINE_IDs when set) are released in full and
        /// saved (InvHoldServiceNew.BatchExecuteInvUnHold); the first failed release is raised.
        /// </summary>
        public void CancelHoldByExt(string extOrderId, List<decimal?> lineIds = null)
        {
            // Only holds that still hold stock (HOLD_QTY above zero) for the order are released.
            var holds = _repo.GetByQuery<inv_hold>(n => n.EXTERNAL_ORDER_ID == extOrderId && n.HOLD_QTY > 0);
            if (lineIds != null)
            {
                // Null lineIds means every line of the order; an empty list matches nothing and
                // the method returns without error.
                holds = holds.Where(n => lineIds.Contains(n.EXTERNAL_LINE_ID)).ToList();
            }
            if (holds.Count == 0)
            {
                return;
            }
            var holdService = _unity.Resolve<SCM.WMS7.Service.Inv.InvHoldServiceNew>();
            // InvHoldServiceNew is told the hold ids first, then releases them in one batch.
            holdService.SetInvHolds(holds.Select(n => n.HOLD_ID).ToList());
            var failed = holdService.BatchExecuteInvUnHold().FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
        }

        public void SetIdentity(string identity)
        {
            this.identity = identity;
        }

        /// <summary>
        /// Values stay on the instance until set again and scope later GetNeedHoldInvsByReason and
        /// GenerateProcessData calls.
        /// </summary>
        public void SetOwnerSku(string ownerId, string skuId)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        /// <summary>
        /// 获取需要hold的库存: the stock of the owner/SKU set by SetOwnerSku (any when unset) with a free quantity, less the rows (LOT/LOC/LPN_ID/CASE_ID) a hold of this reason still holds.
        /// </summary>
        public List<vinventory> GetNeedHoldInvsByReason(string reason)
        {
            // Only rows with free quantity are candidates.
            var invs = _repo.GetByQuery<vinventory>(n => (string.IsNullOrEmpty(ownerId) || n.OWNER_ID == ownerId) && (string.IsNullOrEmpty(skuId) || n.SKU_ID == skuId) && n.AVAILABLE_QTY > 0);
            var held = _repo.GetByQuery<inv_hold>(n => n.HOLD_REASON_SC == reason && n.HOLD_QTY > 0 && (string.IsNullOrEmpty(ownerId) || n.OWNER_ID == ownerId) && (string.IsNullOrEmpty(skuId) || n.SKU_ID == skuId))
                .Select(n => (n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)).ToHashSet();
            // A row is dropped only when all four parts match an active hold of this reason; holds
            // of other reasons do not exclude it.
            return invs.Where(n => !held.Contains((n.LOT, n.LOC, n.LPN_ID, n.CASE_ID))).ToList();
        }

        /// <summary>
        /// 生成需要HOLD库存的数据: the stock GetNeedHoldInvsByReason gives, narrowed by the lot-attribute filter (checked complete when isOnlyLotFilter), one hold of the reason per row
        /// (its whole QTY when isInvQty, else its free quantity), stamped with the identity set by SetIdentity.
        /// </summary>
        public List<InvHoldEditDTO> GenerateProcessData(string reason, QueryModel filter, bool isOnlyLotFilter = false, bool isInvQty = false, string reasonDesc = null)
        {
            if (isOnlyLotFilter)
            {
                // Checked before any query, so a filter missing a lot attribute fails without
                // reading stock.
                CheckLotFilterExist(filter);
            }
            var invs = GetNeedHoldInvsByReason(reason);
            if (filter != null)
            {
                // The dynamic filter is applied in memory to the already loaded candidates, not in
                // the database query.
                invs = invs.AsQueryable().Where(filter).ToList();
            }
            // Throws when nothing remains, so callers never receive an empty list.
            CheckInv(invs);
            // With qty 0 BuildHoldEdit takes each row's whole available quantity and never reads
            // or changes this remainder.
            decimal oddQty = 0;
            return invs.Select(n =>
            {
                var hold = BuildEdit("Hold", 0, n, ref oddQty, reason, reasonDesc);
                if (isInvQty)
                    hold.HOLD_QTY = n.QTY;
                hold.HOLD_IDENTITY = identity;
                return hold;
            }).ToList();
        }



        /// <summary>
        /// 检查库存对象
        /// </summary>
        /// <param name="vinvs"></param>
        void CheckInv(List<vinventory> vinvs)
        {
            if (vinvs.IsEmpty())
            {
                throw new BusinessException(C.R("未获取到库存信息"));
            }
        }

        /// <summary>
        /// 检查批次属性条件
        /// </summary>
        /// <param name="lotFilter"></param>
        void CheckLotFilterExist(QueryModel lotFilter)
        {
            // Null filter or one with no items is rejected before the property comparison.
            if (lotFilter == null || lotFilter.Items.IsEmpty())
            {
                throw new BusinessException(C.R("批次约束参数不能为空"));
            }

            var listPorps = typeof(LotAttributeDTO).GetPropertyInfosFromCache()
                .Select(s => s.Name).ToList();

            // Every LotAttributeDTO property name must appear as a condition field; names are
            // compared case-sensitively, and extra fields are allowed.
            var notfindProps = listPorps
                 .Except(lotFilter.Items.Select(s => s.Field).ToList()).ToList();


            if (notfindProps.IsEmpty()) return;
            throw new BusinessException(string.Format(C.R("批次属性字段:[{0}],不存在"), string.Join(",", notfindProps)));

        }

        /// <summary>
        /// 生成滞留日期查询语句
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ConditionItem> BuildHoldDaysParameter(SearchParameters searchParameters)
        {
            //1.滞留日期为空时,直接忽略
            if (searchParameters.QueryModel == null || searchParameters.QueryModel.Items.IsEmpty())
            {
                return new List<ConditionItem>();
            }

            //2.滞留日期
            var ages = searchParameters.QueryModel.Items.FirstOrDefault(a => a.Field == "HOLD_DAYS");
            if (ages == null)
            {
                return new List<ConditionItem>();
            }
            //3.计算起始日期

            var today = DateTime.Today;
            // Converts a day count into one calendar day. Example: today the 10th and HOLD_DAYS 3
            // give basetime the 7th 00:00:00 and endtime the 7th 23:59:59.
            var basetime = today.AddDays((Convert.ToInt32(ages.Value) * -1));
            var endtime = today.AddDays((Convert.ToInt32(ages.Value) * -1) + 1)
                .AddSeconds(-1);

            //构造非时间查询的情况
            List<ConditionItem> items;
            switch (ages.Method)
            {
                // Equal: created during that day, the 7th in the example.
                case QueryMethod.Equal:// 天数=>  =  时间范围
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem("CREATED_DATE",QueryMethod.GreaterThanOrEqual,basetime),
                        new ConditionItem("CREATED_DATE",QueryMethod.LessThanOrEqual,endtime)
                    }; break;

                // NotEqual: both items share an OrGroup, so a date before the 7th or after the
                // 7th's end matches.
                case QueryMethod.NotEqual:// 天数<>  =>  NOT 时间范围
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem(){Field="CREATED_DATE",Method=QueryMethod.LessThan, Value=basetime,OrGroup="CREATED_DATE" },
                        new ConditionItem(){Field="CREATED_DATE",Method=QueryMethod.GreaterThan, Value=endtime,OrGroup="CREATED_DATE" }
                    }; break;

                // More days than the value means created before the start of that day.
                case QueryMethod.GreaterThan:
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem("CREATED_DATE",QueryMethod.LessThan,basetime)
                    }; break;
                // Fewer days means created after the end of that day.
                case QueryMethod.LessThan:
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem("CREATED_DATE",QueryMethod.GreaterThan,endtime),
                    }; break;
                // At most that many days means created on or after the start of that day.
                case QueryMethod.LessThanOrEqual:
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem("CREATED_DATE",QueryMethod.GreaterThanOrEqual,basetime),
                    }; break;
                // At least that many days means created on or before the end of that day.
                case QueryMethod.GreaterThanOrEqual:
                    items = new List<ConditionItem>()
                    {
                        new ConditionItem("CREATED_DATE",QueryMethod.LessThanOrEqual,endtime),
                    }; break;
                // Other methods, such as Like, raise an error naming the method.
                default: throw new BusinessException(string.Format("{0}:[{1}]", C.R("暂不支持该查询类型"), ages.Method));// 不支持的情况
            }
            return items;
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // Called from the constructor before the login user is read; all three come from the
            // injected work context.
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
        }
    }
}
