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

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class JALROTORService : BaseService, IAppService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// Used by SplitLpn. ExecInvMoveSplitCase reads the warehouse per call instead.
        /// </summary>
        private WHConfigQueryDTO _whModel;

        #region 发货运营日报
        public List<ShippingPickReDto> GetShippingPickData()
        {
            // Only pick lines in status 25 or 30 are listed, with the order's requested ship date
            // as the deadline.
            string strsql = $@"SELECT spd.CREATED_DATE as CREATE_DATE,spd.SHIPPING_ORDER_ID as SHIPPING_ORDER_ID,spd.SKU_ID as SKU_ID,spd.SKU_NAME as SKU_NAME,
FLOOR(spd.PICKED_QTY) as PICKED_QTY,spd.PICK_UDF3 as PICK_UDF3,su.SO_UDF1 as SO_UDF1,so.REQUEST_SHIP_DATE as SHIP_LAST_DATE
from shipping_pick_detail spd
JOIN shipping_order so ON so.SHIPPING_ORDER_ID = spd.SHIPPING_ORDER_ID 
JOIN shipping_udf su ON so.SHIPPING_ORDER_ID = su.SHIPPING_ORDER_ID 
where spd.ORDER_STATUS_SC in (25,30)";
            List<ShippingPickDto> obj = _unitofWork.DataContext.Database.SqlQuery<ShippingPickDto>(strsql).ToList();
            if (obj.Any())
            {
                foreach (var item in obj)
                {
                    // No requested ship date gives zero time left and the flag, so these rows sort
                    // just after overdue ones.
                    if (string.IsNullOrEmpty(item.SHIP_LAST_DATE))
                    {
                        item.SHIP_LAST_DATE = "00:00:00";
                        item.TotalSeconds = 0;
                        item.FLAG = true;
                    }
                    else if (item.SHIP_LAST_DATE == "0001/1/1 0:00:00" || item.SHIP_LAST_DATE == "0001/1/1 0:00:01")
                    {
                        // This span is negative. Abs gives its size in whole hours, and minutes
                        // and seconds are shown as zero.
                        var s = Convert.ToDateTime(item.SHIP_LAST_DATE) - (item.CREATE_DATE);
                        int hours = Math.Abs(s.Days * 24 + s.Hours);
                        item.SHIP_LAST_DATE = hours + ":00:00";
                        item.TotalSeconds = Math.Abs(s.TotalSeconds);
                        item.FLAG = false;
                    }
                    else
                    {
                        var s = Convert.ToDateTime(item.SHIP_LAST_DATE) - (item.CREATE_DATE);
                        int hours = s.Days * 24 + s.Hours;
                        int minutes = s.Minutes;
                        int second = s.Seconds;
                        // A negative part means the requested ship date has already passed: the
                        // text is clamped to zero but TotalSeconds keeps the negative value, so
                        // overdue lines sort to the top.
                        if (hours < 0 || minutes < 0 || second < 0)
                        {
                            item.SHIP_LAST_DATE = "00:00:00";
                            item.TotalSeconds = s.TotalSeconds;
                            item.FLAG = true;
                        }
                        else
                        {
                            // Pads to two digits only, so 26 hours 5 minutes 7 seconds gives
                            // "26:05:07" and hours above 99 keep all their digits.
                            string hoursStr = hours.ToString().Length == 1 ? "0" + hours.ToString() : hours.ToString();
                            string minutesStr = minutes.ToString().Length == 1 ? "0" + minutes.ToString() : minutes.ToString();
                            string secondStr = second.ToString().Length == 1 ? "0" + second.ToString() : second.ToString();
                            item.SHIP_LAST_DATE = hoursStr + ":" + minutesStr + ":" + secondStr;
                            item.TotalSeconds = s.TotalSeconds;
                            item.FLAG = false;
                            // Under 600 seconds (ten minutes) left is also flagged.
                            if (s.TotalSeconds < 600)
                            {
                                item.FLAG = true;
                            }
                        }
                    }
                    item.CREATED_DATE = item.CREATE_DATE.ToString("yyyy-MM-dd hh:mm:ss");
                }
            }
            // Ascending TotalSeconds lists overdue lines first, then lines with no ship date (0),
            // then the nearest deadlines.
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
            WHConfigQueryDTO whModel = CommonMethod.GetWh(_unity);
            SearchParameters parameters = CommonMethod.BuildSearchParameters(new ConditionItem() { Field = "CASE_ID", Method = QueryMethod.Equal, Value = caseId });
            parameters.PageInfo.IsPaging = false;
            var list = this._unity.Resolve<IInvService>().VSearch(parameters);
            // The case must map to exactly one inventory row, and all of that row must be
            // unallocated.
            if (list.Count != 1)
            {
                throw new BusinessException("箱号库存对应多行");
            }
            var first = list.First();
            if (first.AVAILABLE_QTY != first.INV_QTY)
            {
                throw new BusinessException("箱号库存数量被占用");
            }
            // caseQty may equal the stock, and then the second line moves zero.
            if (caseQty > first.INV_QTY)
            {
                throw new BusinessException("该数量不能大于箱内库存，请重试！");
            }
            var srv = this._unity.Resolve<InvMoveServiceNew>();
            //根据查询出来的库存信息获得要拆分托上信息对应的盘点品信息,以及WMS的流水号要求，数量
            string lpnCaseId = string.Empty;
            string lpnCaseId2 = string.Empty;
            List<InvMoveDetailEditDTO> moveDetail = new List<InvMoveDetailEditDTO>();
            // Any failure inside the lock is logged and ends with an empty list rather than an
            // exception, so callers see the same result as when no case number could be generated.
            // The checks above still throw.
            try
            {
                string key = first.LOT + first.LOC + first.LPN_ID + first.CASE_ID;
                // The lock key is the lot, location, LPN and case of the single row, so two splits
                // of the same case cannot run together. The lock is released before the result
                // list is built.
                using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    quantumLockManager.SetWhId(whModel.WH_ID);
                    quantumLockManager.Lock();
                    // isCaseNumber picks the number sequence; either way, two new ids are drawn.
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

                    // If either number is missing, no move is created and the empty list is
                    // returned.
                    if (string.IsNullOrEmpty(lpnCaseId) || string.IsNullOrEmpty(lpnCaseId2))
                    {
                        return res;
                    }

                    InvMoveEditDTO master = new InvMoveEditDTO
                    {
                        OWNER_ID = first.OWNER_ID,
                        MOVE_MODE_SC = "RFMove"
                    };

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
                    // The second line takes the rest of the case. For example, 10 in stock and
                    // caseQty 4 gives new cases of 4 and 6. Both stay on the same location and
                    // LPN.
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

                    srv.SetInvMoveInvs(list);
                    //创建库存移动单
                    srv.CreateAndOneClickConfirm(master, moveDetail);
                }
                foreach (var detail in moveDetail)
                {
                    res.Add(new { CASE_ID = detail.TO_CASE_ID, QTY = detail.MOVE_QTY });
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                return res;
            }

            return res;
        }
        #endregion

        #region 补货单统计
        public List<ReplenishmentDto> GetReplenishmentData()
        {
            // Completed and cancelled statuses 40 and 150 are excluded. Only 10, 20 and 30 get a
            // label, so any other status shows as NULL.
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

        public List<ReplenishmentGroup> GetReplenishmentGroupData()
        {
            List<ReplenishmentGroup> res = new List<ReplenishmentGroup>();
            ReplenishmentGroup model = new ReplenishmentGroup();
            // Three separate counts, one per open status. They are returned as a single row in a
            // one-element list.
            string strsql = $@"SELECT count(1) AS NEW FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 10";
            var list =_unitofWork.DataContext.Database.SqlQuery<NewCount>(strsql).FirstOrDefault();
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
            // Only rows with stock available count. The pallet must hold exactly one such row, and
            // none of it may be allocated.
            var list = this._repo.GetByQuery<vinventory>(q => q.LPN_ID == LPN_ID && q.AVAILABLE_QTY > 0, true, true);
            var model = list.FirstOrDefault();
            if (model == null)
            {
                throw new BusinessException("未查询到可用库存信息，不能执行拆托操作");
            }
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
            // This takes the first row with available stock for the pallet and splits its whole
            // available quantity into cases.
            var model = this._repo.GetByQuery<vinventory>(q => q.LPN_ID == LPN_ID && q.AVAILABLE_QTY > 0, true, true).FirstOrDefault();
            //获取箱信息
            decimal caseQty = 0;
            var packDetail = _repo.GetByID<Model.Models.pack_detail>(model.PACK_ID, "3");
            // A case quantity of zero is rejected before it is used as a divisor.
            if (packDetail.PACK_QTY.Value != 0)
            {
                caseQty = packDetail.PACK_QTY.Value;
            }
            else
            {
                throw new BusinessException("不能执行拆托操作，请先维护箱级包装信息");
            }
            //获取要生成的箱数量
            int caseNum = Convert.ToInt32(Math.Ceiling((decimal)(model.AVAILABLE_QTY.Value / caseQty)));
            //整箱数量（最后一箱不是整箱）
            decimal lastCaseQty = model.AVAILABLE_QTY.Value % caseQty;
            //获取要生成的箱ID用于箱列表ID
            List<string> CASE_ID = NextNumGenService.GetInstance().GenNextNumStr("CASE_NUMBER", caseNum, null, this._whModel);
            List<InvMoveDetailEditDTO> moveDetail = new List<InvMoveDetailEditDTO>();
            for (int i = 0; i < caseNum; i++)
            {
                InvMoveDetailEditDTO model1 = new InvMoveDetailEditDTO();
                // Each line copies the inventory row, then keeps the same location and pallet and
                // changes only the case.
                DTO.AutoMapper.Extend(model1, model);
                model1.TO_LOC = model.LOC;
                model1.TO_LPN_ID = model.LPN_ID;
                model1.TO_CASE_ID = CASE_ID.First();
                CASE_ID.RemoveAt(0);
                if (i == caseNum - 1)
                {
                    // A zero remainder means the stock divides evenly, so the last case is full.
                    // For example, 25/10 gives 10, 10, 5 and 30/10 gives 10, 10, 10.
                    model1.MOVE_QTY = lastCaseQty == 0 ? caseQty : lastCaseQty;
                }
                else
                {
                    model1.MOVE_QTY = caseQty;
                }

                model1.IS_SERIAL = "N";
                moveDetail.Add(model1);
            }

            if (!moveDetail.Any())
            {
                throw new BusinessException("没有可移动的库存信息");
            }

            var OWNER_ID = moveDetail.FirstOrDefault()?.OWNER_ID;
            var owner = _repo.GetByID<Model.Models.owner>(OWNER_ID);
            var transaction = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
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
                // The id is read after SetData and used to reread the saved details for printing.
                var moveId = master.MOVE_ID;
                srv.AddDetails(moveDetail);
                srv.AddComplatedDetails(false);
                // The unit of work is committed before the outer transaction, so both writes land
                // together or both are rolled back.
                this._unitofWork.Commit(true);
                transaction.Commit();
                //转换投单据明细用于打印
                List<inv_move_detail> inv_Moves = _repo.GetByQuery<inv_move_detail>(x => x.MOVE_ID == moveId, true);
                return WmsAutoMapper.Mapper.Map<List<inv_move_detail>, List<InvMoveDetailQueryDTO>>(inv_Moves);
            }
            catch (Exception ex)
            {
                // Rollback errors are only logged, and the original exception is rethrown.
                try
                {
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
            // Only the listed columns are returned, for the page the search parameters ask for.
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
            // Throws when no owner is active, so the result is never empty.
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
            // Returns an empty list when the customer is unknown or inactive.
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
            List<owner_op_setting> owner_Op_Settings = _unity.Resolve<Service.Common.CacheOwnerInfo>().GetOwnerOpSettings(ownerId);
            if (owner_Op_Settings == null || !owner_Op_Settings.Any())
            {
                throw new BusinessException("货主没有维护出库流程");
            }
            // The first setting for the order type is used. Missing settings and a missing order
            // type throw different messages.
            var owner_Op_Model = owner_Op_Settings.FirstOrDefault(n => n.ORDER_TYPE_SC == orderType);
            if (owner_Op_Model == null)
            {
                throw new BusinessException($"货主流程：{ownerId},订单类型：{orderType}，流程未维护");
            }
            return owner_Op_Model;
        }


        #endregion
    }
}
