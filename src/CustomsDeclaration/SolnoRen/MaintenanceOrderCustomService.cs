/*
 * Manages maintenance orders: a header, its detail lines and one status-record row for each status
 * in the "MaintenanceOrderStatus" system code dictionary. Headers are created with their status
 * rows, edited, closed or deleted. Detail lines are built from inventory data, added or removed
 * with the header's expected quantity adjusted, and confirmed, which recomputes the header status
 * and stamps the status rows the order has reached. Edit, CreateDetail and DeleteDetail share the
 * instance fields orderId, order, detail and statuss, so each loads them through Init, InitDetail
 * or InitOrderStatuss before checking or writing. Batch methods return one SyncResult per item or
 * per order, so a failing entry does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using EFEx = Quantum.FrameWorkCore.EFEx;
using WebUI = Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;


namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MaintenanceOrderCustomService : Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// Resolved once in the constructor; every read and most writes in this class go through
        /// it.
        /// </summary>
        EFEx.CrudRepositoryBase _repo;
        /// <summary>
        /// Current warehouse configuration. Order-number generation and the WH_ID of new status
        /// rows use it.
        /// </summary>
        WHConfigQueryDTO _whModel;

        /// <summary>
        /// Id last passed to Init. CheckExist uses it in its error message.
        /// </summary>
        string orderId;
        /// <summary>
        /// Header loaded by Init. It is null when the id does not exist, which CheckExist turns
        /// into a BusinessException.
        /// </summary>
        tt_valvatra_maintenance_order order;
        /// <summary>
        /// Detail row set by InitDetail or by CreateDetail. CheckDetailExist, CheckDetailStatus and
        /// DeleteDetail read it.
        /// </summary>
        tt_valvatra_maintenance_order_detail detail;
        /// <summary>
        /// Status rows of one order, loaded by InitOrderStatuss inside UpdateStatus.
        /// </summary>
        List<maintenance_order_status> statuss;

        /// <summary>
        /// Reads UserContext again on each access, so it always reflects the current session user.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return UserContext.GetLoginUser();
            }
        }

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<QueryMaintenanceOrderDTO> Search(SearchParameters queryparameters)
        {
            // Loads one page of headers according to the search parameters, then maps them to
            // query DTOs.
            return WmsAutoMapper.Mapper.Map<List<tt_valvatra_maintenance_order>, List<QueryMaintenanceOrderDTO>>(_repo.GetByPage<tt_valvatra_maintenance_order>(queryparameters).ToList());
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="MaintenanceOrderDto"></param>
        /// <returns></returns>
        public EditMaintenanceOrderDTO SaveMaintenanceOrder(EditMaintenanceOrderDTO MaintenanceOrderDto)
        {
            var currentUser = UserContext.GetLoginUser();

            // There are three paths. An id that exists updates that header. An id with no header
            // behind it gets a newly generated id, and the header is inserted. An empty id also
            // gets a new id and an insert.
            if (!string.IsNullOrEmpty(MaintenanceOrderDto.MAINTENANCE_ORDER_ID))
            {
                var model = _repo.GetByID<tt_valvatra_maintenance_order>(MaintenanceOrderDto.MAINTENANCE_ORDER_ID);
                if (null == model)
                {
                    var addModel = new tt_valvatra_maintenance_order();
                    // The supplied id is replaced, so the caller reads the generated id from the
                    // returned DTO.
                    MaintenanceOrderDto.MAINTENANCE_ORDER_ID = NextNumGenService.GetInstance().GenNextNumStr("maintenance_order", _whModel);
                    // Status rows are queued before the header insert. Both are written by the
                    // single Commit at the end of the method.
                    InsertMpStatus(MaintenanceOrderDto.MAINTENANCE_ORDER_ID);
                    WmsAutoMapper.Mapper.Map(MaintenanceOrderDto, addModel);
                    Common.CommonMethod.AutoFillModelData(addModel, Unity);
                    UnitOfWorkWrap.Insert<tt_valvatra_maintenance_order>(addModel);
                }
                else
                {
                    // Copies the DTO onto the loaded entity, then refreshes the auto-filled fields
                    // before the update.
                    WmsAutoMapper.Mapper.Map(MaintenanceOrderDto, model);
                    Common.CommonMethod.AutoFillModelData(model, Unity);
                    _repo.Update(model);
                }
            }
            else
            {
                var addModel = new tt_valvatra_maintenance_order();
                MaintenanceOrderDto.MAINTENANCE_ORDER_ID = NextNumGenService.GetInstance().GenNextNumStr("maintenance_order", _whModel);
                var MaintenanceOrderStatus = Common.CommonMethod.GetSysCodeDictonary("MaintenanceOrderStatus", Unity);
                InsertMpStatus(MaintenanceOrderDto.MAINTENANCE_ORDER_ID);
                WmsAutoMapper.Mapper.Map(MaintenanceOrderDto, addModel);
                WmsAutoMapper.Mapper.Map(MaintenanceOrderDto, addModel);
                Common.CommonMethod.AutoFillModelData(addModel, Unity);
                UnitOfWorkWrap.Insert<tt_valvatra_maintenance_order>(addModel);
            }
            // Commits everything queued on either path in one step.
            Common.ApplicationService.AppServiceCommon.Commit(this);
            return MaintenanceOrderDto;
        }

        /// <summary>
        /// 编辑页面所需数据接口(维护表头)
        /// </summary>
        /// <param name="MaintenanceOrderId"></param>
        /// <returns></returns>
        public EditMaintenanceOrderDTO GetMaintenanceOrderEditDTOById(string MaintenanceOrderId)
        {
            return WmsAutoMapper.Mapper.Map<tt_valvatra_maintenance_order, EditMaintenanceOrderDTO>(
                _repo.GetByID<tt_valvatra_maintenance_order>(MaintenanceOrderId));
        }

        /// <summary>
        /// 订单详情
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<tt_valvatra_maintenance_order_detail> GetOrderDetails(SearchParameters queryparameters)
        {
            return _repo.GetByPage<tt_valvatra_maintenance_order_detail>(queryparameters).ToList();
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public bool DeleteMaintenanceOrderById(List<object[]> keyValues)
        {
            // The first element of each key array is taken as the order id. Every other element is
            // ignored.
            var ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());

            }
            //解冻明细级的数据
            foreach (var item in _repo.GetByQuery<tt_valvatra_maintenance_order_detail>(d => ids.Contains(d.MAINTENANCE_ORDER_ID)))
            {

                // Details are passed to UnHold while they still exist, because they are deleted in
                // the steps that follow.
                UnHold(item);
            }

            // Deletes status rows, then details, then headers, and commits all of them in one
            // step.
            _repo.Delete<maintenance_order_status>(d => ids.Contains(d.MAINTENANCE_ORDER_ID));
            _repo.Delete<tt_valvatra_maintenance_order_detail>(d => ids.Contains(d.MAINTENANCE_ORDER_ID));
            _repo.Delete<tt_valvatra_maintenance_order>(d => ids.Contains(d.MAINTENANCE_ORDER_ID));
            UnitOfWork.Commit();
            return true;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public bool CloseMaintenanceOrderById(List<object[]> keyValues)
        {
            var ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            var currentUser = UserContext.GetLoginUser();
            // Headers, details and status rows are read once for all the ids, and each header is
            // then matched against the in-memory status list.
            var models = _repo.GetByQuery<tt_valvatra_maintenance_order>(q => ids.Contains(q.MAINTENANCE_ORDER_ID));
            var details = _repo.GetByQuery<tt_valvatra_maintenance_order_detail>(q => ids.Contains(q.MAINTENANCE_ORDER_ID));
            var statusList = _repo.GetByQuery<maintenance_order_status>(q => ids.Contains(q.MAINTENANCE_ORDER_ID));
            //如果关单(强制),那么在状态中设置状态
            foreach (var item in models)
            {
                // The header status code is forced to 150. Only the status row whose STATUS is
                // also 150 is stamped with the current user and time, and both of its dates are
                // overwritten.
                item.MAINTENANCE_ORDER_STATUS_SC = 150;
                Common.CommonMethod.AutoFillModelData(item, Unity);
                var migration = statusList.FirstOrDefault(w => w.MAINTENANCE_ORDER_ID == item.MAINTENANCE_ORDER_ID && w.STATUS == 150);
                if (migration != null)
                {
                    migration.EXECUTE_BY = currentUser.UserID;
                    migration.EXECUTE_B_DATE = DateTime.Now;
                    migration.EXECUTE_E_DATE = DateTime.Now;
                    Common.CommonMethod.AutoFillModelData(migration, Unity);
                }
            }
            // Every detail of every closed order is passed to UnHold, whatever its status.
            foreach (var item in details)
            {
                UnHold(item);
            }
            UnitOfWork.Commit();
            return true;
        }

        /// <summary>
        /// 维护订单明细列表查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<QueryMaintenanceOrderDetailDTO> SearchVDetail(SearchParameters searchParameters)
        {
            // Pages over the detail list view rather than the detail table, then maps the rows to
            // query DTOs.
            return WmsAutoMapper.Mapper.Map<List<v_valvatra_maintenance_detail_list>, List<QueryMaintenanceOrderDetailDTO>>(_repo
                .GetByPage<v_valvatra_maintenance_detail_list>(searchParameters).ToList());
        }

        /// <summary>
        /// 维护订单详情页面新增/编辑页面所需数据接口
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public EditMaintenanceOrderDetailDTO GetMaintenanceOrderDetailEditDTOById(QueryMaintenanceOrderDetailDTO query)
        {
            // Detail rows have a composite key, so the order id and the line id are both required.
            return WmsAutoMapper.Mapper.Map<tt_valvatra_maintenance_order_detail, EditMaintenanceOrderDetailDTO>(
                _repo.GetByID<tt_valvatra_maintenance_order_detail>(query.MAINTENANCE_ORDER_ID, query.LINE_ID));
        }

        /// <summary>
        /// 维护确认
        /// </summary>
        /// <param name="MaintenanceOrderDetails"></param>
        /// <returns></returns>
        public List<SyncResult> MaintenanceConfirm(
            List<EditMaintenanceOrderDetailDTO> MaintenanceOrderDetails)
        {
            var whConfig = this.Unity.Resolve<WHConfigQueryDTO>();
            var result = new List<SyncResult>();
            // Submitted lines are grouped by order id. Each group is validated and committed on
            // its own, so a group that has already been committed stays committed even when a
            // later group is rejected.
            if (MaintenanceOrderDetails.Any())
            {
                foreach (var item in MaintenanceOrderDetails.GroupBy(g => g.MAINTENANCE_ORDER_ID))
                {
                    //1.维护订单是否存在
                    var maintenanceOrderModel = _repo.GetByID<tt_valvatra_maintenance_order>(item.Key);
                    // An unknown order adds an IS_OK "N" result and moves on to the next group.
                    if (null == maintenanceOrderModel)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inv_000230"), item.Key)//"维护订单[{0}]不存在"
                        });
                        continue;
                    }

                    if (item.Any())
                    {
                        var statusList = _repo.GetByQuery<maintenance_order_status>(q => q.MAINTENANCE_ORDER_ID == item.Key);
                        var details = _repo.GetByQuery<tt_valvatra_maintenance_order_detail>(q => q.MAINTENANCE_ORDER_ID == item.Key);
                        var lineids = item.Select(s => s.LINE_ID).ToList();

                        //校验是否可以操作
                        if (!details.Any() || !details.Where(w => w.MAINTENANCE_ORDER_STATUS_SC < (int)MaintenanceOrderStatus.完成).Any())
                        {

                            result.Add(new SyncResult
                            {
                                IS_OK = "N",
                                ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inv_000231"), item.Key)// "实际维护量数据无法提交，维护订单明细[{0}]的状态不允许进行操作"
                            });
                            continue;
                        }

                        //2.维护订单实际维护量赋值(实际维护量 = 初始实际维护量 + 录入的实际维护量，
                        //如果调用的接口里夹带【表体行号】这个字段，那么只维护表体行号对应的数据)
                        if (lineids.Count == 1 && lineids.First() == 0)
                        {
                            details.ForEach(f =>
                            {
                                f.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.完成;
                                Common.CommonMethod.AutoFillModelData(f, Unity);
                            });
                        }
                        else
                        {
                            //只维护夹带行号的数据
                            details.Where(q => q.MAINTENANCE_ORDER_ID == item.Key && lineids.Contains(q.LINE_ID)).ToList()
                                .ForEach(f =>
                                {
                                    // Copies the submitted DTO with the same LINE_ID onto the
                                    // detail. The detail's resulting MAINTENANCE_QTY is then added
                                    // to the header's actual quantity. A null quantity makes the
                                    // decimal cast throw.
                                    WmsAutoMapper.Mapper.Map(item.First(i => i.LINE_ID == f.LINE_ID), f);
                                    f.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.完成;
                                    Common.CommonMethod.AutoFillModelData(f, Unity);
                                    maintenanceOrderModel.ACTUAL_MAINTENANCE_QTY += (decimal)f.MAINTENANCE_QTY;
                                });
                        }

                        //3.维护订单明细状态重新计算维护订单头状态 开放，部分完工，完成
                        var migraStatusList = details.Select(s => s.MAINTENANCE_ORDER_STATUS_SC).Distinct().ToList();
                        if (migraStatusList.Count == 1)
                        {
                            maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC = migraStatusList.First();
                        }
                        else if (migraStatusList.Contains((int)MaintenanceOrderStatus.完成))
                        {
                            maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.部分完工;
                        }

                        //更新状态记录表中已达到的状态的执行信息
                        statusList.Where(w => w.STATUS <= maintenanceOrderModel.MAINTENANCE_ORDER_STATUS_SC && w.STATUS != (int)MaintenanceOrderStatus.开放).ToList().ForEach(f =>
                        {
                            f.EXECUTE_BY = LoginUser.UserID;
                            // An existing end date other than DateTime.MinValue is kept; otherwise
                            // the end date becomes now. A missing begin date then takes the end
                            // date, so an unstamped row gets the same time for both.
                            f.EXECUTE_E_DATE = f.EXECUTE_E_DATE.HasValue && DateTime.MinValue != f.EXECUTE_E_DATE.Value ? f.EXECUTE_E_DATE : DateTime.Now;
                            f.EXECUTE_B_DATE = f.EXECUTE_B_DATE.HasValue && DateTime.MinValue != f.EXECUTE_B_DATE.Value ? f.EXECUTE_B_DATE : f.EXECUTE_E_DATE;
                            Common.CommonMethod.AutoFillModelData(f, Unity);
                        });

                        //4.冻结行数据需要解冻
                        foreach (var l in details.Where(q => lineids.Contains(q.LINE_ID)).ToList())
                        {
                            UnHold(l);
                        }

                        Common.CommonMethod.AutoFillModelData(maintenanceOrderModel, Unity);
                        // Commits this order's changes before the next group is processed.
                        UnitOfWork.Commit();
                        result.Add(new SyncResult
                        {
                            IS_OK = "Y",
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 修改后保存
        /// </summary>
        /// <param name="details"></param>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public List<SyncResult> SaveDetails(List<MaintenanceOrderInvDataDTO> details, string orderId)
        {
            var results = new List<SyncResult>();
            // Loads the header once. The same entity is handed to GenerateOrderEditDto on every
            // iteration, so expected quantities accumulate across items.
            var order = Get(orderId);
            var maxLineId = GetDetailMaxLineId(orderId).GetValueOrDefault() + 1;
            foreach (var item in GenerateMaintenanceOrderDetails(details, order, maxLineId))
            {
                try
                {
                    // ProhibitCommit comes before CreateDetail and Edit, which both call
                    // UnitOfWork.Commit themselves. ResetCommit and the shared Commit run only
                    // after both calls succeed.
                    UnitOfWorkWrap.ProhibitCommit();
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        // When the order's IS_AUTO_HOLD is "Y", Hold is called on each generated
                        // detail before the detail is created.
                        Hold(item);
                    }
                    CreateDetail(item);
                    // Adds this detail's quantity to the header's expected quantity and saves the
                    // header. Example: expected 10 with items of 3 and 4 sends 13 on the first
                    // iteration and 17 on the second.
                    Edit(GenerateOrderEditDto(order, item.MAINTENANCE_QTY.GetValueOrDefault(), true));
                    UnitOfWorkWrap.ResetCommit();
                    Common.ApplicationService.AppServiceCommon.Commit(this);
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    // On any exception Reset is called, and the item is reported as IS_OK "N" with
                    // the exception message.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.SaveMaintenanceDetails:" + JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
            return results;
        }

        /// <summary>
        /// 明细页签批量删除(能删多少是多少，不影响整体)
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailsAsPossible(List<QueryMaintenanceOrderDetailDTO> details)
        {
            var results = new List<SyncResult>();
            //删除的DTO里的MAINTENANCE_QTY值空值
            var order = Get(details.First().MAINTENANCE_ORDER_ID);
            // Details are loaded once before the loop. The quantity to subtract and the row passed
            // to UnHold come from these loaded rows.
            var orderDetails = GetDetails(details.First().MAINTENANCE_ORDER_ID);
            foreach (var item in details)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // An entry with no matching loaded detail throws here. The catch below reports
                    // it as IS_OK "N".
                    var detail = orderDetails.First(a => a.MAINTENANCE_ORDER_ID == item.MAINTENANCE_ORDER_ID && a.LINE_ID == item.LINE_ID);
                    // DeleteDetail refuses rows that are not 开放, so such rows leave the expected
                    // quantity unchanged.
                    DeleteDetail(item.MAINTENANCE_ORDER_ID, (decimal)item.LINE_ID);
                    // Subtracts the deleted line's quantity from the header's expected quantity.
                    // Example: expected 17 minus a line of 4 gives 13.
                    Edit(GenerateOrderEditDto(order, detail.MAINTENANCE_QTY.GetValueOrDefault(), false));
                    if (order.IS_AUTO_HOLD == "Y")
                    {
                        UnHold(detail);
                    }
                    UnitOfWorkWrap.ResetCommit();
                    Common.ApplicationService.AppServiceCommon.Commit(this);
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                    LogEx.LogInfo("AbnormalWorkOrderAppService.DeleteDetailsAsPossible:" + JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
            return results;
        }

        /// <summary>
        /// 维护订单状态记录表赋值
        /// </summary>
        /// <param name="orderId"></param>
        private void InsertMpStatus(string orderId)
        {
            // One status row is created for each entry in the MaintenanceOrderStatus dictionary.
            // SEQ_NO runs 10, 20, 30 and so on, following the dictionary's enumeration order.
            var maintenanceOrderStatus = Common.CommonMethod.GetSysCodeDictonary("MaintenanceOrderStatus", Unity);
            var status = 10;
            foreach (var item in maintenanceOrderStatus)
            {
                var addModel = new maintenance_order_status();
                addModel.GUID = Guid.NewGuid().ToString("N");
                addModel.MAINTENANCE_ORDER_ID = orderId;
                addModel.SEQ_NO = status;
                // The dictionary key is parsed with Convert.ToInt32, so each key must be numeric
                // text.
                addModel.STATUS = Convert.ToInt32(item.Key);
                addModel.STATUS_NAME = item.Value;
                addModel.WH_ID = _whModel.WH_GID;
                //如果当前的状态为开放状态,则自动填充账号和时间信息
                if (addModel.STATUS == (int)MaintenanceOrderStatus.开放)
                {
                    // Only the 开放 row is stamped with the current user and time when it is
                    // created; the other rows wait to be reached.
                    addModel.EXECUTE_BY = LoginUser.UserID;
                    addModel.EXECUTE_B_DATE = DateTime.Now;
                    addModel.EXECUTE_E_DATE = DateTime.Now;
                }
                Common.CommonMethod.AutoFillModelData(addModel, Unity);
                // Rows are only queued here. The caller's commit writes them.
                UnitOfWorkWrap.Insert<maintenance_order_status>(addModel);
                status += 10;
            }
        }

        /// <summary>
        /// 维护订单ORDER生成EDIT
        /// </summary>
        /// <param name="order"></param>
        /// <param name="qty"></param>
        /// <param name="isAdd"></param>
        /// <returns></returns>
        private EditMaintenanceOrderDTO GenerateOrderEditDto(tt_valvatra_maintenance_order order, decimal qty, bool isAdd)
        {
            // Changes EXPECT_MAINTENANCE_QTY on the passed entity itself before mapping, so the
            // entity and the returned DTO both carry the new value.
            if (isAdd)
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY + qty;
            }
            else
            {
                order.EXPECT_MAINTENANCE_QTY = order.EXPECT_MAINTENANCE_QTY - qty;

            }
            return WmsAutoMapper.Mapper.Map<tt_valvatra_maintenance_order, EditMaintenanceOrderDTO>(order);
        }

        #region 维护订单主表操作

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        public void Init(string orderId)
        {
            this.orderId = orderId;
            // Loads the header into the shared field. The result may be null, which CheckExist
            // catches.
            this.order = Get(orderId);
        }

        /// <summary>
        /// 检测是否存在
        /// </summary>
        private void CheckExist()
        {
            // Depends on Init having run first, because both order and orderId are read from the
            // fields.
            if (order == null)
                throw new BusinessException(string.Format(WebUI.C.R("{0}[{1}]不存在或已删除"), WebUI.C.R("MAINTENANCE_ORDER_ID"), orderId));
        }

        /// <summary>
        /// 检测必填字段
        /// </summary>
        /// <param name="order"></param>
        private void CheckReqired(EditMaintenanceOrderDTO order)
        {
            // Only OWNER_ID is enforced for headers.
            if (string.IsNullOrEmpty(order.OWNER_ID))
            {
                throw new BusinessException(string.Format(WebUI.C.R("{0}不能为空"), WebUI.C.R("OWNER_ID")));
            }
        }

        /// <summary>
        /// 检测明细必填字段
        /// </summary>
        /// <param name="detail"></param>
        private void CheckReqired(EditMaintenanceOrderDetailDTO detail)
        {
            if (string.IsNullOrEmpty(detail.MAINTENANCE_ORDER_ID))
            {
                throw new BusinessException(string.Format(WebUI.C.R("{0}不能为空"), WebUI.C.R("MAINTENANCE_ORDER_ID")));
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="order"></param>
        public void Edit(EditMaintenanceOrderDTO order)
        {
            // Init runs after the required-field check and before CheckExist, so the existence
            // check reads the header that belongs to this DTO.
            CheckReqired(order);
            Init(order.MAINTENANCE_ORDER_ID);
            CheckExist();

            SetDefault(order);
            // UpdateStatus works from the DTO's expected and actual quantities, so both must be
            // set before Edit is called.
            UpdateStatus(order);//计算订单状态并更新状态记录
            WmsAutoMapper.Mapper.Map<EditMaintenanceOrderDTO, tt_valvatra_maintenance_order>(order, this.order);
            // ConvertNULL runs after mapping and before auto-fill, on the same entity that is then
            // updated and committed.
            Common.CommonMethod.ConvertNULL(this.order);
            Common.CommonMethod.AutoFillModelData(this.order, Unity);

            _repo.Update(this.order);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 在状态列表中找到执行进度的对应状态，如果前置状态没有执行完成(包括开放状态)，则将值更新到状态列表栏中对应的状态上，同时也维护执行人、开始执行日期、完成执行日期
        /// </summary>
        /// <param name="order"></param>
        public void UpdateStatus(EditMaintenanceOrderDTO order)
        {
            // Writes the computed status back into the DTO. The mapping in Edit then copies it
            // onto the header.
            GenerateOrderStatus(order);
            // Loads the status rows into the shared statuss field. This relies on orderId having
            // been set by Init in Edit.
            InitOrderStatuss(orderId);
            // Uses the same stamping rule as MaintenanceConfirm: every reached status except 开放.
            // Dates that are already set and are not DateTime.MinValue are kept.
            statuss.Where(w => w.STATUS <= order.MAINTENANCE_ORDER_STATUS_SC && w.STATUS != (int)MaintenanceOrderStatus.开放).ToList().ForEach(f =>
            {
                f.EXECUTE_BY = LoginUser.UserID;
                f.EXECUTE_E_DATE = f.EXECUTE_E_DATE.HasValue && DateTime.MinValue != f.EXECUTE_E_DATE.Value ? f.EXECUTE_E_DATE : DateTime.Now;
                f.EXECUTE_B_DATE = f.EXECUTE_B_DATE.HasValue && DateTime.MinValue != f.EXECUTE_B_DATE.Value ? f.EXECUTE_B_DATE : f.EXECUTE_E_DATE;
                Common.CommonMethod.AutoFillModelData(f, Unity);
            });

            UnitOfWork.Commit();
        }

        /// <summary>
        /// 生成订单状态(根据预期维护量和实际维护量取得当前订单最新状态)
        /// </summary>
        /// <param name="order"></param>
        private void GenerateOrderStatus(EditMaintenanceOrderDTO order)
        {
            // Starts at 开放 and then applies two checks. Expected 10 and actual 10 gives 完成.
            // Expected 10 and actual 4 gives 部分完工. Actual 0 stays 开放, and so does actual greater
            // than expected.
            order.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.开放;
            if (order.EXPECT_MAINTENANCE_QTY == order.ACTUAL_MAINTENANCE_QTY && order.ACTUAL_MAINTENANCE_QTY > 0)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.完成;
            }
            if (order.EXPECT_MAINTENANCE_QTY > order.ACTUAL_MAINTENANCE_QTY && order.ACTUAL_MAINTENANCE_QTY > 0)
            {
                order.MAINTENANCE_ORDER_STATUS_SC = (int)MaintenanceOrderStatus.部分完工;
            }
        }
        #endregion

        #region

        /// <summary>
        /// 获取维护过程状态单对象
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public List<maintenance_order_status> GetStatuss(string orderId)
        {
            // Returns every status row of the order, in whatever order the query yields.
            return _repo.GetByQuery<maintenance_order_status>(n => n.MAINTENANCE_ORDER_ID == orderId).ToList();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        private void InitOrderStatuss(string orderId)
        {
            this.statuss = GetStatuss(orderId);
        }
        #endregion

        #region 维护订单明细表操作

        /// <summary>
        /// 获取维护订单表头对象
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public tt_valvatra_maintenance_order Get(string orderId)
        {
            return _repo.GetByID<tt_valvatra_maintenance_order>(orderId);
        }

        /// <summary>
        /// 获取维护订单明细对象
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public tt_valvatra_maintenance_order_detail GetDetail(string orderId, decimal lineId)
        {
            // Returns null when no row matches the key pair.
            return _repo.GetByID<tt_valvatra_maintenance_order_detail>(orderId, lineId);
        }

        public List<tt_valvatra_maintenance_order_detail> GetDetails(string orderId)
        {
            // Returns all detail rows of the order, unpaged.
            return _repo.GetByQuery<tt_valvatra_maintenance_order_detail>(n => n.MAINTENANCE_ORDER_ID == orderId).ToList();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        private void InitDetail(string orderId, decimal lineId)
        {
            this.detail = GetDetail(orderId, lineId);
        }

        /// <summary>
        /// 检测订单明细是否存在
        /// </summary>
        private void CheckDetailExist(string orderId, decimal lineId)
        {
            // Relies on InitDetail having set the field. The parameters are used only in the error
            // message.
            if (detail == null)
                throw new BusinessException(string.Format(WebUI.C.R("{0}[{1}]{2}[{3}]不存在或已删除"), WebUI.C.R("MAINTENANCE_ORDER_ID"), orderId, WebUI.C.R("LINE_ID"), lineId));
        }

        /// <summary>
        /// 检测订单状态是否允许删除
        /// </summary>
        private void CheckDetailStatus()
        {
            // Only detail rows in status 开放 may be deleted.
            if (detail.MAINTENANCE_ORDER_STATUS_SC != (int)MaintenanceOrderStatus.开放)
            {
                throw new BusinessException(string.Format(WebUI.C.R("{0}[{1}]{2}[{3}]不是开放状态不允许删除"), WebUI.C.R("MAINTENANCE_ORDER_ID"), detail.MAINTENANCE_ORDER_ID, WebUI.C.R("LINE_ID"), detail.LINE_ID));
            }
        }

        /// <summary>
        /// 生成维护订单明细行号
        /// </summary>
        public decimal GenerateDetailMaxLineId()
        {
            //明细表数据越来越多，所以要做自动生成ID值取最大的就行了
            return GetDetailMaxLineId(order.MAINTENANCE_ORDER_ID).GetValueOrDefault() + 1;
        }

        /// <summary>
        /// 获取订单明细最大行号
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public decimal? GetDetailMaxLineId(string orderId)
        {
            //明细表数据越来越多，所以要做自动生成ID值取最大的就行了
            return _repo.GetQueryableByQuery<tt_valvatra_maintenance_order_detail>(n => n.MAINTENANCE_ORDER_ID == orderId).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }

        /// <summary>
        /// 手动添加订单明细，校验数据并样式透出
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public decimal CreateDetail(EditMaintenanceOrderDetailDTO detail)
        {
            // Only the order id is checked; the line id and the other values are taken as given.
            CheckReqired(detail);
            // Loads the header into the shared field, but does not check that it exists.
            Init(detail.MAINTENANCE_ORDER_ID);
            SetDetailDefault(detail);
            //行号沿用传入的值
            detail.LINE_ID = detail.LINE_ID;
            // The mapped entity replaces the shared detail field and is inserted and committed at
            // once. Its LINE_ID is returned.
            this.detail = WmsAutoMapper.Mapper.Map<EditMaintenanceOrderDetailDTO, tt_valvatra_maintenance_order_detail>(detail);
            Common.CommonMethod.AutoFillModelData(this.detail, Unity);
            _repo.Insert(this.detail);
            UnitOfWork.Commit();
            return this.detail.LINE_ID;
        }

        /// <summary>
        /// 生成订单明细
        /// </summary>
        /// <param name="data"></param>
        /// <param name="order"></param>
        /// <param name="maxLineId"></param>
        /// <returns></returns>
        public List<EditMaintenanceOrderDetailDTO> GenerateMaintenanceOrderDetails(List<MaintenanceOrderInvDataDTO> data, tt_valvatra_maintenance_order order, decimal maxLineId)
        {
            // Null or empty input returns an empty list, so SaveDetails then does nothing.
            if (data is null || !data.Any())
            {
                return new List<EditMaintenanceOrderDetailDTO>();
            }

            // OWNER_ID, SKU_ID and LOC are always grouping fields. The names in
            // MAINTENANCE_DIMENSION are appended to them.
            var groupItems = new List<string> { "OWNER_ID", "SKU_ID", "LOC" };
            //根据参数设置是否需要根据批次汇总
            if (!string.IsNullOrEmpty(order.MAINTENANCE_DIMENSION))
            {
                groupItems.AddRange(order.MAINTENANCE_DIMENSION.Split(",").ToList());
            }
            //根据参数设置是否需要按照维护项目拆成多条明细数据
            var maintenanceItems = !string.IsNullOrEmpty(order.MAINTENANCE_ITEM) ? order.MAINTENANCE_ITEM.Split(",").ToList() : new List<string> { "" };

            var retureValues = new List<EditMaintenanceOrderDetailDTO>();

            //汇总
            var groupDic = new Dictionary<string, List<MaintenanceOrderInvDataDTO>>();
            foreach (var item in data)
            {
                var clone = new MaintenanceOrderInvDataDTO();
                // Each clone is built with the grouping field names. The key GenerateUniqueKey
                // produces from it decides the group, so items whose clones yield the same key are
                // summed together.
                clone.Extend(item, string.Empty, false, null, groupItems.ToArray());
                var key = Common.CommonMethod.GenerateUniqueKey(clone);
                if (!groupDic.ContainsKey(key))
                {
                    groupDic.Add(key, new List<MaintenanceOrderInvDataDTO>());
                }
                groupDic[key].Add(item);
            }
            //依照汇总的数据生成维护明细
            foreach (var item in groupDic)
            {
                // Each group's AVAILABLE_QTY values are summed, and that total becomes the
                // MAINTENANCE_QTY of every detail split from the group.
                var summaryQty = item.Value.Sum(d => d.AVAILABLE_QTY);
                var flag = true;//只有第一条明细带上库存数据,拆分添加时可以鉴别哪行数据是填充库存的
                foreach (var item1 in maintenanceItems)
                {
                    var firstData = item.Value.First();
                    var maintenanceOrderDetail = WmsAutoMapper.Mapper.Map<MaintenanceOrderInvDataDTO, EditMaintenanceOrderDetailDTO>(firstData);
                    maintenanceOrderDetail.MAINTENANCE_ITEM = item1;
                    maintenanceOrderDetail.MAINTENANCE_ORDER_ID = order.MAINTENANCE_ORDER_ID;
                    maintenanceOrderDetail.MAINTENANCE_QTY = summaryQty;
                    maintenanceOrderDetail.LINE_ID = maxLineId++;
                    if (flag)
                    {
                        // Only the first detail of each group carries the group's source inventory
                        // rows.
                        maintenanceOrderDetail.InvData = item.Value.ToList();
                        flag = false;
                    }
                    retureValues.Add(maintenanceOrderDetail);
                }
            }
            return retureValues;
        }

        public MaintenanceOrderCustomService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        { _repo = unity.Resolve<EFEx.CrudRepositoryBase>(); _whModel = Common.CommonMethod.GetCurrentWhConfig(unity); }


        /// <summary>
        /// 删除明细行
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        public void DeleteDetail(string orderId, decimal lineId)
        {
            // The sequence is: load the detail, check that it exists, check that it is 开放, then
            // load and check its header. Only then is the row deleted and committed.
            InitDetail(orderId, lineId);
            CheckDetailExist(orderId, lineId);
            CheckDetailStatus();
            Init(detail.MAINTENANCE_ORDER_ID);
            CheckExist();
            UnitOfWorkWrap.Delete<tt_valvatra_maintenance_order_detail>(detail);
            UnitOfWorkWrap.Commit();
        }
    }
    #endregion
}
