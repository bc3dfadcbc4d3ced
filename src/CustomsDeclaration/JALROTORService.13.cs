/*
 * Serves warehouse screens for shipping dashboards, splitting pallets and cases, and manual
 * shipping orders. Read-only reports run raw SQL through the unit of work's DataContext. Other
 * reads go through the inherited repository. Methods that change stock or orders build edit DTOs,
 * then write them inside a ReadCommitted transaction: first the unit-of-work commit, then the
 * database transaction commit. On failure they reset the unit of work before rolling back.
 * CreateShippingOrder chains owner, customer and flow lookups, GetShippingorderEditDTO and the
 * process-list builders. GetInvByLpnOrCase adds scanned stock to an existing order, then allocates
 * and picks it.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.LogHelper;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Common.Tools.Helpers;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// Unit of work whose DataContext runs the raw SQL reports and opens the database
        /// transactions used by SplitLpn, GetInvByLpnOrCase and CreateShippingOrder.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        #region 发货运营日报
        /// <summary>
        /// Returns pick detail rows for orders in status 25 or 30, each with the time between its
        /// creation and the requested ship date, plus a flag for urgent rows. Rows are sorted by
        /// that time in seconds.
        /// </summary>
        public List<ShippingPickReDto> GetShippingPickData()
        {
            // The column aliases match the ShippingPickDto property names so that SqlQuery can map
            // each row. Picked quantity is floored to a whole number, and the order's
            // REQUEST_SHIP_DATE arrives in the SHIP_LAST_DATE text field.
            string strsql = $@"SELECT spd.CREATED_DATE as CREATE_DATE,spd.SHIPPING_ORDER_ID as SHIPPING_ORDER_ID,spd.SKU_ID as SKU_ID,spd.SKU_NAME as SKU_NAME,
FLOOR(spd.PICKED_QTY) as PICKED_QTY,spd.PICK_UDF3 as PICK_UDF3,su.SO_UDF1 as SO_UDF1,so.REQUEST_SHIP_DATE as SHIP_LAST_DATE
from shipping_pick_detail spd
JOIN shipping_order so ON so.SHIPPING_ORDER_ID = spd.SHIPPING_ORDER_ID 
JOIN shipping_udf su ON so.SHIPPING_ORDER_ID = su.SHIPPING_ORDER_ID 
where spd.ORDER_STATUS_SC in (25,30)";
            // The per-row loop below rewrites SHIP_LAST_DATE from a date into a duration string
            // and fills TotalSeconds and FLAG, which drive the sort order and the highlight.
            List<ShippingPickDto> obj = _unitofWork.DataContext.Database.SqlQuery<ShippingPickDto>(strsql).ToList();
            if (obj.Any())
            {
                foreach (var item in obj)
                {
                    // A missing ship date shows as 00:00:00 with zero seconds and is flagged, so
                    // it sorts near the top. Only rows with a negative TotalSeconds sort before
                    // it.
                    if (string.IsNullOrEmpty(item.SHIP_LAST_DATE))
                    {
                        item.SHIP_LAST_DATE = "00:00:00";
                        item.TotalSeconds = 0;
                        item.FLAG = true;
                    }
                    else if (item.SHIP_LAST_DATE == "0001/1/1 0:00:00" || item.SHIP_LAST_DATE == "0001/1/1 0:00:01")
                    {
                        // For these two minimum-date strings the span is hugely negative. Math.Abs
                        // turns it into a large positive hour count, shown as "hours:00:00" with
                        // the minutes and seconds dropped. These rows are not flagged, and their
                        // large TotalSeconds places them at the end of the list.
                        var s = Convert.ToDateTime(item.SHIP_LAST_DATE) - (item.CREATE_DATE);
                        int hours = Math.Abs(s.Days * 24 + s.Hours);
                        item.SHIP_LAST_DATE = hours + ":00:00";
                        item.TotalSeconds = Math.Abs(s.TotalSeconds);
                        item.FLAG = false;
                    }
                    else
                    {
                        var s = Convert.ToDateTime(item.SHIP_LAST_DATE) - (item.CREATE_DATE);
                        // Whole days are folded into the hour count, so hours can go past 24. For
                        // example, a span of 1 day, 3 hours, 5 minutes and 9 seconds gives 27, 5
                        // and 9.
                        int hours = s.Days * 24 + s.Hours;
                        int minutes = s.Minutes;
                        int second = s.Seconds;
                        // TimeSpan components share the span's sign, so any negative part means
                        // the ship date falls before the creation time. Such rows show 00:00:00
                        // but keep their negative TotalSeconds, which sorts them ahead of every
                        // other row, and they are flagged.
                        if (hours < 0 || minutes < 0 || second < 0)
                        {
                            item.SHIP_LAST_DATE = "00:00:00";
                            item.TotalSeconds = s.TotalSeconds;
                            item.FLAG = true;
                        }
                        else
                        {
                            // Single-digit parts are padded with a zero, so 5 becomes "05". Hours
                            // of 100 or more keep all their digits, which gives strings like
                            // "127:05:09".
                            string hoursStr = hours.ToString().Length == 1 ? "0" + hours.ToString() : hours.ToString();
                            string minutesStr = minutes.ToString().Length == 1 ? "0" + minutes.ToString() : minutes.ToString();
                            string secondStr = second.ToString().Length == 1 ? "0" + second.ToString() : second.ToString();
                            item.SHIP_LAST_DATE = hoursStr + ":" + minutesStr + ":" + secondStr;
                            item.TotalSeconds = s.TotalSeconds;
                            item.FLAG = false;
                            // Ship dates less than 600 seconds (ten minutes) after creation are
                            // flagged as urgent, the same as late or missing dates.
                            if (s.TotalSeconds < 600)
                            {
                                item.FLAG = true;
                            }
                        }
                    }
                    // CREATED_DATE is the display copy of the creation time, formatted as text for
                    // the returned DTO.
                    item.CREATED_DATE = item.CREATE_DATE.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            // Sorting ascending on TotalSeconds puts late rows (negative) first, then missing
            // dates (zero), then the tightest margins. The sorted list is then mapped to the
            // response type.
            List<ShippingPickReDto> re = AutoMapperTool.Map<List<ShippingPickDto>, List<ShippingPickReDto>>(obj.OrderBy(x => x.TotalSeconds).ToList());
            return re;
        }
        #endregion
        #region 发货箱拆分

        /// <summary>
        /// 新增WIP拆垛箱功能
        /// </summary>
        /// <param name="caseId">拆垛箱ID</param>
        /// <param name="caseQty">拆垛数量</param>
        /// <param name="isCaseNumber">是否产生新箱号</param>
        /// <returns></returns>
        public List<object> ExecInvMoveSplitCase(string caseId, decimal caseQty, bool isCaseNumber)
        {
            List<object> res = new List<Object>();
            // The warehouse config feeds both the lock's warehouse id and the number generator for
            // the new case ids.
            WHConfigQueryDTO whModel = CommonMethod.GetWh(_unity);
            SearchParameters parameters = CommonMethod.BuildSearchParameters(new ConditionItem() { Field = "CASE_ID", Method = QueryMethod.Equal, Value = caseId });
            parameters.PageInfo.IsPaging = false;
            // Paging is switched off on the line above so the count check below sees every
            // inventory row for the case.
            var list = this._unity.Resolve<IInvService>().VSearch(parameters);
            // Exactly one inventory row must match the case. Zero rows also land here and get the
            // same message.
            if (list.Count != 1)
            {
                throw new BusinessException("箱号库存对应多行");
            }
            var first = list.First();
            // The whole case must be unallocated, meaning its available quantity equals its
            // inventory quantity.
            if (first.AVAILABLE_QTY != first.INV_QTY)
            {
                throw new BusinessException("箱号库存数量被占用");
            }
            // A quantity equal to the case stock passes this check and leaves the second move line
            // with quantity zero.
            if (caseQty > first.INV_QTY)
            {
                throw new BusinessException("该数量不能大于箱内库存，请重试！");
            }
            var srv = this._unity.Resolve<InvMoveServiceNew>();
            //根据查询出来的库存信息获得要拆分托上信息对应的盘点品信息,以及WMS的流水号要求，数量
            string lpnCaseId = string.Empty;
            string lpnCaseId2 = string.Empty;
            List<InvMoveDetailEditDTO> moveDetail = new List<InvMoveDetailEditDTO>();
            try
            {
                // The lock key joins lot, location, LPN and case, so splits of the same inventory
                // row run one at a time. RetryOneTimes sets how the lock reacts when the key is
                // already held.
                string key = first.LOT + first.LOC + first.LPN_ID + first.CASE_ID;
                using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    quantumLockManager.SetWhId(whModel.WH_ID);
                    quantumLockManager.Lock();
                    // isCaseNumber picks which number sequence issues the two new ids: CASE_NUMBER
                    // or CASE_ID. Two ids are always drawn, one for each half of the split.
                    if (isCaseNumber)
                    {
                        //使用箱号id生成拆垛后的箱号id1
                        lpnCaseId = NextNumGenService.GetInstance().GenNextNumStr("CASE_NUMBER", whModel);
                        //使用箱号生成拆垛后的箱号2
                        lpnCaseId2 = NextNumGenService.GetInstance().GenNextNumStr("CASE_NUMBER", whModel);
                    }
                    else
                    {
                        //使用箱号id生成拆垛后的箱号id1
                        lpnCaseId = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", whModel);
                        //使用箱号生成拆垛后的箱号id2
                        lpnCaseId2 = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", whModel);
                    }

                    // If either id comes back empty, the method returns the empty result without
                    // creating any move.
                    if (string.IsNullOrEmpty(lpnCaseId) || string.IsNullOrEmpty(lpnCaseId2))
                    {
                        return res;
                    }

                    InvMoveEditDTO master = new InvMoveEditDTO
                    {
                        OWNER_ID = first.OWNER_ID,
                        MOVE_MODE_SC = "RFMove"
                    };

                    // The original case is emptied into two new cases at the same location and
                    // LPN. This first line carries the requested quantity and the second carries
                    // the rest. For example, INV_QTY 10 and caseQty 4 give 4 into the first new
                    // case and 6 into the second.
                    moveDetail.Add(new InvMoveDetailEditDTO
                    {
                        MOVE_ID = master.MOVE_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_ID = first.SKU_ID,
                        LOC = first.LOC,
                        LPN_ID = first.LPN_ID,
                        CASE_ID = first.CASE_ID,
                        TO_LOC = first.LOC,
                        TO_LPN_ID = first.LPN_ID,
                        TO_CASE_ID = lpnCaseId,
                        MOVE_QTY = caseQty,
                    });
                    moveDetail.Add(new InvMoveDetailEditDTO
                    {
                        MOVE_ID = master.MOVE_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_ID = first.SKU_ID,
                        LOC = first.LOC,
                        LPN_ID = first.LPN_ID,
                        CASE_ID = first.CASE_ID,
                        TO_LOC = first.LOC,
                        TO_LPN_ID = first.LPN_ID,
                        TO_CASE_ID = lpnCaseId2,
                        MOVE_QTY = first.INV_QTY - caseQty,
                    });

                    // The move service gets the inventory row queried above before it creates and
                    // confirms the move in one call, all while the lock is held.
                    srv.SetInvMoveInvs(list);
                    //创建库存移动单
                    srv.CreateAndOneClickConfirm(master, moveDetail);
                }
                // The result pairs each new case id with its quantity. It is built only after the
                // move succeeds and the lock's using block has ended.
                foreach (var detail in moveDetail)
                {
                    res.Add(new { CASE_ID = detail.TO_CASE_ID, QTY = detail.MOVE_QTY });
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the lock block, including lock and number generation, is
                // logged and not rethrown. The caller gets an empty list. The validation
                // exceptions above are raised before this try block, so they still reach the
                // caller.
                LogEx.LogError(ex);
                return res;
            }

            return res;
        }
        #endregion

        #region 补货单统计
        /// <summary>
        /// Lists replenishment tasks that are not in status 40 or 150, newest first. Status codes
        /// 10, 20 and 30 are turned into Chinese labels in SQL, and any other code comes back as
        /// NULL.
        /// </summary>
        public List<ReplenishmentDto> GetReplenishmentData()
        {
            string strsql = $@"SELECT CREATED_DATE,REPLENISHMENT_ID,SKU_ID,SKU_NAME,FLOOR(REP_TASK_QTY) AS REP_TASK_QTY,FROM_LOC,FROM_LPN_ID,TO_LOC,
(CASE REPLENISHMENT_STATUS_SC WHEN 10 THEN '开放' 
WHEN 20 THEN '已指派'
WHEN 30 THEN '已领取'
END )AS REPLENISHMENT_STATUS_SC,
ASSIGN_BY
FROM replenishment
WHERE REPLENISHMENT_STATUS_SC NOT IN (40,150)
ORDER BY CREATED_DATE desc";
            return _unitofWork.DataContext.Database.SqlQuery<ReplenishmentDto>(strsql).ToList();
        }

        /// <summary>
        /// Returns one summary row with the counts of replenishments in status 10 (NEW), 20
        /// (ASSIGN) and 30 (RECEIVE). Each count runs as its own query, so the three numbers are
        /// not read at one instant.
        /// </summary>
        public List<ReplenishmentGroup> GetReplenishmentGroupData()
        {
            List<ReplenishmentGroup> res = new List<ReplenishmentGroup>();
            ReplenishmentGroup model = new ReplenishmentGroup();
            string strsql = $@"SELECT count(1) AS NEW FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 10";
            var list =_unitofWork.DataContext.Database.SqlQuery<NewCount>(strsql).FirstOrDefault();
            // A COUNT query always returns a row, so FirstOrDefault yields an object here and its
            // NEW value can be read directly.
            model.NEW = list.NEW;
            string strsql1 = $@"SELECT count(1) AS ASSIGN FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 20";
            var list1 = _unitofWork.DataContext.Database.SqlQuery<AssignCount>(strsql1).FirstOrDefault();
            model.ASSIGN = list1.ASSIGN;
            string strsql2 = $@"SELECT count(1) AS RECEIVE FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 30";
            var list2 = _unitofWork.DataContext.Database.SqlQuery<ReceiveCount>(strsql2).FirstOrDefault();
            model.RECEIVE = list2.RECEIVE;
            res.Add(model);
            return res;
        }
        #endregion
        #region 翻箱拆托

        /// <summary>
        /// 翻箱拆托
        /// </summary>
        /// <param name="LPN_ID"></param>
        /// <returns></returns>
        public VInventoryQueryDTO GetInvLpnCase(string LPN_ID)
        {
            InvMoveService srv = this._unity.Resolve<InvMoveService>();
            // Only rows with available stock are fetched for the pallet. The checks below require
            // exactly one such row, and that row must be fully unallocated.
            var list = this._repo.GetByQuery<vinventory>(q => q.LPN_ID == LPN_ID && q.AVAILABLE_QTY > 0, true, true);
            var model = list.FirstOrDefault();
            if (model == null)
            {
                throw new BusinessException("未查询到可用库存信息，不能执行拆托操作");
            }
            // The empty case is handled first, so this check only sees lists with at least one
            // row.
            if (list.Count() > 1)
            {
                throw new BusinessException("此托盘号查询到多条库存信息，不能执行拆托操作");
            }
            if (model.AVAILABLE_QTY != model.INV_QTY)
            {
                throw new BusinessException("此托盘中有库存被占用，不能执行拆托操作");
            }
            return WmsAutoMapper.Mapper.Map<vinventory, VInventoryQueryDTO>(model);
        }

        /// <summary>
        /// 获取拆托信息
        /// </summary>
        /// <param name="LPN_ID"></param>
        /// <returns></returns>
        public List<InvMoveDetailQueryDTO> SplitLpn(string LPN_ID)
        {
            InvMoveService srv = this._unity.Resolve<InvMoveService>();
            // Takes the first pallet row with available stock. Its AVAILABLE_QTY is the total
            // split into cases below.
            var model = this._repo.GetByQuery<vinventory>(q => q.LPN_ID == LPN_ID && q.AVAILABLE_QTY > 0, true, true).FirstOrDefault();
            if (model == null)
            {
                throw new BusinessException("未查询到可用库存信息，不能执行拆托操作");
            }
            //获取箱信息
            decimal caseQty = 0;
            // The pack detail row supplies the per-case quantity. A zero quantity means case
            // packing is not set up, and the split is refused.
            var packDetail = _repo.GetByID<Model.Models.pack_detail>(model.PACK_ID, "3");
            if (packDetail.PACK_QTY.Value != 0)
            {
                caseQty = packDetail.PACK_QTY.Value;
            }
            else
            {
                throw new BusinessException("不能执行拆托操作，请先维护箱级包装信息");
            }
            //获取要生成的箱数量
            int caseNum = Convert.ToInt32(Math.Ceiling(model.AVAILABLE_QTY.Value / caseQty));
            //整箱数量（最后一箱不是整箱）
            decimal lastCaseQty = model.AVAILABLE_QTY.Value % caseQty;
            //获取要生成的箱ID用于箱列表ID
            List<string> CASE_ID = NextNumGenService.GetInstance().GenNextNumStr("CASE_NUMBER", caseNum, null, this._whModel);
            // Worked example: AVAILABLE_QTY 25 and a case quantity of 10 give caseNum 3 (ceiling
            // of 2.5) and a remainder of 5, so the lines are 10, 10 and 5. With 30 the remainder
            // is 0, and the last case also gets a full 10.
            List<InvMoveDetailEditDTO> moveDetail = new List<InvMoveDetailEditDTO>();
            for (int i = 0; i < caseNum; i++)
            {
                InvMoveDetailEditDTO model1 = new InvMoveDetailEditDTO();
                // Copies the inventory row's fields onto the move line. The line then targets the
                // same location and LPN, and takes the next pre-generated case id from the front
                // of the list, so each line gets a distinct id.
                DTO.AutoMapper.Extend(model1, model);
                model1.TO_LOC = model.LOC;
                model1.TO_LPN_ID = model.LPN_ID;
                model1.TO_CASE_ID = CASE_ID.First();
                CASE_ID.RemoveAt(0);
                if (i == caseNum - 1)
                {
                    // A zero remainder means the stock divides evenly, so the last case is full
                    // rather than empty.
                    model1.MOVE_QTY = lastCaseQty == 0 ? caseQty : lastCaseQty;
                }
                else
                {
                    model1.MOVE_QTY = caseQty;
                }

                model1.IS_SERIAL = "N";
                moveDetail.Add(model1);
            }

            // Stops before any transaction is opened if no move lines were built.
            if (!moveDetail.Any())
            {
                throw new BusinessException("没有可移动的库存信息");
            }

            // The owner of the moved stock supplies the serial-control and SKU-owner settings
            // copied into the move header.
            var OWNER_ID = moveDetail.FirstOrDefault()?.OWNER_ID;
            var owner = _repo.GetByID<Model.Models.owner>(OWNER_ID);
            var transaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // The header is created directly in Confirmed status with reason Optimize, so the
                // split is recorded as a finished move.
                InvMoveEditDTO master = new InvMoveEditDTO
                {
                    WH_ID = this._whModel.WH_GID,
                    OWNER_ID = OWNER_ID,
                    MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                    MOVE_MODE_SC = "RFMove",
                    MOVE_TYPE_SC = "Normal",
                    MOVE_REASON_SC = "Optimize",
                    MOVE_DATE = DateTime.Now,
                    SERIAL_CONTROL = owner.SERIAL_CONTROL,
                    SKU_OWNER_ID = owner.SKU_OWNER_ID
                };
                srv.SetData(master, true);
                // The move id is read after SetData and used after the commit to reload the saved
                // lines.
                var moveId = master.MOVE_ID;
                srv.AddDetails(moveDetail);
                srv.AddComplatedDetails(false);
                // The unit of work is committed before the database transaction, the same order
                // used by the other write methods in this class.
                this._unitofWork.Commit(true);
                transaction.Commit();
                //转换投单据明细用于打印
                List<inv_move_detail> inv_Moves = _repo.GetByQuery<inv_move_detail>(x => x.MOVE_ID == moveId, true);
                return WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailQueryDTO>>(inv_Moves);
            }
            catch (Exception ex)
            {
                try
                {
                    // The unit of work is reset before rollback so pending tracked changes are
                    // discarded. A failed rollback is only logged at debug level, and the original
                    // exception is rethrown unchanged.
                    this._unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception ex1)
                {
                    LogEx.LogDebug(ex1.Message);
                }
                throw;
            }
            finally
            {
                // The transaction is disposed on both the success and failure paths.
                transaction.Dispose();
            }
        }
        #endregion

        #region 发货委托


        /// <summary>
        /// 发货委托
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<object> GetShippingOrder(SearchParameters searchParameters)
        {
            List<object> res = new List<object>();
            // Reads one page of the shipping list view using the caller's search parameters. Each
            // row is projected to an anonymous object carrying only the listed columns.
            var lists = _repo.GetByPage<v_shipping_list>(searchParameters).ToList();
            foreach (var item in lists)
            {
                res.Add(new
                {
                    item.SHIPPING_ORDER_ID,
                    item.OWNER_ID,
                    item.TOTAL_ORDER_QTY,
                    item.TOTAL_SHIPPED_QTY,
                    item.CUSTOMER_ID,
                    item.CUSTOMER_NAME,
                    item.CREATED_DATE,
                    item.VEHICLE_NUMBER,
                    item.CREATED_BY
                });
            }
            return res;
        }

        /// <summary>
        /// 获取货主
        /// </summary>
        /// <returns></returns>
        public List<owner> GetOnwer()
        {
            // Only active owners are returned. An empty result is treated as an error rather than
            // returned as an empty list.
            List<owner> res = _repo.GetByQuery<owner>(a => a.IS_ACTIVE == "Y", true).ToList();
            if (!res.Any())
            {
                throw new BusinessException("没有可用的货主信息");
            }
            return res;
        }


        /// <summary>
        /// 获取用户的客户
        /// </summary>
        /// <returns></returns>
        public List<customer> GetUserCustomer(string customerId)
        {
            // Filters active customers by exact id, so the list holds zero or more rows for that
            // id.
            return _repo.GetByQuery<customer>(a => a.IS_ACTIVE == "Y" && a.CUSTOMER_ID == customerId, true).ToList();
        }

        /// <summary>
        /// 根据货主获取出库相关流程配置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public owner_op_setting GetOptionSettting(string ownerId, string orderType)
        {
            // Flow settings come from the owner cache. The first setting whose order type matches
            // is returned, and a missing list or missing match raises an error naming the owner
            // and order type.
            List<owner_op_setting> owner_Op_Settings = _unity.Resolve<Service.Common.CacheOwnerInfo>().GetOwnerOpSettings(ownerId);
            if (owner_Op_Settings == null || !owner_Op_Settings.Any())
            {
                throw new BusinessException("货主没有维护出库流程");
            }
            var owner_Op_Model = owner_Op_Settings.FirstOrDefault(n => n.ORDER_TYPE_SC == orderType);
            if (owner_Op_Model == null)
            {
                throw new BusinessException($"货主流程：{ownerId},订单类型：{orderType}，流程未维护");
            }
            return owner_Op_Model;
        }


        #endregion

        /// <summary>
        /// Builds one process row per configured step of the owner's flow, ordered by SEQ_NO. A
        /// step whose code equals OrderStatus.New, or is at most step when step is positive, is
        /// marked complete with both timestamps set to now. The repository comes in as a parameter.
        /// </summary>
        private List<shipping_process_list> GenerateShippingProcessList(string orderId, CrudRepositoryBase _repo, owner_op_setting OpSetting, int step)
        {
            List<shipping_process_list> retList = new List<shipping_process_list>();
            var opList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
            // A flow setting with no step rows counts as misconfigured, and the message asks the
            // user to save the settings again.
            if (opList.Count == 0)
            {
                throw new BusinessException($"{Quantum.FrameWorkCore.WebUI.C.R("货主")}{OpSetting.OWNER_ID},{Quantum.FrameWorkCore.WebUI.C.R("ORDER_TYPE_SC")}:{OpSetting.ORDER_TYPE_SC}{Quantum.FrameWorkCore.WebUI.C.R("流程设置有误,重新保存设置")}");
            }
            foreach (var op in opList)
            {
                var execProcess = new shipping_process_list()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    ORDER_ID = orderId,
                    SEQ_NO = op.SEQ_NO,
                    EXECUTE_OPSTEP_SC = op.EXECUTE_STEP_SC,
                    EXECUTE_OPSTEP_DESCR = op.EXECUTE_STEP_DESCR,
                    PROCESS_STATUS = DTO.Enum.ProcessStatus.New
                };
                if (execProcess.EXECUTE_OPSTEP_SC==SCM.WMS7.DTO.Enum.OrderStatus.New || (step > 0 && execProcess.EXECUTE_OPSTEP_SC <= step))
                {
                    execProcess.EXECUTE_B_DATE = DateTime.Now;
                    execProcess.EXECUTE_E_DATE = DateTime.Now;
                    execProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                }
                retList.Add(execProcess);
            }
            return retList;
        }

        /// <summary>
        /// Builds the process header from the owner's flow flags. The operation-flow value is
        /// derived from the generated step rows, so the step list must be built first.
        /// </summary>
        private shipping_process GenerateShippingProcess(string orderId, owner_op_setting OpSetting,
           List<shipping_process_list> processList)
        {
            var sp = new shipping_process()
            {
                ORDER_ID = orderId,
                OOPS_GUID = OpSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER,
                IS_ORDER_LOADING = OpSetting.IS_LOADING,
                IS_ORDER_REVIEW = OpSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP,
                IS_ORDER_WAVE = OpSetting.IS_WAVE,
                IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT,
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, OpSetting.ORDER_OPERATION_FLOW, processList, "OT", true)
            };
            return sp;
        }

        /// <summary>
        /// Adds available stock found by LPN or by case, limited to the order's owner, to an
        /// existing shipping order as new lines. It then allocates and picks each new line inside
        /// one transaction.
        /// </summary>
        public List<Object> GetInvByLpnOrCase(string shippingOrderId, string lpnId, string caseId)
        {
            var allocationService = _unity.Resolve<AllocationProcessor>();
            var pickService = _unity.Resolve<PickProcessor>();
            List<Object> response = new List<Object>();

            var shippingOrderModel = _repo.GetByID<shipping_order>(shippingOrderId);
            if (shippingOrderModel == null)
            {
                throw new BusinessException("订单不存在");
            }

            List<vinventory> vinvs = new List<vinventory>();
            // An LPN, when given, takes precedence over a case id. With neither given, the list
            // stays empty and the check below throws.
            if (!string.IsNullOrEmpty(lpnId))
            {
                vinvs = _repo.GetByQuery<vinventory>(p => p.LPN_ID == lpnId
                    && p.OWNER_ID == shippingOrderModel.OWNER_ID
                    && p.AVAILABLE_QTY > (decimal)0
                    , true, true);
            }
            else if (!string.IsNullOrEmpty(caseId))
            {
                vinvs = _repo.GetByQuery<vinventory>(p => p.CASE_ID == caseId
                    && p.OWNER_ID == shippingOrderModel.OWNER_ID
                    && p.AVAILABLE_QTY > (decimal)0
                    , true, true);
            }
            if (vinvs.Count() == 0)
            {
                throw new BusinessException("没有可用库存，请重新输入或扫描");
            }

            // fromScan is Y only on the LPN path and is passed along with the order and stock rows
            // to build the detail, lot and user-field rows.
            var shippingOrder = WmsAutoMapper.Mapper.Map<v_shipping_list, SCM.WMS7.DTO.Edit.ShippingOrderEditDTO>(_repo.Get<v_shipping_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId, false));
            string fromScan = !string.IsNullOrEmpty(lpnId) ? "Y" : "N";
            var invs = CreateShippingOrderDetail(shippingOrder, vinvs, fromScan);
            var details = invs.details;
            var detailLots = invs.detailLots;
            var detailUdfs = invs.detailUdfs;

            // Order totals grow by the sums over the new lines only. SKU_COUNT adds the number of
            // distinct SKUs among the new lines without looking at lines already on the order.
            shippingOrderModel.TOTAL_AMOUNT = shippingOrderModel.TOTAL_AMOUNT + details.Sum(s => s.TOTAL_AMOUNT);
            shippingOrderModel.TOTAL_ORDER_QTY = shippingOrderModel.TOTAL_ORDER_QTY + details.Sum(s => s.ORDER_QTY);
            shippingOrderModel.TOTAL_GROSS_WGT = shippingOrderModel.TOTAL_GROSS_WGT + details.Sum(s => s.TOTAL_GROSS_WGT);
            shippingOrderModel.TOTAL_VOLUME = shippingOrderModel.TOTAL_VOLUME + details.Sum(s => s.TOTAL_VOLUME);
            shippingOrderModel.TOTAL_NET_WGT = shippingOrderModel.TOTAL_NET_WGT + details.Sum(s => s.TOTAL_NET_WGT);
            shippingOrderModel.SKU_COUNT = shippingOrderModel.SKU_COUNT + details.Select(a => a.SKU_ID).Distinct().Count();
            shippingOrderModel.TOTAL_ORIGINAL_QTY = shippingOrderModel.TOTAL_ORIGINAL_QTY + details.Sum(s => s.ORIGINAL_QTY);

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    this._repo.Update<shipping_order>(shippingOrderModel);

                    _repo.BatchInsert<shipping_order_detail>(details.ToArray());
                    _repo.BatchInsert<shipping_detail_lot>(detailLots.ToArray());
                    _repo.BatchInsert<shipping_detail_udf>(detailUdfs.ToArray());

                    // Saving before allocation makes the inserted detail rows visible to the
                    // allocation and pick processors within the same transaction.
                    _unitofWork.DataContext.SaveChanges();

                    foreach (var detail in details)
                    {
                        allocationService.IgnoreStatus();
                        allocationService.SetProcessData(detail, true, true, null, true);
                        // Each line is allocated, and its resulting pick details go straight to a
                        // manual pick. Status checks are skipped on both processors before each
                        // call.
                        allocationService.Exceute();
                        pickService.IgnoreStatus();
                        pickService.SetProcessData(detail, true, true, null, true);
                        pickService.ManualExceute(allocationService.PickDetails, false, null, false); 
                    }

                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    // Any failure is logged, rolled back and rethrown as a BusinessException that
                    // carries only the original message.
                    throw new BusinessException(ex.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// 手动创建出仓订单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="type"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public string CreateShippingOrder(string shippingOrderId, string type, string ownerId, string descWhGid, string vehicleNumber)
        {
            // Order type defaults to 10 when none is given. The owner must be among the active
            // owners, and the customer comes from the logged-in user's default customer right.
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            var orderType = !string.IsNullOrEmpty(type) ? type : "10";
            var _baseService = _unity.Resolve<BaseService>();
            var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            var owner = GetOnwer().Where(a => a.OWNER_ID == ownerId).FirstOrDefault();
            var customerRight = UserContext.GetLoginUser().GetListCustomerRight()?.Find(x => x.IS_DEFAULT == "Y");
            // If the user has no default customer right, the id passed is null. The customer may
            // then be null, and GetShippingorderEditDTO copies customer fields only when one is
            // found.
            var customer = GetUserCustomer(customerRight?.CUSTOMER_ID).FirstOrDefault();
            // 获取出仓流程.
            var op_setting = this.GetOptionSettting(owner.OWNER_ID, orderType);
            var order = GetShippingorderEditDTO(shippingOrderId, owner, customer, orderType, descWhGid, vehicleNumber);
            var shippingOrderEntity = new shipping_order();
            // Each of the four records (order, trade partner, transport and user fields) is mapped
            // from the same DTO. Each is auto-filled with the base service's default fields, then
            // has empty strings converted to null before insert.
            WmsAutoMapper.Mapper.Map(order, shippingOrderEntity);
            _baseService.AutoFillModelData(shippingOrderEntity);
            shippingOrderEntity.ConvertNULL(true);
            var shippingOrderof = new shipping_trade_partner();
            WmsAutoMapper.Mapper.Map(order, shippingOrderof);
            _baseService.AutoFillModelData(shippingOrderof);
            // 空字符串转null.
            shippingOrderof.ConvertNULL(true);

            var shippingOrdert = new shipping_transport();
            WmsAutoMapper.Mapper.Map(order, shippingOrdert);
            _baseService.AutoFillModelData(shippingOrdert);
            shippingOrdert.ConvertNULL(true);

            var shippingOrderu = new shipping_udf();
            WmsAutoMapper.Mapper.Map(order, shippingOrderu);
            _baseService.AutoFillModelData(shippingOrderu);
            shippingOrderu.ConvertNULL(true);

            // 生成出仓执行效率信息(明细)
            var processList = GenerateShippingProcessList(order.SHIPPING_ORDER_ID, this._repo, op_setting, OrderStatus.New);
            // 生成出仓执行效率(启动时间、完成时间、用时、状态)
            var process = GenerateShippingProcess(order.SHIPPING_ORDER_ID, op_setting, processList);

            using (var dbContextTransaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The header and its three companion records are inserted together with the
                    // process rows. SaveChanges runs before the unit-of-work commit and the
                    // transaction commit.
                    _repo.Insert(shippingOrderEntity);
                    _repo.Insert(shippingOrderof);
                    _repo.Insert(shippingOrdert);
                    _repo.Insert(shippingOrderu);

                    // 填充自定义字段信息.
                    _baseService.AutoFillModelData(process);
                    _repo.Insert(process);

                    if (processList.Any())
                    {
                        processList.ForEach(f =>
                        {
                            _baseService.AutoFillModelData(f);
                        });

                        _repo.BatchInsert(processList.ToArray());
                    }

                    //单独开始保存此笔出仓订单的information
                    _unitofWork.DataContext.SaveChanges();
                    _unitofWork.Commit(true);

                    dbContextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    try
                    {
                        _unitofWork.Reset();
                        dbContextTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
            }
            return order.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// 获取shippingorderentity
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="owner"></param>
        /// <param name="customer"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public ShippingOrderEditDTO GetShippingorderEditDTO(string shippingOrderId, owner owner, customer customer, string orderType, string descWhGid, string vehicleNumber)
        {
            // The target warehouse is a dot-separated value whose second non-empty segment becomes
            // DEST_WH_ID. For example, "A.B" gives "B". A value with fewer than two segments makes
            // s[1] out of range.
            if (string.IsNullOrEmpty(descWhGid))
            {
                throw new BusinessException("目标仓不能为空");
            }

            LogEx.LogInfo($"目标仓descWhGid:{descWhGid}");
            var s = descWhGid.Split('.', StringSplitOptions.RemoveEmptyEntries).ToArray();
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            ShippingOrderEditDTO order = new ShippingOrderEditDTO();
            // With an existing order id, the new order copies that order from the shipping view
            // and gets a fresh id, vehicle, destination and creation time. This path returns
            // early, skipping the duplicate check and the customer fields.
            if (!string.IsNullOrEmpty(shippingOrderId))
            {
                var tempOrder = _repo.Get<v_shipping_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId, false);
                order = WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderEditDTO>(tempOrder);
                order.SHIPPING_ORDER_ID = string.Format("{0}{1}", owner?.ASN_ALPHA_PREFIX ?? string.Empty, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whconfig));
                order.VEHICLE_NUMBER = vehicleNumber;

                order.DEST_WH_GID = descWhGid;
                order.DEST_WH_ID = s[1];

                order.CREATED_DATE = DateTime.Now;
                return order;
            }

            order.ORDER_TYPE_SC = orderType;
            order.ORDER_FROM_SC = nameof(OrderFrom.FromManual);
            order.ORDER_STATUS_SC = OrderStatus.New.ToString();
            order.SKU_OWNER_ID = owner.OWNER_ID;
            order.OWNER_ID = owner.OWNER_ID;
            order.CREATED_DATE = DateTime.Now;
            order.REQUEST_SHIP_DATE = DateTime.Now;
            order.REQUEST_ARRIVAL_DATE = DateTime.Now;
            order.DEST_WH_GID = descWhGid;
            order.DEST_WH_ID = s[1];
            order.VEHICLE_NUMBER = vehicleNumber;

            // The new id is the owner's prefix followed by the next SHIPPING_ORDER number.
            // string.Concat treats a null prefix as empty.
            order.SHIPPING_ORDER_ID = string.Concat(owner?.ASN_ALPHA_PREFIX, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", whconfig));

            // The generated id must not already belong to an order. If it does, creation stops
            // before anything is written.
            var dbOrder = _repo.GetByID<shipping_order>(order.SHIPPING_ORDER_ID);
            if (dbOrder != null)
            {
                throw new BusinessException($"订单：{dbOrder.SHIPPING_ORDER_ID}，已存在，不能再次创建");
            }

            // Customer contact details are copied only when a customer was found, using the first
            // contact, email and fax fields.
            if (customer != null)
            {
                order.CUSTOMER_ID = customer.CUSTOMER_ID;
                order.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                order.CUSTOMER_ADDRESS = customer.CUSTOMER_ADDRESS;
                order.CUSTOMER_CITY = customer.CUSTOMER_CITY;
                order.CUSTOMER_STATE = customer.CUSTOMER_STATE;
                order.CUSTOMER_COUNTY = customer.CUSTOMER_COUNTY;
                order.CUSTOMER_CONTACT = customer.CUSTOMER_CONTACT1;
                order.CUSTOMER_EMAIL = customer.CUSTOMER_EMAIL1;
                order.CUSTOMER_FAX = customer.CUSTOMER_FAX1;
                order.CUSTOMER_GROUP = customer.CUSTOMER_GROUP;
            }


            return order;
        }
    }
}
