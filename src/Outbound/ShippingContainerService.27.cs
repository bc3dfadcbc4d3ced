/*
 * Cancels scanned serial numbers for shipping containers, imports container measurements, assigns
 * a sorting port and marks a container as converged. Both cancel paths read
 * shipping_serial_detail_history rows that carry the container id in SSHD_UDF1 and have status
 * New. They group those rows by order, owner and SKU and pass each group's serials to
 * ShippingSerialService, calling SetProcessData before CancelScanSerial. The import handles each
 * row on its own: it creates a missing container or overwrites positive decimal fields on an
 * existing one, and it collects failures instead of stopping. AssignSorting and Converge work on
 * the current order checked by CheckExist and commit through _unitofWork.
 */
#region using
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.RuleEngine;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Fillter;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Allocation;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.WebUI;
using WebUI = Quantum.FrameWorkCore.WebUI.C;
#endregion

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region ShippingContainerCancelScanSerial

        /// <summary>
        /// Caps the serials cancelled per container/order/owner/SKU key at the summed REVIEW_QTY.
        /// For example, two detail rows for one key with REVIEW_QTY 2 and 3 give 5, so at most the
        /// first 5 matching New history rows are cancelled.
        /// </summary>
        public void ShippingContainerCancelScanSerial(List<shipping_container_detail> details)
        {
            var shippingSerialService = _unity.Resolve<ShippingSerialService>();

            // This is a lazy sequence, used inside the query below as a membership filter on
            // SSHD_UDF1.
            var shippingContainerIds = details.Select(n => n.SHIPPING_CONTAINER_ID);
            // Loaded once for all containers; each key group then filters this list in memory
            // instead of querying again.
            var historyList = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => shippingContainerIds.Contains(n.SSHD_UDF1)
                   && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList();

            //先按货主, item对出库单资料进行汇总, 再依次找出需释放扫序列号数
            foreach (var detailsGroup in details.GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID, n.OWNER_ID, n.SKU_ID }))
            {
                var key = detailsGroup.Key;
                int reviewQty = Convert.ToInt32(detailsGroup.Sum(n => n.REVIEW_QTY));

                var list = historyList.Where(n => n.SSHD_UDF1 == key.SHIPPING_CONTAINER_ID
                    && n.SHIPPING_ORDER_ID == key.SHIPPING_ORDER_ID
                    && n.OWNER_ID == key.OWNER_ID
                    && n.SKU_ID == key.SKU_ID).Take(reviewQty);
                foreach (var itemGroup in list.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    // SetProcessData runs before each CancelScanSerial so the serial service acts
                    // on this order, owner and SKU.
                    shippingSerialService.SetProcessData(itemGroup.Key, key.OWNER_ID, key.SKU_ID);
                    shippingSerialService.CancelScanSerial(itemGroup.Select(n => n.SERIAL_NO).ToList(), "Y");
                }
            }
        }

        /// <summary>
        /// Has no quantity cap: every New history row of the container is cancelled, narrowed to
        /// serialList only when the list is non-empty. A null or empty list means all of the
        /// container's New serials.
        /// </summary>
        public void ShippingContainerCancelScanSerial(string shippingContainerId, List<string> serialList)
        {
            var filter = new DefaultLambdaExpression<shipping_serial_detail_history>(
                            n => n.SSHD_UDF1 == shippingContainerId
                            && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New);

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
                shippingSerialService.SetProcessData(key.SHIPPING_ORDER_ID, key.OWNER_ID, key.SKU_ID);
                shippingSerialService.CancelScanSerial(group.Select(n => n.SERIAL_NO).ToList(), "Y");
            }
        }
        #endregion
        /// <summary>
        /// Returns one [item, message] pair for each row that threw. Rows that succeed add nothing,
        /// so an empty list means every row went through. With an empty operation no import setting
        /// is loaded, so the insert and update permission checks are skipped and BuildImportData
        /// leaves the row unchanged.
        /// </summary>
        public List<object> SaveImportShippingContainerMeasure(string operation, List<ShippingContainerMeasureEditDTO> shippingContainerList)
        {
            List<object> retList = new List<object>();
            var shippingContainerIds = shippingContainerList.Select(n => n.SHIPPING_CONTAINER_ID);
            var allShippingContainerList = _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
            var statusNotAllowModify = new List<int?> { ShippingContainerStatus.Shipped, CommonStatus.Closed };
            var repImportSetting = _unity.Resolve<CrudRepository<import_setting>>();
            var repImportSettingDetail = _unity.Resolve<CrudRepository<import_setting_detail>>();

            var importSetting = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(repImportSetting, repImportSettingDetail, operation);
            foreach (var item in shippingContainerList)
            {
                try
                {
                    var container = allShippingContainerList.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID);
                    if (container == null)
                    {
                        // IS_INSERT_DATA must be "Y" to create a container that does not exist
                        // yet.
                        if (importSetting != null && "Y" != importSetting.IS_INSERT_DATA)
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000372"));
                        }
                        this.Create(item.Map<ShippingContainerMeasureEditDTO, ShippingContainerEditDTO>(new ShippingContainerEditDTO()), true);
                    }
                    else
                    {
                        // IS_UPDATE_DATA must be "Y" to change an existing container.
                        if (importSetting != null && "Y" != importSetting.IS_UPDATE_DATA)
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000373"));
                        }
                        // A null STATUS is compared as 0.
                        if (statusNotAllowModify.Contains(container.STATUS ?? 0))
                        {
                            throw new BusinessException(WebUI.C.R("Outbound_000374"));
                        }
                        // Negative decimals are rejected before BuildImportData clears the fields
                        // that are not configured for import.
                        CheckImportData(item);

                        BuildImportData(importSetting, item);

                        var shippingPropertyList = typeof(shipping_container).GetPropertyInfosFromCache();
                        var shippingDecimalPropertyList = shippingPropertyList.Where(n => n.PropertyType == typeof(decimal?) || n.PropertyType == typeof(decimal));
                        var shippingOtherPropertyList = shippingPropertyList.Where(n => n.PropertyType != typeof(decimal?) && n.PropertyType != typeof(decimal));
                        // Every non-decimal property name is excluded, so only the decimal
                        // properties are candidates for the copy from the import row.
                        container.Extend(item, isExplicitMap: false, excludeProperties: shippingOtherPropertyList.Select(n => n.Name).ToArray());

                        // Sets a decimal on the container only when the row holds a value greater
                        // than 0. A null or 0 value in the row is skipped by this loop.
                        foreach (var shippingPropertyInfo in shippingDecimalPropertyList)
                        {
                            var pName = shippingPropertyInfo.Name;
                            var propertyInfo = typeof(ShippingContainerMeasureEditDTO).GetPropertyInfoFromCache(pName);
                            // Container properties that have no property of the same name on the
                            // row are skipped.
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
                        // Each updated row is committed and logged on its own, so a later failing
                        // row does not undo earlier ones.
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

        /// <summary>
        /// Changes the passed row in place and returns that same instance. Every property whose
        /// name is not a FIELD_ID marked IS_IMPORT = "Y" and IS_UPDATE_DATA = "Y" is set to null. A
        /// setting with no detail rows throws.
        /// </summary>
        private object BuildImportData(import_setting importSetting, object item)
        {
            if (importSetting == null)
            {
                return item;
            }

            var importSettingDetail = importSetting.import_setting_detail;
            if (importSettingDetail == null || importSettingDetail.Count() == 0)
            {
                throw new BusinessException(String.Format(WebUI.C.R("Outbound_000375"), importSetting.IMPORT_SETTING_ID));
            }

            // Matches FIELD_ID to property names exactly, case included.
            var stringList = importSettingDetail.Where(s => s.IS_IMPORT == "Y" && s.IS_UPDATE_DATA == "Y").Select(n => n.FIELD_ID);
            var shippingInfo = item;
            var propertyInfolist = shippingInfo.GetType().GetProperties();

            foreach (PropertyInfo info in propertyInfolist)
            {
                if (stringList.Contains(info.Name))
                {
                    continue;
                }
                info.SetValue(shippingInfo, null);
            }
            return shippingInfo;
        }

        /// <summary>
        /// Checks only properties whose type is plain decimal. Nullable decimals have the type name
        /// "Nullable`1", so this check passes over them. A value that fails to parse stays 0 and is
        /// accepted.
        /// </summary>
        private void CheckImportData(object item)
        {
            var typeList = item.GetType().GetProperties();

            foreach (PropertyInfo info in typeList)
            {
                var tempvalue = info.GetValue(item);
                if (info.PropertyType.Name == "Decimal")
                {
                    decimal tempdecimal = default;
                    decimal.TryParse(tempvalue.ToString(), out tempdecimal);
                    if (tempdecimal < 0)
                    {
                        throw new BusinessException(string.Format(WebUI.C.R("Outbound_000376"), WebUI.C.R(info.Name)));
                    }

                }
            }
        }

        /// <summary>
        /// CheckExist runs first so that _order is the container's record. The port is assigned
        /// before validation, and if CheckSortingValid throws, the commit is never reached.
        /// </summary>
        public void AssignSorting(string sortingPort)
        {
            CheckExist();
            _order.SORTING_PORT = sortingPort;
            CheckSortingValid();
            _unitofWork.Commit();
        }

        private void CheckSortingValid()
        {
            if (string.IsNullOrWhiteSpace(_order.SORTING_PORT))
            {
                throw new BusinessException(string.Format(WebUI.C.R("Outbound_000377"), _order.SHIPPING_CONTAINER_ID));
            }
            // The port must match a GRID_PORT_ID in GridPortList, not just be non-blank.
            if (!GridPortList.Any(n => n.GRID_PORT_ID == _order.SORTING_PORT))
            {
                throw new BusinessException(string.Format(WebUI.C.R("Outbound_000378"), _order.SHIPPING_CONTAINER_ID, _order.SORTING_PORT));
            }
        }
        #region Converge

        /// <summary>
        /// Only a container in Load status can be converged.
        /// </summary>
        public void Converge()
        {
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.Load);
            ConvergeMain();
        }

        /// <summary>
        /// Order of steps: validate the location, set the status to Converged, then reuse an
        /// existing converge task id or create a new one before UpdateConvergetTask. The user and
        /// time are stamped last, and one commit saves all of it.
        /// </summary>
        private void ConvergeMain()
        {
            CheckLocConverge();

            this.Order.LOC_CONVERGE_STATUS = EnumExtensions.Ordinal(ShippngContainerLocConvergeStatus.Converged);


            // Reuses the task id of another container with the same customer and converge
            // location, so those containers share one converge task.
            _convergeTaskId = GetLocConvergeTaskId();
            if (string.IsNullOrEmpty(_convergeTaskId))
            {
                NewConvergeTaskId();
            }
            UpdateConvergetTask();

            this.Order.CONVERGE_BY = User.UserID;
            this.Order.CONVERGE_DATE = DateTime.Now;
            _unitofWork.Commit();
        }

        /// <summary>
        /// Looks only at containers in PartPick or Pick status that already have a task id. Returns
        /// the first such id, or null when there is none.
        /// </summary>
        private string GetLocConvergeTaskId()
        {
            var status = new int?[] { ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick };
            return _repo.GetQueryableByQuery<shipping_container>(n => n.CUSTOMER_ID == this.Order.CUSTOMER_ID
                && n.LOC_CONVERGE == this.Order.LOC_CONVERGE && status.Contains(n.STATUS)
                && !string.IsNullOrEmpty(n.LOC_CONVERGE_TASK_ID)).Select(n => n.LOC_CONVERGE_TASK_ID).FirstOrDefault();
        }

        /// <summary>
        /// Returns false at once when there is no order or it has no converge location. IsWave is
        /// set only on the paths that reach a wave check, so otherwise it keeps the caller's value.
        /// </summary>
        public bool IsLocConvergeFull(ref bool IsWave)
        {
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
            // Full only when no container at this converge location is still un-converged; the
            // current container is counted too, because it shares the location.
            if (_repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == this.Order.LOC_CONVERGE &&
                    n.LOC_CONVERGE_STATUS != colsedStatus).Any() == false)
            {
                // With exactly one wave, the location is full when the customer has no pick task
                // in that wave outside Cancelled or Picked. With any other wave count, IsWave
                // becomes false and this step leaves the result false.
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
                    IsWave = false;
                }
            }

            if (IsCnovergeFull)
            {
                return IsCnovergeFull;
            }
            // Fallback when the first check did not find the location full: with a single wave,
            // the result comes from IsAllWaveConvergeCompleted and is also kept in
            // IsWaveConvergeCompleted. For example, two waves with unconverged containers skip
            // both checks and return false, leaving IsWave unchanged.
            if (WaveIds.Count == 1)
            {
                IsWaveConvergeCompleted = IsAllWaveConvergeCompleted(WaveIds.First());

                IsCnovergeFull = IsWaveConvergeCompleted.Value;
                IsWave = true;
            }
            return IsCnovergeFull;
        }
        #endregion
    }
}
