/*
 * Manages outbound shipping containers: it spreads scanned serial numbers over the orders picked
 * into a container and cancels them again, imports container measures under an import setting's
 * field permissions, assigns sorting ports and runs the location-converge cycle. Converge sets a
 * container's converge status to Colsed and takes its converge task id from a sibling container of
 * the same customer and converge location, or draws a new id, then commits. IsLocConvergeFull and
 * CustomerReleaseGridPort later read these statuses to decide when converging is finished and when
 * the customer's held grid ports can be released. Most members work on the current container in
 * Order/_order, which callers load through CheckExist or SetData. Changes are stored only when
 * _unitofWork.Commit runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Reflection;
using Dapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Transaction.UnitOfWork;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.WorkContext;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.IService.Report;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Agv;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Raw;
using Enum = System.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        public void ShippingContainerScanSerial(string shippingContainerId, string skuId, List<string> serialList)
        {
            // Finds every pick that put this SKU into the container, then the orders behind those
            // picks, and for those orders loads the order lines and the serial history already
            // recorded for the SKU.
            var pickIds = _repo
                          .GetByQuery<shipping_container_detail>(
                              n => n.SHIPPING_CONTAINER_ID == shippingContainerId && n.SKU_ID == skuId)
                          .Select(n => n.PICK_ID);
            var picks = _repo.GetByQuery<shipping_pick_detail>(
                n => pickIds.Contains(n.PICK_ID));
            var orderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct();
            var items = _repo.GetByQuery<shipping_order_detail>(
                n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
            var serials = _repo.GetQueryableByQuery<shipping_serial_detail_history>(
                n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId).ToList();
            // Rejects the scan when it holds more serials than remain unscanned. For example, 10
            // picked with 4 already scanned leaves room for 6, so 7 serials give 7 - 10 + 4 = 1 >
            // 0 and the call throws; the message reports 7 against 6.
            if (serialList.Count - items.Sum(n => n.PICKED_QTY) + serials.Count > 0)
            {
                throw new BusinessException(string.Format(
                    C.R("Outbound_000371"),
                    shippingContainerId,
                    skuId,
                    serialList.Count,
                    items.Sum(n => n.PICKED_QTY) - serials.Count));
            }
            var processor = _unity.Resolve<ShippingSerialService>();
            // Groups are keyed by order, owner and SKU, so each ShippingSerialService call covers
            // one order line set.
            var group = items.GroupBy(n => new
            {
                n.SHIPPING_ORDER_ID,
                n.SKU_OWNER_ID,
                n.SKU_ID
            });

            // Running offset into serialList; serials are handed out to the groups in list order.
            var shippingSerialCount = 0;
            foreach (var item in group)
            {
                // Stops as soon as all supplied serials have been given out, so later groups are
                // not processed.
                if (serialList.Count <= shippingSerialCount)
                {
                    break;
                }

                var key = item.Key;
                processor.SetProcessData(key.SHIPPING_ORDER_ID, key.SKU_OWNER_ID, key.SKU_ID);
                var serialCount = serials.Where(n =>
                    n.SHIPPING_ORDER_ID == key.SHIPPING_ORDER_ID &&
                    n.SKU_OWNER_ID == key.SKU_OWNER_ID &&
                    n.SKU_ID == key.SKU_ID).Count();
                // Remaining capacity of this group is its picked quantity minus serials already
                // scanned for it. For example, with remaining capacities 3 and 5 and 6 serials,
                // the first group gets serials 0-2 and the second gets 3-5, because Take(5) yields
                // only what is left.
                var serviceQty = Convert.ToInt32(item.Sum(n => n.PICKED_QTY) - serialCount);
                
                // SetProcessData must run first, because ScanSerial works on the order, owner and
                // SKU set there.
                processor.ScanSerial(serialList.Skip(shippingSerialCount).Take(serviceQty).ToList(),shippingContainerId);
                shippingSerialCount += serviceQty;
            }
        }

        /// <summary>
        /// Changes the passed object in place and returns the same reference. Without a setting,
        /// the import row is used unchanged.
        /// </summary>
        private object BuildImportData(import_setting importSetting, object item)
        {
            if (importSetting == null)
            {
                return item;
            }

            var fields = importSetting.import_setting_detail;
            // A setting with no field details is treated as misconfigured, so the import row fails
            // instead of being written with every field cleared.
            if (fields == null || fields.Count() == 0)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000375"), importSetting.IMPORT_SETTING_ID));
            }

            // Only fields flagged both importable and updatable ("Y"/"Y") keep their imported
            // value.
            var hasPermissions = fields.Where(s => s.IS_IMPORT == "Y" && s.IS_UPDATE_DATA == "Y").Select(n => n.FIELD_ID);

            foreach (var prop in item.GetType().GetProperties())
            {
                if (!hasPermissions.Contains(prop.Name))
                {
                    // Every other property is set to null, so later copying steps see it as not
                    // supplied.
                    prop.SetValue(item, null);
                }
            }

            return item;
        }

        private void CheckImportData(object item)
        {
            foreach (var prop in item.GetType().GetProperties())
            {
                object value = prop.GetValue(item);
                // This compares the CLR type name, so only non-nullable decimal properties are
                // checked; decimal? reports "Nullable`1" and is skipped. A value that does not
                // parse leaves number at zero and passes.
                if (prop.PropertyType.Name == "Decimal")
                {
                    decimal number = decimal.Zero;
                    decimal.TryParse(value.ToString(), out number);
                    if (number < decimal.Zero)
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000376"), C.R(prop.Name)));
                    }
                }
            }
        }

        public void AssignSorting(string sortingPort)
        {
            CheckExist();
            _order.SORTING_PORT = sortingPort;
            // Validation runs after the assignment and before Commit, so an invalid port throws
            // before anything is stored.
            CheckSortingValid();

            _unitofWork.Commit();
        }

        private void CheckSortingValid()
        {
            if (string.IsNullOrWhiteSpace(_order.SORTING_PORT))
            {
                throw new BusinessException(string.Format(
                    C.R("Outbound_000377"),
                    _order.SHIPPING_CONTAINER_ID));
            }

            // The port must appear in GridPortList by GRID_PORT_ID; a blank port was already
            // rejected above.
            if (!GridPortList.Any(n => n.GRID_PORT_ID == _order.SORTING_PORT))
            {
                throw new BusinessException(string.Format(
                    C.R("Outbound_000378"),
                    _order.SHIPPING_CONTAINER_ID, _order.SORTING_PORT));
            }
        }

        /// <summary>
        /// Set only by IsLocConvergeFull when the container belongs to exactly one wave; otherwise
        /// it keeps its earlier value, which may be null.
        /// </summary>
        public bool? IsWaveConvergeCompleted { get; set; }

        public void Converge()
        {
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.Load, false);
            ConvergeMain();
        }

        private void ConvergeMain()
        {
            CheckLocConverge();
            // The status is set before the task id is chosen. CheckLocConverge has just required
            // the InCenter status, so a second Converge on the same container throws there.
            Order.LOC_CONVERGE_STATUS = (decimal)ShippngContainerLocConvergeStatus.Colsed.Ordinal();

            // Looks for a task id already used by a PartPick or Pick container of the same
            // customer and converge location, so containers converging together share one task.
            // FirstOrDefault returns null when none is found, which leads to a new number.
            _convergeTaskId = GetLocConvergeTaskId();
            if (string.IsNullOrEmpty(_convergeTaskId))
            {
                NewConvergeTaskId();
            }

            // UpdateConvergetTask keeps any task id the container already has, so the shared or
            // new id is only written into an empty field.
            UpdateConvergetTask();
            Order.CONVERGE_BY = User.UserID;
            Order.CONVERGE_DATE = DateTime.Now;

            _unitofWork.Commit();
        }

        private string GetLocConvergeTaskId()
        {
            var status = new int?[]
            {
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick,
            };
            return _repo.GetQueryableByQuery<shipping_container>(n => n.CUSTOMER_ID == Order.CUSTOMER_ID
                                                                      && n.LOC_CONVERGE == Order.LOC_CONVERGE
                                                                      && status.Contains(n.STATUS)
                                                                      && !string.IsNullOrEmpty(n
                                                                          .LOC_CONVERGE_TASK_ID))
                        .Select(n => n.LOC_CONVERGE_TASK_ID)
                        .FirstOrDefault();
        }

        /// <summary>
        /// Does nothing unless the current container has a converge location and its converge
        /// status is Colsed.
        /// </summary>
        public void CustomerReleaseGridPort()
        {
            if (this.Order == null)
            {
                return;
            }
            if(string.IsNullOrEmpty(this.Order.LOC_CONVERGE))
            {
                return;
            }
            decimal? colsedStatus = (decimal)ShippngContainerLocConvergeStatus.Colsed.Ordinal();

            if (this.Order.LOC_CONVERGE_STATUS != colsedStatus)
            {
                return;
            }

            // Grid ports of type "70" that are on Hold for this customer are the release
            // candidates.
            var customerGridPorts = _repo.GetByQuery<grid_port>(q => q.GRID_PORT_TYPE == "70"
                                                                  && q.CUSTOMER_ID == this.Order.CUSTOMER_ID
                                                                  && q.STATUS == GridPortStatus.Hold).ToList();
            if (customerGridPorts.Any())
            {
                // Only containers holding orders whose source is "YK" decide the release. The
                // chain narrows containers, then their details, then order ids to that source, and
                // back to the containers holding those orders.
                var cs = _repo.GetQueryableByQuery<shipping_container>(n => n.CUSTOMER_ID == this.Order.CUSTOMER_ID).ToList();
                var containerIds = cs.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
                var ass = _repo.GetByQuery<shipping_container_detail>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID)).ToList();
                var orderids = ass.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                orderids = _repo.GetQueryableByQuery<shipping_order>(q => orderids.Contains(q.SHIPPING_ORDER_ID)
                                    && q.SHIPPING_ORDER_SOURCE_SC == "YK").Select(s => s.SHIPPING_ORDER_ID).ToList();

                if (!orderids.Any())
                {
                    return;
                }
                ass = ass.Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                var ykContainerIds = ass.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                cs = cs.Where(w => ykContainerIds.Contains(w.SHIPPING_CONTAINER_ID)).ToList();

                // The release needs every such container of the customer to be Colsed; a single
                // container in another converge status keeps all the ports held.
                var isRelease = !cs.Where(w => w.LOC_CONVERGE_STATUS != colsedStatus).Any();


                if (cs.Any()&&isRelease)
                {
                    customerGridPorts.ForEach(f =>
                    {
                        // Releasing puts the port back to New and clears its customer so it can be
                        // assigned again. All candidate ports are updated and committed together.
                        f.STATUS = GridPortStatus.New;
                        f.CUSTOMER_ID = null;
                        f.UPDATED_BY = User.UserID;
                        f.UPDATED_DATE = DateTime.Now;
                        _repo.Update(f);
                    });
                    _unitofWork.Commit();
                }

            }

        }

        public bool HasDetail
        {
            get
            {
                // The result is cached in _hasDetail after the first query. With no Order loaded
                // nothing is cached, the getter returns false, and the next call queries again.
                if (!_hasDetail.HasValue)
                {
                    if (this.Order != null)
                    {
                        _hasDetail = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID).Any();
                    }
                }
                return _hasDetail.GetValueOrDefault();
            }
        }

        /// <summary>
        /// 新集货任务号 (next number S_CONTAINER_LOC_CONVERGE_TASK of the warehouse).
        /// </summary>
        private void NewConvergeTaskId()
        {
            // The generated number is stored in _convergeTaskId for UpdateConvergetTask to write
            // onto the container.
            _convergeTaskId = _unity.Resolve<NextNumGenService>().GenNextNumStr(NextNumGenService.SHIPPING_CONTAINER_LOC_CONVERGE_TASK, CommonMethod.GetWh(_unity));
        }

        /// <summary>
        /// 波次集货完成: every pick task of the wave for this container's customer is Cancelled or
        /// Picked (no more containers will come, as IsLocConvergeFull checks) and every container
        /// holding the wave's goods for that customer is Converged.
        /// </summary>
        private bool IsAllWaveConvergeCompleted(string waveId)
        {
            var completedWavePickTaskStatus = new[] { WaveTaskStatus.Cancelled, WaveTaskStatus.Picked };
            // Any task of this customer in the wave that is neither Cancelled nor Picked means the
            // wave is still open.
            if (_repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => n.CUSTOMER_ID == this.Order.CUSTOMER_ID && n.WAVE_ID == waveId
                && completedWavePickTaskStatus.Contains(n.TASK_STATUS) == false).Any())
            {
                return false;
            }
            decimal? convergedStatus = EnumExtensions.Ordinal(ShippngContainerLocConvergeStatus.Converged);
            // Container ids are taken from the whole wave, and the customer filter is applied to
            // the containers in the next query.
            var containerIds = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.WAVE_ID == waveId)
                .Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            return !_repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID)
                && n.CUSTOMER_ID == this.Order.CUSTOMER_ID && n.LOC_CONVERGE_STATUS != convergedStatus).Any();
        }

        private void UpdateConvergetTask()
        {
            // An existing converge task id is never overwritten.
            if (!string.IsNullOrEmpty(this.Order.LOC_CONVERGE_TASK_ID))
            {
                return;
            }
            this.Order.LOC_CONVERGE_TASK_ID = _convergeTaskId;
        }

        public List<List<shipping_container>> GetConvergeTaskGroupContainers(bool isWave)
        {
            if (isWave)
            {
                // The wave branch uses only the first entry of WaveIds; First throws when WaveIds
                // is empty.
                var waveid = this.WaveIds.First();

                decimal? colsedStatus = (decimal)ShippngContainerLocConvergeStatus.Colsed.Ordinal();
                var containerIds = _repo.GetQueryableByQuery<shipping_container_detail>(w => w.WAVE_ID == waveid)
                    .Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                // Picked containers of the wave that still lack a task id are grouped by customer
                // and converge location. A group is kept only if every container in it is Colsed,
                // so one unclosed container holds back its whole location group.
                return _repo.GetByQuery<shipping_container>(q => containerIds.Contains(q.SHIPPING_CONTAINER_ID)
                                                              && q.CUSTOMER_ID == this.Order.CUSTOMER_ID
                                                              && q.STATUS == ShippingContainerStatus.Pick
                                                              && string.IsNullOrEmpty(q.LOC_CONVERGE_TASK_ID))
                    .GroupBy(g => new { g.CUSTOMER_ID, g.LOC_CONVERGE })
                    .Where(n => !n.Any(m => m.LOC_CONVERGE_STATUS != colsedStatus))
                    .Select(s => s.ToList())
                    .ToList();
                
            }
            else
            {
                // The non-wave branch always returns one inner list, which may be empty, with the
                // Pick containers of the current customer and converge location that have no task
                // id. It does not filter on converge status.
                var list = new List<List<shipping_container>>();
                list.Add(_repo.GetByQuery<shipping_container>(n => n.CUSTOMER_ID == Order.CUSTOMER_ID
                                                               && n.LOC_CONVERGE == Order.LOC_CONVERGE
                                                               && n.STATUS == ShippingContainerStatus.Pick
                                                               && string.IsNullOrEmpty(n.LOC_CONVERGE_TASK_ID)));
                return list;
            }
        }

        public void CheckLocConverge()
        {
            // A New or PartPick container that is InCenter but has no converge location is
            // rejected with its own message, ahead of the general status check below.
            if (new[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }.Contains(this.Order.STATUS.GetValueOrDefault())
                &&
                this.Order.LOC_CONVERGE_STATUS == (decimal)ShippngContainerLocConvergeStatus.InCenter.Ordinal() &&
                string.IsNullOrEmpty(this.Order.LOC_CONVERGE)
                )
            {
                throw new BusinessException(string.Format(C.R("Outbound_000379"),
                    C.R("SHIPPING_CONTAINER_ID"), this.Order.SHIPPING_CONTAINER_ID));
            }

            //待集货才检查
            if (this.Order.LOC_CONVERGE_STATUS != (decimal)ShippngContainerLocConvergeStatus.InCenter.Ordinal())
            {
                throw new BusinessException(string.Format(C.R("Outbound_000380"),
                    C.R("SHIPPING_CONTAINER_ID"), this.Order.SHIPPING_CONTAINER_ID));
            }
        }

        public List<string> GetWaveIds(List<string> shippingContainerIds)
        {
            // Null or empty input gives an empty list without querying.
            if (shippingContainerIds == null || shippingContainerIds.Count == 0)
            {
                return new List<string>();
            }

            // Returns the distinct non-empty wave ids across the given containers; details without
            // a wave are ignored.
            return _repo.GetQueryableByQuery<shipping_container_detail>(n =>
                                                              shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) &&
                                                              !string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID)
                                                          .Distinct()
                                                          .ToList();
        }

        public void UpdateLpn(string lpnNo, string isUnitofWorkCommit = "Y")
        {
            CheckExist();
            this.Order.LPN_NO = lpnNo;
            // Only the exact string "Y" commits; any other value leaves the LPN change to
            // whichever unit of work commits later.
            if(isUnitofWorkCommit == "Y")
            {
                _unitofWork.Commit();
            }
        }


        public void DeleteShippingContainerDetail(string shippingContainerId,
            List<ShippingContainerDetailQueryDTO> details, List<shipping_pick_detail> picks)
        {
            // An empty detail list is rejected before SetData, so nothing is loaded or changed.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000382"));
            }

            SetData(shippingContainerId);
            foreach (var pick in picks)
            {
                var currentDetails = details.Where(w => w.PICK_ID == pick.PICK_ID).ToList();
                // Each pick's flags are reset using only the details that belong to that pick, and
                // each reset is committed before the next pick. If a later pick or DeleteDetails
                // fails, the earlier resets stay stored.
                ResetPickFlag(pick, currentDetails);
                Commit();
            }
            DeleteDetails(details);
            OperationLog(new List<string> { shippingContainerId }, "OutboundInfoService_000432");
        }

        public List<string> GetShippingOrderIds(string shippingContainerId)
        {
            return _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId)
                        .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
        }
        public void SetLpnNo(string lpnNo)
        {
            // Unlike UpdateLpn, this neither checks that the container exists nor commits. A null
            // Order or an empty lpnNo leaves the value unchanged.
            if (this.Order != null && !string.IsNullOrEmpty(lpnNo))
            {
                this.Order.LPN_NO = lpnNo;
            }
        }


        public void ShippingContainerCancelScanSerial(string shippingContainerId, List<string> serialList)
        {
            // Candidate serials are history rows with status New whose SSHD_UDF1 equals the
            // container id.
            var filter = new DefaultLambdaExpression<shipping_serial_detail_history>(
                            n => n.SSHD_UDF1 == shippingContainerId
                            && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New);

            // A null or empty serialList cancels every New serial recorded for the container;
            // otherwise only the listed serial numbers are cancelled.
            if (serialList != null && serialList.Count() > 0)
            {
                filter.Contains("SERIAL_NO", serialList);
            }

            var historyList = _repo.GetQueryableByQuery<shipping_serial_detail_history>(filter.GetExpression()).ToList();
            var shippingSerialService = _unity.Resolve<ShippingSerialService>();

            //先按货主, item对出库单资料进行汇总, 再依次找出需释放扫序列号数
            foreach (var group in historyList.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.OWNER_ID, n.SKU_ID }))
            {
                var key = group.Key;
                // SetProcessData is called for each order, owner and SKU group before
                // CancelScanSerial, which works on that scope.
                shippingSerialService.SetProcessData(key.SHIPPING_ORDER_ID, key.OWNER_ID, key.SKU_ID);
                shippingSerialService.CancelScanSerial(group.Select(n => n.SERIAL_NO).ToList(), "Y");
            }
        }

        public void ShippingContainerCancelScanSerial(List<shipping_container_detail> details)
        {
            var shippingSerialService = _unity.Resolve<ShippingSerialService>();

            var shippingContainerIds = details.Select(n => n.SHIPPING_CONTAINER_ID);
            // All New serial history for every listed container is loaded once, then split in
            // memory for each detail group below.
            var historyList = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => shippingContainerIds.Contains(n.SSHD_UDF1)
                   && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList();

            //先按货主, item对出库单资料进行汇总, 再依次找出需释放扫序列号数
            foreach (var detailsGroup in details.GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID, n.OWNER_ID, n.SKU_ID }))
            {
                var key = detailsGroup.Key;
                // The total review quantity of a group caps how many serials are cancelled for it.
                // For example, REVIEW_QTY 2 with five matching history rows cancels only the first
                // two rows returned.
                int reviewQty = Convert.ToInt32(detailsGroup.Sum(n => n.REVIEW_QTY));

                var list = historyList.Where(n => n.SSHD_UDF1 == key.SHIPPING_CONTAINER_ID
                    && n.SHIPPING_ORDER_ID == key.SHIPPING_ORDER_ID
                    && n.OWNER_ID == key.OWNER_ID
                    && n.SKU_ID == key.SKU_ID).Take(reviewQty);
                foreach (var itemGroup in list.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    shippingSerialService.SetProcessData(itemGroup.Key, key.OWNER_ID, key.SKU_ID);
                    shippingSerialService.CancelScanSerial(itemGroup.Select(n => n.SERIAL_NO).ToList(), "Y");
                }
            }
        }

        public List<object> SaveImportShippingContainerMeasure(string operation, List<ShippingContainerMeasureEditDTO> shippingContainerList)
        {
            // Collects only the failed rows, each as a pair of the row and its error message; an
            // empty result means every row was saved.
            List<object> retList = new List<object>();
            var shippingContainerIds = shippingContainerList.Select(n => n.SHIPPING_CONTAINER_ID);
            var allShippingContainerList = _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
            var statusNotAllowModify = new List<int?> { ShippingContainerStatus.Shipped, CommonStatus.Closed };
            var repImportSetting = _unity.Resolve<CrudRepository<import_setting>>();
            var repImportSettingDetail = _unity.Resolve<CrudRepository<import_setting_detail>>();

            // With no operation there is no import setting, so insert and update permissions are
            // not checked and BuildImportData leaves rows unchanged.
            var importSetting = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(repImportSetting, repImportSettingDetail, operation);
            foreach (var item in shippingContainerList)
            {
                // Each row is handled on its own, so one failing row is recorded and the rest
                // still go through. Rows that succeed are committed at once.
                try
                {
                    var container = allShippingContainerList.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID);
                    if (container == null)
                    {
                        // An unknown container id is created from the row unless the setting
                        // forbids inserts. This path skips the negative-value check and field
                        // filtering below.
                        if (importSetting != null && "Y" != importSetting.IS_INSERT_DATA)
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000372"));
                        }
                        this.Create(item.Map<ShippingContainerMeasureEditDTO, ShippingContainerEditDTO>(new ShippingContainerEditDTO()), true);
                    }
                    else
                    {
                        if (importSetting != null && "Y" != importSetting.IS_UPDATE_DATA)
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000373"));
                        }
                        // Containers that are Shipped or Closed cannot be changed; a null status
                        // is compared as 0.
                        if (statusNotAllowModify.Contains(container.STATUS ?? 0))
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000374"));
                        }
                        CheckImportData(item);

                        // Removes the values of fields the setting does not allow to be updated
                        // before anything is copied onto the container.
                        BuildImportData(importSetting, item);

                        var shippingPropertyList = typeof(shipping_container).GetPropertyInfosFromCache();
                        var shippingDecimalPropertyList = shippingPropertyList.Where(n => n.PropertyType == typeof(decimal?) || n.PropertyType == typeof(decimal));
                        var shippingOtherPropertyList = shippingPropertyList.Where(n => n.PropertyType != typeof(decimal?) && n.PropertyType != typeof(decimal));
                        // Extend is passed every non-decimal shipping_container property as
                        // excluded, so non-decimal fields are not taken from the import row.
                        container.Extend(item, isExplicitMap: false, excludeProperties: shippingOtherPropertyList.Select(n => n.Name).ToArray());

                        // Decimal fields are then written only when the row's value is positive.
                        // For example, an imported weight of 0 or null leaves the stored weight as
                        // it was, and a DTO without a matching property is skipped.
                        foreach (var shippingPropertyInfo in shippingDecimalPropertyList)
                        {
                            var pName = shippingPropertyInfo.Name;
                            var propertyInfo = typeof(ShippingContainerMeasureEditDTO).GetPropertyInfoFromCache(pName);
                            if (propertyInfo == null)
                            {
                                continue;
                            }
                            var itemValue = propertyInfo.GetValue(item);
                            if (itemValue == null || Convert.ToDecimal(itemValue) <= 0)
                            {
                                continue;
                            }
                            shippingPropertyInfo.SetValue(container, itemValue);
                        }
                        AutoFillModelData(container);
                        _unitofWork.Commit();
                        OperationLog(new List<string>() { item.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000430", "SHIPPING_CONTAINER", isBatch: true);
                    }
                }
                catch (Exception e)
                {
                    retList.Add(new List<object> { item, e.Message });
                }
            }
            return retList;
        }

        public bool IsLocConvergeFull(ref bool IsWave)
        {
            // Returns false when there is no current container or it has no converge location;
            // IsWave is not changed.
            if (Order == null)
            {
                return false;
            }
            if (String.IsNullOrEmpty(this.Order.LOC_CONVERGE))
            {
                return false;
            }
            bool IsCnovergeFull = false;
            decimal? colsedStatus = EnumExtensions.Ordinal(ShippngContainerLocConvergeStatus.Converged);
            // The first test asks whether every container at this converge location is Converged.
            // Only then, with exactly one wave, is the location full once all of the customer's
            // pick tasks in that wave are Cancelled or Picked.
            if (_repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == this.Order.LOC_CONVERGE &&
                    n.LOC_CONVERGE_STATUS != colsedStatus).Any() == false)
            {
                if (WaveIds.Count == 1)
                {
                    var waveId = WaveIds.First();
                    var completedWavePickTaskStatus = new[] { WaveTaskStatus.Cancelled, WaveTaskStatus.Picked };
                    IsCnovergeFull = _repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n =>
                        n.CUSTOMER_ID == this.Order.CUSTOMER_ID && n.WAVE_ID == waveId
                        && completedWavePickTaskStatus.Contains(n.TASK_STATUS) == false).Any() == false;
                    IsWave = true;
                }
                else
                {
                    // With several or no waves, IsWave is set to false and the location does not
                    // count as full on this path.
                    IsWave = false;
                }
            }

            if (IsCnovergeFull)
            {
                return IsCnovergeFull;
            }
            // If the location is not full yet and the container belongs to one wave, the wave-wide
            // check decides instead. Its result is also stored in IsWaveConvergeCompleted for
            // callers.
            if (WaveIds.Count == 1)
            {
                IsWaveConvergeCompleted = IsAllWaveConvergeCompleted(WaveIds.First());

                IsCnovergeFull = IsWaveConvergeCompleted.Value;
                IsWave = true;
            }
            return IsCnovergeFull;
        }
    }
}
