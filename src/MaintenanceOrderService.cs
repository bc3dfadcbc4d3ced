/*
 * Manages maintenance orders in three linked tables: a header, numbered detail lines and one
 * status row per step. Two styles of write path share one instance. The batch methods (delete,
 * close, save lines, confirm) load rows through _crud, change them and commit once through the
 * injected _unitofWork. The single-order methods (Create, Edit, Delete, the detail methods) first
 * call Init or InitDetail, which store the loaded entities in instance fields. The Check methods
 * then read those fields, and the write is committed through the lazily resolved UnitOfWork
 * wrapper. Both paths release inventory holds through UnHold and recount locations through
 * CalculateLoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using AutoGenerateInfo.FrameWorkCore.CommonControl.ModelDto;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 维护保养单
    /// </summary>
    public partial class MaintenanceOrderService : BaseService, IMaintenanceOrderService
    {
        #region 构造函数

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private BaseService baseService;
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Per-call state: Init, InitDetail, InitOrderStatuss and InitOrderStatus overwrite these
        /// on every call, and the Check methods read them, so each Init must run before the check
        /// that reads its field.
        /// </summary>
        private maintenance_order order;
        private string orderId;
        /// <summary>
        /// The login user is captured once, when the service is built; UnHold, CreateStatus and
        /// UpdateStatus stamp this user's id as the executor.
        /// </summary>
        private DTO_LOGIN_USER_INFO user;
        private List<maintenance_order> orders;
        private maintenance_order_detail detail;
        private List<maintenance_order_detail> details;
        private List<maintenance_order_status> statuss;
        private maintenance_order_status status;

        /// <summary>The unit of work the order methods insert, delete and commit through.</summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

        /// <summary>The base service whose audit fill the order methods call.</summary>
        private BaseService BaseService => baseService ??= new BaseService();

#pragma warning disable
        public MaintenanceOrderService(BaseDataServiceEx baseDataEx,
            CrudRepositoryBase crud,
            UnitOfWork<scmwmsContext> unitofWork,
            IWmsWorkContext unity,
            CrudRepositoryBase repo)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
            user = UserContext.GetLoginUser();
            _repo = repo;
        }

#pragma warning restore

        /// <summary>
        /// Runs the shared CommonMethod fill first and then the base-class fill. The Create/Edit
        /// path calls the separate BaseService instance instead, which runs only the base fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        #region 删除
        /// <summary>
        /// Only the first element of each key array is used as the order id; the other elements are
        /// ignored.
        /// </summary>
        public bool DeleteMaintenanceOrderById(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (var i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            //荷位解锁
            var el = this._crud.GetByQuery<maintenance_order_detail>(x=>ids.Contains(x.MAINTENANCE_ORDER_ID), true, false);
            // Holds are released while the detail rows still exist, because UnHold matches holds
            // by each detail's order id and line id.
            foreach (var item in el)
            {
                UnHold(item);
            }

            // Status rows and detail lines are removed before their header, and a single commit
            // applies all three deletes together.
            _crud.Delete<maintenance_order_status>(x => ids.Contains(x.MAINTENANCE_ORDER_ID));
            _crud.Delete<maintenance_order_detail>(x => ids.Contains(x.MAINTENANCE_ORDER_ID));
            _crud.Delete<maintenance_order>(x => ids.Contains(x.MAINTENANCE_ORDER_ID));

            _unitofWork.Commit();

            return true;
        }
        #endregion

        #region 关闭
        /// <summary>
        /// 关闭维护保养单
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public bool CloseMaintenanceOrderById(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (var i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            // The user is read again here rather than taken from the field, so the stamp reflects
            // the session current at call time.
            var user = UserContext.GetLoginUser();
            var maintenanceordermodels = _crud.GetByQuery<maintenance_order>(q => ids.Contains(q.MAINTENANCE_ORDER_ID), true, false);
            var maintenanceorderdetailmodels = _crud.GetByQuery<maintenance_order_detail>(q => ids.Contains(q.MAINTENANCE_ORDER_ID), true, false);
            var maintenanceorderstatusModels = _crud.GetByQuery<maintenance_order_status>(q => ids.Contains(q.MAINTENANCE_ORDER_ID), true, false);
            // Every line of the selected orders is set to 150, the value this close path writes,
            // whatever its earlier status, and all of its holds are released.
            foreach (var item in maintenanceorderdetailmodels)
            {
                item.MAINTENANCE_ORDER_STATUS_SC = 150;

                UnHold(item);
            }
            foreach (var item in maintenanceordermodels)
            {
                item.MAINTENANCE_ORDER_STATUS_SC = 150;
                AutoFillModelData(item);
                // Only the status row whose STATUS is 150 is stamped, with begin and end both set
                // to now; if the order has no such row, no status row is stamped.
                var status = maintenanceorderstatusModels.FirstOrDefault(w => w.MAINTENANCE_ORDER_ID == item.MAINTENANCE_ORDER_ID && w.STATUS == 150);
                if (status != null)
                {
                    status.EXECUTE_BY = user.UserID;
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    AutoFillModelData(status);
                }
                //计算移位和维护储位数
                CalculateLoc(item, maintenanceorderdetailmodels.Where(a => a.MAINTENANCE_ORDER_ID == item.MAINTENANCE_ORDER_ID).ToList());
            }

            _unitofWork.Commit();
            return true;
        }
        #endregion

        #region 删除明细
        /// <summary>
        /// 删除维护保养单明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool DeleteMaintenanceOrderDetail(List<MaintenanceOrderDetailQueryDTO> query)
        {
            foreach (var item in query)
            {
                _baseDataEx.Delete<maintenance_order_detail>(new object[] { item.MAINTENANCE_ORDER_ID, item.LINE_ID });
            }
            
            return true;
        }

        #endregion

        #region 获取编辑DTO
        public MaintenanceOrderEditDTO GetMaintenanceOrderEditDTOById(string MaintenanceOrderId)
        {
            return _baseDataEx.GetEditModel<maintenance_order, MaintenanceOrderEditDTO>(new object[] { MaintenanceOrderId });
        }

        public MaintenanceOrderDetailEditDTO GetMaintenanceOrderDetailEditDTOById(MaintenanceOrderDetailQueryDTO query)
        {
            return _baseDataEx.GetEditModel<maintenance_order_detail, MaintenanceOrderDetailEditDTO>(new object[] { query.MAINTENANCE_ORDER_ID, query.LINE_ID });
        }
        #endregion

        #region 查询

        /// <summary>
        /// 根据条件查询维护保养单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<MaintenanceOrderQueryDTO> GetMaintenanceOrderAllDatas(SearchParameters seachParameters)
        {
            return new List<MaintenanceOrderQueryDTO>();
        }
        /// <summary>
        /// 根据条件查询维护保养单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<MaintenanceOrderQueryDTO> GetMaintenanceOrderQueryDTOByParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<maintenance_order, MaintenanceOrderQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据条件查询维护保养单明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<MaintenanceOrderDetailQueryDTO> GetMaintenanceOrderDetailQueryDTOParam(SearchParameters seachParameters)
        {
            return this._baseDataEx.GetQueryModeList<v_maintenance_detail_list, MaintenanceOrderDetailQueryDTO>(seachParameters);
        }

        #endregion

        #region 保存
        /// <summary>
        /// 保存维护保养单明细
        /// </summary>
        /// <param name="Details"></param>
        /// <returns></returns>
        public bool SaveMaintenanceOrderDetails(List<MaintenanceOrderDetailEditDTO> Details)
        {
            // An empty list is rejected before anything is read, so nothing is written.
            if (!Details.Any())
            {
                throw new BusinessException(C.R("Inv_000228"));
            }
            var DetailmodelList = new List<maintenance_order_detail>();
            // The order id is taken from the first DTO, and the header, existing lines and line
            // numbers all come from that order.
            string MaintenanceOrderId = Details.First().MAINTENANCE_ORDER_ID;
            var Detailmodels = _crud.GetByQuery<maintenance_order_detail>(q => q.MAINTENANCE_ORDER_ID == MaintenanceOrderId, true, false);
            decimal LINE_ID = 1;
            if (Detailmodels.Any())
            {
                LINE_ID = Detailmodels.Max(m => m.LINE_ID) + 1;
            }
            var maintenanceorderModel = _crud.GetByID<maintenance_order>(MaintenanceOrderId);
            foreach (var DetailDto in Details)
            {
                //检验库存是否存在，且库存数量不为0并全部可用
                var invmodels = _crud.GetByQuery<vinventory>(q => q.LOT == DetailDto.LOT && q.LOC == DetailDto.LOC && q.LPN_ID == DetailDto.LPN_ID && q.CASE_ID == DetailDto.CASE_ID,true,false);
                // The first matching inventory row must have a non-zero quantity that is fully
                // available. Any failing line throws before the commit, so none of the batch is
                // saved.
                if (!invmodels.Any() || invmodels.First().INV_QTY == 0 || invmodels.First().INV_QTY != invmodels.First().AVAILABLE_QTY)
                {
                    throw new BusinessException(C.R("Inv_000229"));
                }
                DetailDto.LINE_ID = LINE_ID;
                var map = new maintenance_order_detail();
                WmsAutoMapper.Mapper.Map(DetailDto, map);
                AutoFillModelData(map);
                DetailmodelList.Add(map);
                LINE_ID++;
            }
            if (DetailmodelList.Any())
            {
                //更新表头输入单量
                _unitofWork.DataContext.maintenance_order_detail.AddRange(DetailmodelList);
                var maintenanceordermodel = maintenanceorderModel;
                // The header's expected quantity grows by the sum of the new lines only; existing
                // lines are already counted in it.
                maintenanceordermodel.EXPECT_MAINTENANCE_QTY += DetailmodelList.Sum(s => s.MAINTENANCE_QTY);
                // Old and new lines are merged so the location counts cover the whole order, not
                // just this batch.
                Detailmodels.AddRange(DetailmodelList);
                CalculateLoc(maintenanceorderModel, Detailmodels);
            }

            _unitofWork.Commit();
            return true;
        }

        #endregion

        #region 执行
        public List<SyncResult> MaintenanceConfirm(List<MaintenanceOrderDetailEditDTO> MaintenanceOrderDetails)
        {
            var WH = (_unity as IWmsWorkContext).Resolve<WHConfigQueryDTO>();
            var user = UserContext.GetLoginUser();
            var result = new List<SyncResult>();
            if (MaintenanceOrderDetails.Any())
            {
                // Confirmation is grouped per order. Each order that passes the checks is
                // committed on its own, so earlier orders stay committed if a later group fails or
                // throws.
                var groupmodel = MaintenanceOrderDetails.GroupBy(g => g.MAINTENANCE_ORDER_ID);
                foreach (var item in groupmodel)
                {
                    var maintenanceOrderModel = _crud.GetByID<maintenance_order>(item.Key);
                    if (maintenanceOrderModel == null)
                    {
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Inv_000230"), item.Key) });
                    }
                    else if (item.Any())
                    {
                        var odermodels = _crud.GetByQuery<maintenance_order_status>(q => q.MAINTENANCE_ORDER_ID == item.Key, true, false);
                        var Detailmodels = _crud.GetByQuery<maintenance_order_detail>(q => q.MAINTENANCE_ORDER_ID == item.Key, true, false);
                        var lineids = item.Select(s => s.LINE_ID).ToList();
                        // An order is rejected when it has no lines or when every line already has
                        // a status of 30 or more.
                        if (!Detailmodels.Any() || !Detailmodels.Where(w => w.MAINTENANCE_ORDER_STATUS_SC < 30).Any())
                        {
                            result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("Inv_000231"), item.Key) });
                        }
                        else
                        {
                            // A single line id of 0 means "all lines". Every line is set to 30,
                            // but only lines still below 30 add their quantity to the actual
                            // total, so already-confirmed lines are not counted twice.
                            if (lineids.Count == 1 && lineids.First() == 0)
                            {
                                lineids = Detailmodels.Select(s => s.LINE_ID).ToList();
                                Detailmodels.ForEach(f =>
                                {
                                    //表头维护单量补充
                                    if (f.MAINTENANCE_ORDER_STATUS_SC < 30)
                                    {
                                        maintenanceOrderModel.ACTUAL_MAINTENANCE_QTY = maintenanceOrderModel.ACTUAL_MAINTENANCE_QTY + f.MAINTENANCE_QTY;
                                    }
                                    f.MAINTENANCE_ORDER_STATUS_SC = 30;
                                    AutoFillModelData(f);
                                });
                            }
                            else
                            {
                                // Otherwise only the listed lines are confirmed: the matching DTO
                                // is mapped onto each line, and then its status and the header's
                                // actual quantity are updated.
                                Detailmodels.Where(q => q.MAINTENANCE_ORDER_ID == item.Key && lineids.Contains(q.LINE_ID)).ToList().ForEach(f =>
                                {
                                    WmsAutoMapper.Mapper.Map(item.First(i => i.LINE_ID == f.LINE_ID), f);//LM-3280
                                    f.MAINTENANCE_ORDER_STATUS_SC = 30;
                                    AutoFillModelData(f);
                                    //表头维护单量补充
                                    maintenanceOrderModel.ACTUAL_MAINTENANCE_QTY = maintenanceOrderModel.ACTUAL_MAINTENANCE_QTY + f.MAINTENANCE_QTY;
                                });
                            }
                            //更新表头状态
                            var statusmodels = Detailmodels.Select(s => s.MAINTENANCE_ORDER_STATUS_SC).Distinct().ToList();
                            if (statusmodels.Count == 1)
                            {
                                maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC = statusmodels.First();
                            }
                            else if (statusmodels.Contains(30))
                            {
                                maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC = 20;
                            }

                            // Every status step up to the new header status, except step 10, is
                            // stamped with the executor. Dates already set are kept, an empty end
                            // date becomes now, and an empty begin date copies the end date.
                            odermodels.Where(w => w.STATUS <= maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC && w.STATUS != 10).ToList().ForEach(f =>
                            {
                                f.EXECUTE_BY = user.UserID;
                                f.EXECUTE_E_DATE = f.EXECUTE_E_DATE != null && f.EXECUTE_E_DATE != DateTime.MinValue ? f.EXECUTE_E_DATE : DateTime.Now;
                                f.EXECUTE_B_DATE = f.EXECUTE_B_DATE != null && f.EXECUTE_B_DATE != DateTime.MinValue ? f.EXECUTE_B_DATE : f.EXECUTE_E_DATE;
                                AutoFillModelData(f);
                            });

                            // Holds are released only for the lines confirmed in this call; with
                            // the "all lines" id this covers every line of the order.
                            foreach (var im in Detailmodels.Where(q => lineids.Contains(q.LINE_ID)).ToList())
                            {
                                UnHold(im);
                            }

                            //计算移位和维护储位数
                            CalculateLoc(maintenanceOrderModel, Detailmodels);

                            AutoFillModelData(maintenanceOrderModel);
                            _unitofWork.Commit();
                            result.Add(new SyncResult() { IS_OK = "Y" });
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region 查询库存
        public List<MaintenanceOrderInvDataDTO> GetInvQuery(SearchParameters serachpara, string MaintenanceOrderId)
        {
            // Builds a text filter that excludes inventory rows already taken by this order's
            // lines, then asks for rows whose whole quantity is available.
            var detailmodels = _crud.GetByQuery<maintenance_order_detail>(q => q.MAINTENANCE_ORDER_ID == MaintenanceOrderId, true, false);
            var str = new StringBuilder();
            if (detailmodels != null)
            {
                foreach (var item in detailmodels)
                {
                    // Each line adds one AND-joined clause that excludes a row only when SKU, lot,
                    // key lot and available quantity all match. For example, a line with SKU S1,
                    // lot L1, key lot K1 and quantity 4 adds (SKU_ID != "S1" OR LOT != "L1" OR
                    // KEY_LOT != "K1" OR AVAILABLE_QTY != 4) AND.
                    str.AppendFormat(" (SKU_ID != \"{0}\" OR LOT != \"{1}\" OR KEY_LOT != \"{2}\" OR AVAILABLE_QTY != {3}) AND", item.SKU_ID, item.LOT, item.KEY_LOT, item.MAINTENANCE_QTY);
                }
                // The final term closes the trailing AND. With no lines the filter is just INV_QTY
                // = AVAILABLE_QTY.
                str.Append(" INV_QTY = AVAILABLE_QTY ");
            }

            //不查库存数为零的数据
            if (serachpara != null && serachpara.QueryModel != null && serachpara.QueryModel.Items != null)
            {
                var mItem = new ConditionItem();
                mItem.Field = "INV_QTY";
                mItem.Method = QueryMethod.NotEquals;
                mItem.Value = 0;
                serachpara.QueryModel.Items.Add(mItem);
            }

            //库存
            var vs = _crud.GetByPage<vinventory_std>(serachpara, str.ToString()).ToList();

            return WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<MaintenanceOrderInvDataDTO>>(vs);
        }
        #endregion
        /// <summary>
        /// 计算移位和维护储位数
        /// </summary>
        private void CalculateLoc(maintenance_order order, List<maintenance_order_detail> details)
        {
            var totallocqty = details.Select(a => a.LOC).Distinct().Count();
            var maintainedlocqty = details.Where(a => new[] { 30, 150 }.Contains(a.MAINTENANCE_ORDER_STATUS_SC)).Select(a => a.LOC).Distinct().Count();

            order.TOTAL_LOC_QTY = totallocqty;
            order.MAINTAINED_LOC_QTY = maintainedlocqty;
        }






        public List<maintenance_order> Search(SearchParameters searchParameters)
        {
            return _repo.GetByPage<maintenance_order>(searchParameters).ToList();
        }

        /// <summary>
        /// Applies the dynamic query model to the headers and returns the distinct order ids of the
        /// matches.
        /// </summary>
        public List<string> SearchIds(QueryModel search)
        {
            return _repo.GetQueryableByQuery<maintenance_order>()
                .Where(search)
                .Distinct()
                .Select(n => n.MAINTENANCE_ORDER_ID).ToList();
        }

        public List<v_maintenance_order_list> SearchV(SearchParameters searchParameters)
        {
            return _repo.GetByPage<v_maintenance_order_list>(searchParameters).ToList();
        }

        public List<maintenance_order_detail> SearchDetail(SearchParameters searchParameters)
        {
            return _repo.GetByPage<maintenance_order_detail>(searchParameters).ToList();
        }

        public List<v_maintenance_detail_list> SearchVDetail(SearchParameters searchParameters)
        {
            return _repo.GetByPage<v_maintenance_detail_list>(searchParameters).ToList();
        }

        /// <summary>
        /// Filters the detail-list view but returns order ids, one per order even when several of
        /// its lines match.
        /// </summary>
        public List<string> SearchDetailIds(QueryModel search)
        {
            return _repo.GetQueryableByQuery<v_maintenance_detail_list>()
                .Where(search)
                .Distinct()
                .Select(n => n.MAINTENANCE_ORDER_ID).ToList();
        }

        public maintenance_order Get(string orderId)
        {
            return _repo.GetByID<maintenance_order>(orderId);
        }

        public List<maintenance_order_detail> GetDetails(string orderId)
        {
            return _repo.GetByQuery<maintenance_order_detail>(n => n.MAINTENANCE_ORDER_ID == orderId);
        }

        public List<v_maintenance_detail_list> GetVDetails(string orderId)
        {
            return _repo.GetByQuery<v_maintenance_detail_list>(n => n.MAINTENANCE_ORDER_ID == orderId);
        }

        public maintenance_order_detail GetDetail(string orderId, decimal lineId)
        {
            return _repo.GetByID<maintenance_order_detail>(orderId, lineId);
        }

        public v_maintenance_detail_list GetVDetail(string orderId, decimal lineId)
        {
            return _repo.GetByID<v_maintenance_detail_list>(orderId, lineId);
        }

        public List<maintenance_order_status> GetStatuss(string orderId)
        {
            return _repo.GetByQuery<maintenance_order_status>(n => n.MAINTENANCE_ORDER_ID == orderId);
        }

        /// <summary>
        /// Takes the line id of the highest-numbered line. An order with no lines yields 0 here, so
        /// GenerateDetailMaxLineId then returns 1.
        /// </summary>
        public decimal? GetDetailMaxLineId(string orderId)
        {
            return _repo.GetQueryableByQuery<maintenance_order_detail>(n => n.MAINTENANCE_ORDER_ID == orderId).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }
        /// <summary>
        /// 根据订单号初始化当前实体
        /// </summary>
        /// <param name="orderId"></param>
        public void Init(string orderId)
        {
            this.orderId = orderId;
            this.order = this.Get(orderId);
        }
        /// <summary>
        /// 根据订单号、明细行号初始化当前实体
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        private void InitDetail(string orderId, decimal lineId)
        {
            this.detail = this.GetDetail(orderId, lineId);
        }
        /// <summary>
        /// 根据订单号初始化订单状态列表
        /// </summary>
        /// <param name="orderId"></param>
        private void InitOrderStatuss(string orderId)
        {
            this.statuss = this.GetStatuss(orderId);
        }
        /// <summary>
        /// 订单号、当前状态初始化订单状态
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="currentStatus"></param>
        private void InitOrderStatus(string orderId, decimal currentStatus)
        {
            this.status = this.GetOrderStatus(orderId, currentStatus);
        }

        /// <summary>
        /// Returns the first status row of the order with the given STATUS, or null when none
        /// matches.
        /// </summary>
        public maintenance_order_status GetOrderStatus(string orderId, decimal currentStatus)
        {
            return _repo.GetByQuery<maintenance_order_status>(n => n.MAINTENANCE_ORDER_ID == orderId && n.STATUS == currentStatus).FirstOrDefault();
        }

        /// <summary>
        /// 保存维护保养单表头：单号为空或不存在时新建，否则修改
        /// </summary>
        public MaintenanceOrderEditDTO SaveMaintenanceOrder(MaintenanceOrderEditDTO MaintenanceOrderDto)
        {
            // A blank id, or one that is not found, goes to Create. Create generates a new number
            // only when the id is blank, so an unknown supplied id is kept as the new order's id.
            if (string.IsNullOrEmpty(MaintenanceOrderDto.MAINTENANCE_ORDER_ID) || this.Get(MaintenanceOrderDto.MAINTENANCE_ORDER_ID) == null)
            {
                MaintenanceOrderDto.MAINTENANCE_ORDER_ID = this.Create(MaintenanceOrderDto);
            }
            else
            {
                this.Edit(MaintenanceOrderDto);
            }
            return MaintenanceOrderDto;
        }

        /// <summary>
        /// 释放维护保养单明细占用的库存hold（按外部单号+行号找到仍有hold数量的记录）
        /// </summary>
        public void UnHold(maintenance_order_detail detail)
        {
            // Finds the order line's inventory holds that still have a positive quantity and
            // releases each one in full through the injected _unitofWork. Nothing is committed
            // here; the caller commits.
            var invFunction = _unity.Resolve<Inv.InvFunction>();
            var holds = _crud.GetByQuery<inv_hold>(q => q.EXTERNAL_ORDER_ID == detail.MAINTENANCE_ORDER_ID && q.EXTERNAL_LINE_ID == detail.LINE_ID && q.HOLD_QTY > 0);
            foreach (var hold in holds)
            {
                var invUnHold = WmsAutoMapper.Mapper.Map<inv_hold, InvHoldEditDTO>(hold);
                invUnHold.UNHOLD_QTY = hold.HOLD_QTY;
                invFunction.ExecuteInvUnHold(_unity, _unitofWork, invUnHold, user.UserID, false);
            }
        }

        private MaintenanceOrderEditDTO GenerateOrderId(MaintenanceOrderEditDTO order)
        {
            if (string.IsNullOrEmpty(order.MAINTENANCE_ORDER_ID))
            {
                // The next number comes from the number service, under the "maintenance_order" key
                // for the current warehouse config.
                order.MAINTENANCE_ORDER_ID = _unity.Resolve<NextNumGenService>().GenNextNumStr("maintenance_order", CommonMethod.GetCurrentWhConfig(_unity));
            }
            return order;
        }

        private void SetDefault(MaintenanceOrderEditDTO order)
        {
            // A status left at the type default is set to the CREATE enum value; any other
            // incoming status is kept.
            if (order.MAINTENANCE_ORDER_STATUS_SC == default)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderEnum.MaintenanceOrderStatusEnum.CREATE;
            }
        }

        private void SetDetailDefault(MaintenanceOrderDetailEditDTO detail)
        {
            // A line id left at the default gets the next number after the order's highest line.
            // This reads the order field, so Init must already have run.
            if (detail.LINE_ID == default)
            {
                detail.LINE_ID = this.GenerateDetailMaxLineId();
            }
            if (detail.MAINTENANCE_ORDER_STATUS_SC == default)
            {
                detail.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderEnum.MaintenanceOrderStatusEnum.CREATE;
            }
        }

        /// <summary>
        /// 按系统代码MaintenanceOrderStatus生成订单状态记录，开放步骤记录执行人和时间
        /// </summary>
        private void CreateStatus(string orderId)
        {
            var whConfig = CommonMethod.GetCurrentWhConfig(_unity);
            decimal seqNo = 10;
            foreach (var item in CommonMethod.GetSysCodeDictonary("MaintenanceOrderStatus", _unity))
            {
                var orderStatus = new maintenance_order_status
                {
                    GUID = CommonMethod.GenerateGUID(),
                    MAINTENANCE_ORDER_ID = orderId,
                    SEQ_NO = seqNo,
                    STATUS = Convert.ToInt32(item.Key),
                    STATUS_NAME = item.Value,
                    WH_ID = whConfig?.WH_GID
                };
                if (orderStatus.STATUS == (int)MaintenanceOrderEnum.MaintenanceOrderStatusEnum.CREATE)
                {
                    orderStatus.EXECUTE_BY = this.user.UserID;
                    orderStatus.EXECUTE_B_DATE = DateTime.Now;
                    orderStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                BaseService.AutoFillModelData(orderStatus);
                this.UnitOfWork.Insert(orderStatus);
                seqNo += 10;
            }
        }

        #region 订单
        /// <summary>
        /// Order of steps: validate the owner, assign an id, load any existing header and reject a
        /// duplicate, default the status, map and fill the entity, then insert it with its status
        /// rows. The single commit writes the header and its status rows together.
        /// </summary>
        public string Create(MaintenanceOrderEditDTO order)
        {
            this.CheckReqired(order);
            order = this.GenerateOrderId(order);
            this.Init(order.MAINTENANCE_ORDER_ID);
            this.CheckAleadyExist();
            this.SetDefault(order);
            this.order = WmsAutoMapper.Mapper.Map<MaintenanceOrderEditDTO, maintenance_order>(order);
            CommonMethod.ConvertNULL(this.order);
            BaseService.AutoFillModelData(this.order);
            this.UnitOfWork.Insert(this.order);
            this.CreateStatus(order.MAINTENANCE_ORDER_ID);
            this.UnitOfWork.Commit();
            return order.MAINTENANCE_ORDER_ID;
        }

        /// <summary>
        /// UpdateStatus runs before the mapping and recomputes the DTO's status from its
        /// quantities, so the entity receives the computed status rather than the one sent in.
        /// UpdateStatus commits on its own, and Edit then commits the header change.
        /// </summary>
        public void Edit(MaintenanceOrderEditDTO order)
        {
            this.CheckReqired(order);
            this.Init(order.MAINTENANCE_ORDER_ID);
            this.CheckExist();
            this.SetDefault(order);
            this.UpdateStatus(order);
            WmsAutoMapper.Mapper.Map<MaintenanceOrderEditDTO, maintenance_order>(order, this.order);
            CommonMethod.ConvertNULL(this.order);
            BaseService.AutoFillModelData(this.order);
            this._repo.Update(this.order);
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// Removes the order's status rows and then its header in one commit; detail lines are not
        /// touched here.
        /// </summary>
        public void Delete(string orderId)
        {
            this.Init(orderId);
            this.CheckExist();
            this.DeleteStatus(orderId);
            this.UnitOfWork.Delete(this.order);
            this.UnitOfWork.Commit();
        }

        public void DeleteStatus(string orderId)
        {
            var  detailmodels = this.GetStatuss(orderId);
            if ( detailmodels.Count>0)
            {
                this.UnitOfWork.Delete( detailmodels);
            }
        }

        /// <summary>
        /// Init runs before SetDetailDefault because line-number generation reads the loaded order.
        /// The saved line id is returned.
        /// </summary>
        public decimal CreateDetail(MaintenanceOrderDetailEditDTO detail)
        {
            this.CheckReqired(detail);
            this.Init(detail.MAINTENANCE_ORDER_ID);
            this.SetDetailDefault(detail);
            detail.LINE_ID = detail.LINE_ID;
            this.detail = WmsAutoMapper.Mapper.Map<MaintenanceOrderDetailEditDTO, maintenance_order_detail>(detail);
            BaseService.AutoFillModelData(this.detail);
            this._repo.Insert(this.detail);
            this.UnitOfWork.Commit();
            return this.detail.LINE_ID;
        }

        public decimal GenerateDetailMaxLineId()
        {
            return this.GetDetailMaxLineId(this.order.MAINTENANCE_ORDER_ID).GetValueOrDefault() + 1;
        }

        /// <summary>
        /// The header must exist, and so must the line under its order and line id. The DTO is then
        /// mapped onto the loaded line, which is updated and committed.
        /// </summary>
        public void EditDetail(MaintenanceOrderDetailEditDTO detail)
        {
            this.CheckReqired(detail);
            this.Init(detail.MAINTENANCE_ORDER_ID);
            this.CheckExist();
            this.InitDetail(detail.MAINTENANCE_ORDER_ID, detail.LINE_ID);
            this.CheckDetailExist(detail.MAINTENANCE_ORDER_ID, detail.LINE_ID);
            WmsAutoMapper.Mapper.Map<MaintenanceOrderDetailEditDTO, maintenance_order_detail>(detail, this.detail);
            CommonMethod.ConvertNULL(this.order);
            BaseService.AutoFillModelData(this.detail);
            this._repo.Update(this.detail);
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// Removes every line of an existing order in one commit; an order with no lines still
        /// commits with nothing to delete.
        /// </summary>
        public void DeleteDetails(string orderId)
        {
            this.Init(orderId);
            this.CheckExist();
            var detailmodels = this.GetDetails(orderId);
            if (detailmodels.Count>0)
            {
                this.UnitOfWork.Delete(detailmodels);
            }
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// The line must exist and still have the CREATE status, and its parent header must also
        /// exist, before it is deleted.
        /// </summary>
        public void DeleteDetail(string orderId, decimal lineId)
        {
            this.InitDetail(orderId, lineId);
            this.CheckDetailExist(orderId, lineId);
            this.CheckDetailStatus();
            this.Init(detail.MAINTENANCE_ORDER_ID);
            this.CheckExist();
            this.UnitOfWork.Delete(detail);
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// The DTO's status is recomputed first. The status rows whose STATUS equals the new value,
        /// excluding step 10, then get the executor and any missing dates, using the same date rule
        /// as confirmation.
        /// </summary>
        public void UpdateStatus(MaintenanceOrderEditDTO order)
        {
            this.GenerateOrderStatus(order);
            this.InitOrderStatuss(this.orderId);
            statuss.Where(w => w.STATUS == order.MAINTENANCE_ORDER_STATUS_SC && w.STATUS != 10).ToList().ForEach(f =>
            {
                f.EXECUTE_BY = this.user.UserID;
                f.EXECUTE_E_DATE = f.EXECUTE_E_DATE != null && f.EXECUTE_E_DATE != DateTime.MinValue ? f.EXECUTE_E_DATE : DateTime.Now;
                f.EXECUTE_B_DATE = f.EXECUTE_B_DATE != null && f.EXECUTE_B_DATE != DateTime.MinValue ? f.EXECUTE_B_DATE : f.EXECUTE_E_DATE;
                AutoFillModelData(f);
            });
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// The checks run in order and each match overwrites the one before. Expected 5 and actual
        /// 5 give 30, expected 5 and actual 2 give 20, and original 3 with expected and actual both
        /// 0 gives 150. Anything else stays 10, including actual greater than expected.
        /// </summary>
        private void GenerateOrderStatus(MaintenanceOrderEditDTO order)
        {
            order.MAINTENANCE_ORDER_STATUS_SC = 10;
            if (order.EXPECT_MAINTENANCE_QTY == order.ACTUAL_MAINTENANCE_QTY && order.ACTUAL_MAINTENANCE_QTY > 0)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = 30;
            }
            if (order.EXPECT_MAINTENANCE_QTY > order.ACTUAL_MAINTENANCE_QTY && order.ACTUAL_MAINTENANCE_QTY > 0)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = 20;
            }
            if (order.ORIGINAL_QTY > 0 && order.EXPECT_MAINTENANCE_QTY == 0 && order.ACTUAL_MAINTENANCE_QTY == 0)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = 150;
            }
        }
        #endregion
        #region
        /// <summary>
        /// Only the owner is required for a header; a missing owner throws with the field name
        /// filled into the message.
        /// </summary>
        private void CheckReqired(MaintenanceOrderEditDTO order)
        {
            if (string.IsNullOrEmpty(order.OWNER_ID))
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00001").FormatStr(C.R("OWNER_ID")));
            }
        }
        /// <summary>
        /// 检查维护保养单明细必填项
        /// </summary>
        /// <param name="detail"></param>
        private void CheckReqired(MaintenanceOrderDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.MAINTENANCE_ORDER_ID))
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00001").FormatStr(C.R("MAINTENANCE_ORDER_ID")));
            }
        }
        /// <summary>
        /// 检查数据库中是否已存在输入的订单信息
        /// </summary>
        private void CheckAleadyExist()
        {
            // Create uses this check after Init: a header that was found means the id is already
            // taken.
            if (this.order != null)
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00002").FormatStr(C.R("MAINTENANCE_ORDER_ID"), this.orderId));
            }
        }
        /// <summary>
        /// 检查数据库中是否已存在输入的订单状态信息
        /// </summary>
        private void CheckStatusAleadyExist()
        {
            // Throws when the status list loaded by InitOrderStatuss is non-empty.
            if (this.statuss != null && this.statuss.Any())
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00002").FormatStr(C.R("MAINTENANCE_ORDER_ID"), this.orderId));
            }
        }
        /// <summary>
        /// 检查数据库中是否已存在输入的订单状态信息
        /// </summary>
        private void CheckOrderStatusExist()
        {
            // Throws when InitOrderStatus found no status row for the order and status.
            if (this.status == null)
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00003").FormatStr(C.R("MAINTENANCE_ORDER_ID"), this.orderId));
            }
        }
        /// <summary>
        /// 检查订单号是否存在
        /// </summary>
        private void CheckExist()
        {
            if (this.order == null)
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00003").FormatStr(C.R("MAINTENANCE_ORDER_ID"), this.orderId));
            }
        }
        /// <summary>
        /// 检查订单号、明细行号是否存在
        /// </summary>
        private void CheckDetailExist(string orderId, decimal lineId)
        {
            if (this.detail == null)
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00004").FormatStr(C.R("MAINTENANCE_ORDER_ID"), orderId, C.R("LINE_ID"), lineId));
            }
        }
        /// <summary>
        /// 检测明细状态是否为新建状态
        /// </summary>
        private void CheckDetailStatus()
        {
            // Only lines still in the CREATE status may be deleted; any other status throws with
            // the order id and line id in the message.
            if (this.detail.MAINTENANCE_ORDER_STATUS_SC != (int)MaintenanceOrderEnum.MaintenanceOrderStatusEnum.CREATE)
            {
                throw new BusinessException(C.R("MaintenanceOrderService_00005")
                    .FormatStr(C.R("MAINTENANCE_ORDER_ID"), this.detail.MAINTENANCE_ORDER_ID, C.R("LINE_ID"), this.detail.LINE_ID));
            }
        }
        #endregion
    }
}
