/*
 * Creates, copies, edits, deletes and queries shipping containers with their detail rows and their
 * status-history rows, which are shipping_container_status rows whose ORDER_ID holds the container
 * ID. Creation maps an edit DTO to a container, picks or checks its ID, inserts it, and then
 * inserts one status row per active system-code process; the New status is stamped with the
 * current time and user. Instance state links the methods: _order holds the container being worked
 * on, and CheckCreateMode, CheckHasAttached, the private Delete and Create(details) all read it,
 * so GetOrder or Create must set it first. The public deletes release pick workload before
 * removing rows and report each container as a SyncResult rather than stopping at the first
 * failure. The copy operation clones queried containers under new IDs, moves their details to the
 * clones and marks the originals.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ExtendModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 拣货装车清单
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// Looks a container up by SCONTAINER_UDF2 first and falls back to SHIPPING_CONTAINER_ID
        /// only when nothing matches there, so a UDF2 match wins over an ID match; returns null
        /// when neither matches.
        /// </summary>
        public shipping_container GetContainer3(string shippingContainerId)
        {
            var item= _repo.Get<shipping_container>(n => n.SCONTAINER_UDF2 == shippingContainerId);
            if (item == null)
            {
                item = _repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);
            }
            return item;
        }

        /// <summary>
        ///  获取出货容器列表
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        /// <returns></returns>
        public List<shipping_container> GetContainers(List<string> shippingContainerIds)
        {
            // Returns one entity per ID in the list that exists; unknown IDs are simply absent
            // from the result.
            return _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
        }

        /// <summary>
        /// LPN拆合
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        public string ShippingContainerCopy(SearchParameters seachParameters)
        {
            // Any exception is caught at the end and returned as text ("message-inner exception"),
            // so callers get a string in both the success and the failure case rather than an
            // exception.
            try
            {
               
                BaseDataServiceEx baseDm = _unity.Resolve<BaseDataServiceEx>();
                // The query DTOs drive the copy: each one becomes a new container, while the
                // entities loaded next supply the details and status rows to clone.
                List<ShippingContainerQueryDTO> queryList = baseDm.GetQueryModeList<shipping_container, ShippingContainerQueryDTO>(seachParameters, "", null, "PC");

                // An empty result returns a localized message instead of throwing, and nothing is
                // written.
                if (queryList == null || !queryList.Any())
                {
                    return C.R("未找到符合条件的数据");
                }
                //容器数据（原）
                List<shipping_container> listContainer = _repo.GetByPage<shipping_container>(seachParameters, "", false).ToList();

                // Status rows are matched on ORDER_ID, not SHIPPING_CONTAINER_ID, because status
                // history is keyed by the container ID in that column.
                var scids = listContainer.Select(d => d.SHIPPING_CONTAINER_ID);

                //明细数据（原）
                List<shipping_container_detail> listContainerDetail = _repo.GetQueryableByQuery<shipping_container_detail>(d => scids.Contains(d.SHIPPING_CONTAINER_ID)).ToList();

                //状态数据（原）
                List<shipping_container_status> listContainerStatus = _repo.GetQueryableByQuery<shipping_container_status>(d => scids.Contains(d.ORDER_ID)).ToList();

                //创建容器数据（新）
                List<shipping_container> listOutContainers = new List<shipping_container>();
                //创建容器状态数据（新）
                List<shipping_container_status> listStatus = new List<shipping_container_status>();

                List<ShippingContainerDetailQueryDTO> detailDto = new List<ShippingContainerDetailQueryDTO>();

                //整理数据
                foreach (ShippingContainerQueryDTO item in queryList)
                {
                    #region 处理容器主档
                    // Each source container gets a fresh ID; the same ID is written to its copied
                    // details and copied status rows so all three stay linked.
                    var newid = GenerateId();

                    shipping_container con = listContainer.Find(x => x.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID);
                    var details = listContainerDetail.FindAll(x => x.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID);
                 
                    item.SHIPPING_CONTAINER_ID = newid;
                    // The clone starts with an empty SCONTAINER_UDF2. GetContainer3 searches that
                    // field first, so clearing it keeps the clone from answering a UDF2 lookup.
                    item.SCONTAINER_UDF2 = "";
                    item.CONTAINER_BINDING_TYPE = "B2C";
                    item.Details = new List<ShippingContainerDetailQueryDTO>();
                    // The line above assigns an empty list, but this mapping replaces it; the
                    // details are then re-pointed to the new ID.
                    item.Details = details.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>();

                    item.Details.ForEach(x => {
                        x.SHIPPING_CONTAINER_ID = newid;
                    });

                    #region 处理容器状态
                    //获取全部状态
                    listContainerStatus.FindAll(p => p.ORDER_ID == con.SHIPPING_CONTAINER_ID).ForEach(p => {
                        shipping_container_status status = new shipping_container_status()
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = newid,
                            SEQ_NO = p.SEQ_NO,
                            STATUS = p.STATUS,
                            STATUS_NAME = p.STATUS_NAME
                        };

                        // Like fresh creation, the New status row is stamped as already executed
                        // now by the current user.
                        if (status.STATUS == ShippingContainerStatus.New)
                        {
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                            status.EXECUTE_BY = User.UserID;
                        }

                        // Statuses up to the copied container's own status are also stamped. For
                        // example, with item.STATUS 30, rows with STATUS 10, 20 and 30 get
                        // timestamps and 40 does not. A STATUS of 0 or below stamps nothing extra.
                        if (item.STATUS > 0 &&
                           status.STATUS <= item.STATUS)
                        {
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                            status.EXECUTE_BY = User.UserID;
                        }

                        // Fills the remaining audit and default columns before the row is queued
                        // for batch insert.
                        CommonMethod.AutoFillModelData<shipping_container_status>(status, _unity);
                        listStatus.Add(status);
                    });
                    #endregion
                    // Collects the re-pointed details of every clone so they can be inserted in
                    // one batch.
                    detailDto.AddRange(item.Details);

                    //标记旧的容器状态为拆合
                    con.STATUS = 150;
                    // The original container is flagged through STATUS, SCONTAINER_UDF3 and
                    // SCONTAINER_UDF4. UDF4 holds the clone's ID, so the copy can be traced from
                    // the original.
                    con.SCONTAINER_UDF3 = "拆合";
                    con.SCONTAINER_UDF4 = newid;
                    #endregion
                }

                // The DTOs, which now carry the new IDs, are mapped back to entities to become the
                // inserted containers.
                List<shipping_container> listOut = queryList.Map<List<ShippingContainerQueryDTO>, List<shipping_container>>();
                List<shipping_container_detail> listDetail = detailDto.Map<List<ShippingContainerDetailQueryDTO>, List<shipping_container_detail>>();

                //当前的容器数据 ， 明细 ， 状态

                _repo.BatchInsert(listOut.ToArray());//新增容器
                _repo.BatchInsert(listStatus.ToArray());//新增容器状态
                _repo.BatchInsert(listDetail.ToArray());//新增容器明细
                // The original details are deleted after the copies are inserted, so the move
                // takes effect when the unit of work commits on the next line.
                _repo.BatchDelete<shipping_container_detail>(d=>scids.Contains(d.SHIPPING_CONTAINER_ID));//删除原来的明细

                _unitofWork.Commit();

                // The success message lists every source ID and every new ID, each group joined
                // with "|".
                return C.R("拆合完成-容器ID【" + string.Join("|", scids) + "】|目标容器【" + string.Join("|", listOut.Select(d => d.SHIPPING_CONTAINER_ID)) + "】");
            }
            catch (Exception e)
            {
                return e.Message + "-" + e.InnerException?.ToString();
            }
        }

        /// <summary>
        /// Reads without change tracking, then resolves display names for status and container type
        /// from system codes. A blank type yields a null description instead of a lookup.
        /// </summary>
        public List<ShippingContainerQueryDTO> GetShippingContainers(List<string> shippingContainerIds)
        {
            var source = _unitofWork.DataContext.shipping_container.AsNoTracking()
                .Where(w => shippingContainerIds.Contains(w.SHIPPING_CONTAINER_ID)).ToList();
            var result = source.Map<List<shipping_container>, List<ShippingContainerQueryDTO>>();
            var systatus = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);
            var systype = new SysCodeSetting(SysCodeSetting.CONTAINERS_TYPE, _unity);
            foreach (var item in result)
            {
                item.STATUS_DESC = systatus.GetDetailName(item.STATUS.ToString());
                item.SHIPPING_CONTAINER_TYPE_DESC = string.IsNullOrWhiteSpace(item.SHIPPING_CONTAINER_TYPE)
                    ? null
                    : systype.GetDetailName(item.SHIPPING_CONTAINER_TYPE);
            }

            return result;
        }

        /// <summary>
        /// Container IDs take precedence: order IDs are used only when no container IDs are given,
        /// and if both lists are null or empty an empty list is returned.
        /// </summary>
        public List<ShippingContainerDetailQueryDTO> GetShippingContainerDetails(List<string> shippingContainerIds, List<string> orderids)
        {
            List<shipping_container_detail> source = new List<shipping_container_detail>();

            if (shippingContainerIds != null && shippingContainerIds.Any())
            {
                source = _unitofWork.DataContext.shipping_container_detail.AsNoTracking()
                     .Where(w => shippingContainerIds.Contains(w.SHIPPING_CONTAINER_ID)).ToList();
            }
            else if (orderids != null && orderids.Any())
            {
                source = _unitofWork.DataContext.shipping_container_detail.AsNoTracking()
                    .Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            }

            return source.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>();
        }

        /// <summary>
        /// Applies the dynamic QueryModel to detail rows and returns the container ID of each
        /// matching row, so a container with several matching details appears several times.
        /// </summary>
        public List<string> SearchIdByDetail(QueryModel search)
        {
            return
                _repo.GetQueryableByQuery<shipping_container_detail>().Where(search, "").AsNoTracking()
                    .Select(n => n.SHIPPING_CONTAINER_ID).ToList();
        }

        /// <summary>
        /// Wraps every Create in one database transaction. The unit of work and the transaction
        /// commit only after all DTOs succeed, and any failure rolls the whole batch back and
        /// rethrows the message as a BusinessException.
        /// </summary>
        public List<string> BatchCreate(List<ShippingContainerEditDTO> dtoList)
        {
            var result = new List<string>();
            using (var tr = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var dto in dtoList)
                    {
                        result.Add(Create(dto));
                    }
                    _unitofWork.Commit();
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    tr.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }

            return result;
        }



        /// <summary>
        /// Creates a container from the DTO that BuildPickOrder produces, using the default
        /// arguments of Create(dto).
        /// </summary>
        public string Create()
        {
            return Create(BuildPickOrder());
        }

        /// <summary>
        /// Unless a customer was set (SetData), a container built from picks takes the customer of the picks'
        /// orders, which AddDetails then checks every pick against.
        /// </summary>
        private void SetCustomerOfPicks(List<shipping_pick_detail> picks)
        {
            // A customer already set takes priority, and a null pick list leaves it unchanged.
            if (!string.IsNullOrEmpty(_customerId) || picks == null)
            {
                return;
            }
            var shippingOrderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Takes the CUSTOMER_ID of the first matching order row; with no matching orders,
            // including an empty pick list, _customerId becomes null.
            _customerId = _repo.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                .Select(n => n.CUSTOMER_ID).FirstOrDefault();
        }

        /// <summary>
        /// 拣货单创建装车明细
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public string Create(List<shipping_pick_detail> details, bool isAppointId = true)
        {
            // The flag is set and the customer resolved before the container is created, then the
            // picks are attached to the newly created _order.
            _isCreateOrder = true;
            SetCustomerOfPicks(details);

            var stringid = Create(BuildPickOrder(), isAppointId);

            AddDetails(details);

            // Create(dto) sets _order to the inserted container, so this returns the ID of the
            // container the picks were added to.
            return _order.SHIPPING_CONTAINER_ID;
        }

        /// <summary>
        /// Unlike Create, this upserts by a caller-supplied ID: an existing container gets only its
        /// UDF3 (when non-blank) and update stamps, while a missing one is inserted with defaults.
        /// </summary>
        public string CreateWithContainerId(ShippingContainerEditDTO dto)
        {
            //必输项检查
            CheckRequired(dto);

            shipping_container item = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO, shipping_container>(dto);

            if (string.IsNullOrEmpty(item.SHIPPING_CONTAINER_ID))
            {
                // A blank ID is rejected here because this path never generates one.
                throw new BusinessException(C.R("Outbound_000311"));
            }

            var record = _repo.GetByID<shipping_container>(item.SHIPPING_CONTAINER_ID);

            if (record != null)
            {
                if (!string.IsNullOrWhiteSpace(dto.SCONTAINER_UDF3))
                {
                    record.SCONTAINER_UDF3 = dto.SCONTAINER_UDF3;
                }
                record.UPDATED_DATE = DateTime.Now;
                record.UPDATED_BY = UserSession.UserContext.GetLoginUser().UserID;
                _repo.Update(record);
            }
            else
            {
                SetDefaultFields(item);
                _repo.Insert(item);

                // _order is set only on insert; after an update it keeps whatever it held before.
                _order = item;
            }

            //新增同时 自动写入状态
            SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
            // The following foreach is the body of this if, so status rows are created only for a
            // newly inserted container, never on update.
            if (record == null)
            foreach (var syscode in setting.Details.OrderBy(n => n.SEQ_NO))
            {
                // Only active system codes become status rows, and codes in notIncludeProcess are
                // skipped, the same filter Create(dto) uses.
                if ("Y".Equals(syscode.IS_ACTIVE))
                {
                    int status = Convert.ToInt32(syscode.SYS_CODE);
                    if (notIncludeProcess.Contains(status))
                    {
                        continue;
                    }
                    shipping_container_status orderStatus = new shipping_container_status()
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = item.SHIPPING_CONTAINER_ID,
                        SEQ_NO = syscode.SEQ_NO,
                        STATUS = status,
                        STATUS_NAME = syscode.SYS_CODE_DESCR_CH
                    };

                    if (orderStatus.STATUS == ShippingContainerStatus.New)
                    {
                        orderStatus.EXECUTE_B_DATE = DateTime.Now;
                        orderStatus.EXECUTE_E_DATE = DateTime.Now;
                        orderStatus.EXECUTE_BY = User.UserID;
                    }

                    CommonMethod.AutoFillModelData<shipping_container_status>(orderStatus, _unity);
                    _repo.Insert(orderStatus);
                }
            }
            _unitofWork.Commit();
            return item.SHIPPING_CONTAINER_ID;
        }

        /// <summary>
        /// Throws when a container with this ID already exists; used only when the caller supplies
        /// the ID.
        /// </summary>
        private void CheckAleadyExist(string shippingContainerId)
        {
            if (_repo.GetByID<shipping_container>(shippingContainerId) != null)
            {
                throw new BusinessException(C.R("Outbound_000312"));
            }
        }

        /// <summary>
        /// CUSTOMER_ID and CONTAINER_CREATION_MODE must both be non-empty before any mapping or
        /// insert happens.
        /// </summary>
        private void CheckRequired(ShippingContainerEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.CUSTOMER_ID))
            {
                throw new BusinessException(C.R("Outbound_000313"));
            }
            if (string.IsNullOrEmpty(dto.CONTAINER_CREATION_MODE))
            {
                throw new BusinessException(C.R("Outbound_000314"));
            }
        }

        /// <summary>
        /// Saves changes to the already loaded Order. The device task is sent only after the commit
        /// succeeds, and only if one is configured for the Edit point.
        /// </summary>
        public void Edit()
        {
            CheckExist();
            UpdateOrderByExtendInfo();
            _repo.Update(Order);
            _unitofWork.Commit();
            var deviceInteractiveTask = _unity.Resolve<DeviceInteractiveTaskBase>(Module.ShippingContainer.ToString());
            if (deviceInteractiveTask.HasTask(TaskPoint.Edit))
            {
                deviceInteractiveTask.SendTask(TaskPoint.Edit, Order, Details);
            }

            OperationLog(new List<string>() { Order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000420", TableName.ShippingContainer);
        }

        /// <summary>
        /// The order of steps matters: load, check existence and status, and reject a changed
        /// IS_ORDER_LOAD before the DTO is mapped onto the tracked entity and saved.
        /// </summary>
        public void Edit(ShippingContainerEditDTO dto)
        {
            _order = GetOrder(dto.SHIPPING_CONTAINER_ID);
            CheckExist();
            CheckOrderStatus();
            CheckNotChangeField(dto);
            _order = WmsAutoMapper.Mapper.Map(dto, _order);
            SetDefaultFields(_order);
            _repo.Update(_order);
            _unitofWork.Commit();
            OperationLog(new List<string>() { dto.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000420", TableName.ShippingContainer);
        }

        private void CheckNotChangeField(ShippingContainerEditDTO dto)
        {
            // A blank flag on the DTO is treated as NO. For example, a stored "Y" with a blank DTO
            // value becomes a NO vs Y comparison and throws.
            if (string.IsNullOrEmpty(dto.IS_ORDER_LOAD))
            {
                dto.IS_ORDER_LOAD = CommonVariable.NO;
            }
            if (Order.IS_ORDER_LOAD != dto.IS_ORDER_LOAD)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000315"), C.R($"{nameof(ShippingContainerEditDTO.IS_ORDER_LOAD)}")));
            }
        }

        /// <summary>
        /// All containers share one unit of work that is committed once after the loop. A container
        /// that throws is reported with IS_OK NO and left out of the delete message and the
        /// operation log.
        /// </summary>
        public List<SyncResult> Delete(List<string> shippingContainerIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            List<string> excepts = new List<string>();
            foreach (var item in shippingContainerIds)
            {
                try
                {
                    _order = GetOrder(item);
                    CheckExist();
                    CheckOrderStatus();
                    // Containers created by RF pick or RF review, and containers that still have
                    // detail rows, cannot be deleted through this path.
                    CheckCreateMode();
                    CheckHasAttached();
                    Delete();
                    UpdataStockupReleaseStatus();
                    results.Add(new SyncResult() { DATA_ID = item, IS_OK = CommonVariable.YES });
                }
                catch (Exception e)
                {
                    excepts.Add(item);
                    results.Add(new SyncResult() { DATA_ID = item, IS_OK = CommonVariable.NO, ERROR_MSG = e.Message });
                }
            }
            _unitofWork.Commit();

            // The delete event is sent on a background task, given only the IDs that succeeded.
            new TaskContextWithWh(_unity).RunAsync((taskUnity) =>
           {
               SendDeleteMessage(taskUnity, shippingContainerIds.Where(s => !excepts.Contains(s)).ToList());
           });


            OperationLog(shippingContainerIds.Where(s => !excepts.Contains(s)).ToList(), "OutboundInfoService_000421", TableName.ShippingContainer);
            return results;
        }

        public void SendDeleteMessage(IWmsWorkContext unity, List<string> containerIds)
        {
            var user = Utility.GetLoginUser();
            var userSessionId = Utility.GetUserSessionID();
            var iid = CommonMethod.GetWhGid(unity);
            var messageItems = containerIds.Select(x =>
            {
                // Each message is the JSON object {wid: container ID, iid: warehouse GID}, paired
                // with the container ID in the tuple.
                var msg = JsonConvert.JsonSerializer(new { wid = x, iid }, false);
                return new Tuple<string, string>(msg, x);
            }).ToList();
            MessageTool.SaveEventLogs("WMS", "容器明细删除", messageItems, user, userSessionId, whGid: iid, wh: CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// Each container runs in its own transaction, so one failure does not undo the others.
        /// Allowed statuses are passed on to CheckOrderStatus.
        /// </summary>
        public List<SyncResult> Delete(List<string> shippingContainerIds, params int[] status)
        {
            List<SyncResult> results = new List<SyncResult>();

            foreach (var item in shippingContainerIds)
            {
                using (var tr = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        DeleteMain(new List<string>() { item }, status);
                        tr.Commit();
                        results.Add(new SyncResult() { DATA_ID = item, IS_OK = CommonVariable.YES });
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // The unit of work is reset so entities staged for the failed
                            // container are not saved with a later one. Errors during this cleanup
                            // are only logged at debug level.
                            _unitofWork.Reset();
                            tr.Rollback();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }

                        results.Add(new SyncResult() { DATA_ID = item, IS_OK = CommonVariable.NO, ERROR_MSG = e.Message });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Unlike the other Delete, this path skips the creation-mode and attached-detail checks,
        /// so containers with details can be removed here.
        /// </summary>
        public void DeleteMain(List<string> shippingContainerIds, params int[] status)
        {
            foreach (var item in shippingContainerIds)
            {
                _order = GetOrder(item);
                CheckExist();
                CheckOrderStatus(status);
                Delete();
                UpdataStockupReleaseStatus();
            }
            _unitofWork.Commit();
        }

        private void CheckHasAttached()
        {
            // Rejects the delete when the container still has any detail row.
            if (this.GetDetailsById(_order.SHIPPING_CONTAINER_ID).Count > 0)
            {
                throw new BusinessException(C.R("Outbound_000316"));
            }
        }

        private void CheckCreateMode()
        {
            // The creation mode is compared to the pickCartonType entries for RFPick and RFReview;
            // either match blocks the delete.
            if (_order.CONTAINER_CREATION_MODE == pickCartonType[ShippingContainerCreateMode.RFPick] || _order.CONTAINER_CREATION_MODE == pickCartonType[ShippingContainerCreateMode.RFReview])
            {
                throw new BusinessException(C.R("Outbound_000317"));
            }
        }

        private void Delete()
        {
            //释放工作量
            ResetLoadForPickDetails(this.Details);

            // Deletes the container, its details and its status rows by the same ID. The detail
            // entry uses nameof on shipping_container, which yields the same column name
            // SHIPPING_CONTAINER_ID.
            CommonMethod.Delete(_unity, new Dictionary<Type, string>()
            {
                {typeof(shipping_container), nameof(shipping_container.SHIPPING_CONTAINER_ID)},
                {typeof(shipping_container_detail), nameof(shipping_container.SHIPPING_CONTAINER_ID)},
                {typeof(shipping_container_status), nameof(shipping_container_status.ORDER_ID)},
            }, _order.SHIPPING_CONTAINER_ID);
        }

        public Dictionary<string, List<ShippingOrderQueryDTO>> SearchDetailOrderInfos(List<string> shippingContainerIds)
        {
            // The database groups by (container, order) and keeps the smallest EXTERNAL_ORDER_ID
            // per pair; the rows are then grouped by container in memory. Containers with no
            // details have no dictionary key.
            return _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).AsNoTracking()
                .GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID })
                .Select(n => new { n.Key.SHIPPING_CONTAINER_ID, n.Key.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = n.Min(m => m.EXTERNAL_ORDER_ID) })
                .ToList().GroupBy(n => n.SHIPPING_CONTAINER_ID, (key, g) =>
                {
                    return new { SHIPPING_CONTAINER_ID = key, OrderInfos = g.ToList() };
                }).ToDictionary(n => n.SHIPPING_CONTAINER_ID, n =>
                {
                    return n.OrderInfos.Select(m => new ShippingOrderQueryDTO
                    {
                        SHIPPING_ORDER_ID = m.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = m.EXTERNAL_ORDER_ID
                    }).ToList();
                });
        }

        public List<ShippingContainerDetailQueryDTO> SearchDetailQtyGroupByWave(List<string> waveIds)
        {
            var query = _repo.GetQueryableByQuery<shipping_container_detail>((i) => waveIds.Contains(i.WAVE_ID), false);
            // Only the three needed columns are loaded, then summed per wave in memory, with null
            // quantities counted as 0.
            return query.Select(n => new { n.WAVE_ID, n.SCONTAINER_QTY, n.REVIEW_QTY }).ToList()
                .GroupBy(n => n.WAVE_ID).Select(n =>
                {
                    return new ShippingContainerDetailQueryDTO
                    {
                        WAVE_ID = n.Key,
                        REVIEW_QTY = n.Sum(m => m.REVIEW_QTY ?? 0),
                        SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY ?? 0),
                    };
                }).ToList();
        }

        public string Create(ShippingContainerEditDTO dto, bool isAppointId = false, bool isSetDefault = true, string OwnerId = null)
        {
            CheckRequired(dto);
            if (!string.IsNullOrEmpty(OwnerId))
            {
                // With an owner ID, the owner's default rules fill the DTO before it is mapped, so
                // they affect the stored container.
                var processor = _unity.Resolve<DataDefaultRuleShippingContainerProcessor>();
                processor.Init(OwnerId);
                processor.SetShippingContainerData(dto);
                processor.SetDataDefault(dto);
            }
            shipping_container order = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO, shipping_container>(dto);
            //如果没有指定配送容器Id,此处重新生成一个;并不判断是否存在
            if (!isAppointId || string.IsNullOrEmpty(order.SHIPPING_CONTAINER_ID))
            {
                order.SHIPPING_CONTAINER_ID = string.IsNullOrEmpty(_shippingContainerId) ? GenerateId() : _shippingContainerId;
            }
            else
            {
                CheckAleadyExist(order.SHIPPING_CONTAINER_ID);
            }
            if (isSetDefault)
            {
                SetDefaultFields(order);
            }
            else
            {
                CommonMethod.AutoFillModelData(order, _unity, true, true);
            }
            // _isCommit chooses the direct repository or the wrapped unit of work; the same choice
            // repeats for the status rows and the operation log so all writes go to one place.
            if (_isCommit)
            {
                _repo.Insert(order);
            }
            else
            {
                _unitOfWorkWrap.Insert(order);
            }
            _order = order;
            var allProcess = AllProcess;
            _processes = new List<shipping_container_status>();
            // Processes are ordered by SEQ_NO, so status rows are built in process order.
            foreach (var sys in allProcess.OrderBy(n => n.SEQ_NO))
            {
                if ("Y".Equals(sys.IS_ACTIVE))
                {
                    int status = Convert.ToInt32(sys.SYS_CODE);
                    if (!notIncludeProcess.Contains(status))
                    {
                        var process = new shipping_container_status
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = order.SHIPPING_CONTAINER_ID,
                            SEQ_NO = sys.SEQ_NO,
                            STATUS = status,
                            STATUS_NAME = sys.SYS_CODE_DESCR_CH
                        };
                        if (process.STATUS == ShippingContainerStatus.New)
                        {
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_BY = User.UserID;
                        }
                        //释放状态补时间
                        if (dto.STATUS.HasValue && dto.STATUS > 0 && process.STATUS <= dto.STATUS)
                        {
                            process.EXECUTE_B_DATE = DateTime.Now;
                            process.EXECUTE_E_DATE = DateTime.Now;
                            process.EXECUTE_BY = User.UserID;
                        }
                        CommonMethod.AutoFillModelData(process, _unity, true, true);
                        _processes.Add(process);
                    }
                }
            }
            if (_isCommit)
            {
                _repo.BatchInsert(_processes.ToArray());
            }
            else
            {
                _unitOfWorkWrap.Insert(_processes);
            }

            this.Commit();
            this.OperationLog(new List<string>() { order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000419", "SHIPPING_CONTAINER", _isCommit, _unitOfWorkWrap);
            return order.SHIPPING_CONTAINER_ID;
        }
    }
}
