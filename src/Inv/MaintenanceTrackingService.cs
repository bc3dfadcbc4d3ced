/*
 * Keeps maintenance tracking orders, each a header row with numbered detail lines, and creates,
 * edits, cancels and deletes them through the CRUD repository, committing through the unit of
 * work. Per-order state lives in fields: the current tracking id, the cached header and the cached
 * detail list. Order and Details load that state lazily from _trackingId, so the changing
 * operations first set _trackingId or the header, and some first call Reset to drop an earlier
 * order's cache. Edits, cancels, deletes and detail changes first check that the header exists and
 * has the New status. The search methods return one page of view rows, and two of them add
 * quantities taken from receipt detail history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.DI_Attributes;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Common.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 自动维护跟踪转暂估操作
    /// </summary>
    [Quantum.Applications.DI_Attributes.Service(SwitchKeys.Center, Name = "MaintenanceTrackingService")]
    public class MaintenanceTrackingService : IMaintenanceTrackingService
    {
        /// <summary>
        /// Work context: it resolves the number generator, supplies the warehouse config and is
        /// passed to CommonMethod.AutoFillModelData on every saved entity.
        /// </summary>
        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MaintenanceTrackingService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // Generator that Create uses to number a new order when the caller gives no
            // TRACKING_ID.
            this._nextNumberGenService = unity.Resolve<NextNumGenService>();
            // Warehouse configuration, passed to the number generator with the
            // "MAINTENANCE_TRACKING" key.
            this._whModel = CommonMethod.GetWh(unity);
        }
        /// <summary>
        /// Cached header; when null, Order loads it by _trackingId on the next access.
        /// </summary>
        private maintenance_tracking _maintenanceTracking;
        /// <summary>
        /// Detail entity last built by CreateDetail or loaded by EditDetail.
        /// </summary>
        private maintenance_tracking_detail _maintenanceTrackingDetail;
        /// <summary>
        /// Cached detail lines of the current order; CreateDetail appends each inserted line so
        /// that the next SetMaxLine counts it.
        /// </summary>
        private List<maintenance_tracking_detail> _maintenanceTrackingDetails;
        private NextNumGenService _nextNumberGenService;
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// 单号
        /// </summary>
        private string _trackingId;
        /// <summary>
        /// 最大行号
        /// </summary>
        private int _maxLineId = 0;


        /// <summary>
        /// 调用入口
        /// </summary>
        /// <param name="editModel"></param>
        /// <returns></returns>
        public string Create(MaintenanceTrackingEditDTO editModel)
        {
            //重置
            Reset();
            CheckExist();
            // A blank TRACKING_ID gets a new generated number, and a given one is kept; writing it
            // back to the DTO gives the details and the return value the same id.
            _trackingId = string.IsNullOrEmpty(editModel.TRACKING_ID) ? _nextNumberGenService.GenNextNumStr("MAINTENANCE_TRACKING", _whModel) : editModel.TRACKING_ID;
            editModel.TRACKING_ID = _trackingId;
            // An empty SKU owner falls back to the order owner; CreateDetail applies the same rule
            // to each line.
            editModel.SKU_OWNER_ID = string.IsNullOrEmpty(editModel.SKU_OWNER_ID) ? editModel.OWNER_ID : editModel.SKU_OWNER_ID;
            //主单
            _maintenanceTracking = new maintenance_tracking();
            // The fresh entity receives the mapped DTO values and is passed to Insert, so Order
            // later returns this instance without a database read; AutoFillModelData then fills
            // the same instance.
            _crud.Insert(WmsAutoMapper.Mapper.Map<MaintenanceTrackingEditDTO, maintenance_tracking>(editModel, _maintenanceTracking));
            CommonMethod.AutoFillModelData(_maintenanceTracking, _unity, true, true);

            // Each line goes through CreateDetail, which checks the in-memory header's status,
            // validates the quantity, assigns the next line number and commits; on a fresh
            // instance three lines on a new order become 1, 2 and 3.
            foreach (var detail in editModel.MaintenanceTrackingDetailList)
            {
                detail.TRACKING_ID = editModel.TRACKING_ID;
                CreateDetail(detail);
            }
            // Final commit for the header; each detail was already committed inside CreateDetail.
            _unitofWork.Commit();
            return editModel.TRACKING_ID;
        }

        private void CheckExist()
        {

        }

        /// <summary>
        /// 初始化订单（传单号或单实体）
        /// </summary>
        /// <param name="id">逻辑判断优先取order不为空，</param>
        /// <param name="order"></param>
        public void SetParam(string id, maintenance_tracking order = null)
        {
            // With an order passed, Order returns it directly; with null, Order loads by id on
            // first use.
            Reset();
            _trackingId = id;
            _maintenanceTracking = order;
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            // Only the header and detail caches are cleared; _trackingId and _maxLineId keep their
            // values.
            _maintenanceTracking = null;
            _maintenanceTrackingDetails = null;
        }

        /// <summary>
        /// 订单
        /// </summary>
        private maintenance_tracking Order
        {
            get
            {
                // Once set or loaded, the header stays until Reset or reassignment, even if
                // _trackingId changes afterwards.
                _maintenanceTracking = _maintenanceTracking ?? _crud.GetByID<maintenance_tracking>(_trackingId);
                return _maintenanceTracking;
            }
        }

        /// <summary>
        /// 订单明细
        /// </summary>
        private List<maintenance_tracking_detail> Details
        {
            get
            {
                if (_maintenanceTrackingDetails == null)
                {
                    // Loaded once by _trackingId and kept until Reset clears it.
                    _maintenanceTrackingDetails = _crud.GetByQuery<maintenance_tracking_detail>(n => n.TRACKING_ID == _trackingId);
                }
                return _maintenanceTrackingDetails;
            }
        }

        /// <summary>
        /// 设置明细最大行号
        /// </summary>
        private void SetMaxLine()
        {
            if (Details.Any())
            {
                _maxLineId = Details.Max(n => n.LINE_ID);
            }
            _maxLineId++;
        }

        /// <summary>
        /// 删除订单
        /// </summary>
        private void Delete()
        {
            // Only an existing order with the New status can be deleted; detail rows go before the
            // header, and both are removed in one commit.
            CheckOrderExist();
            CheckOrderStatus();

            _crud.BatchDelete<maintenance_tracking_detail>(n => n.TRACKING_ID == _trackingId);
            _crud.Delete<maintenance_tracking>(n => n.TRACKING_ID == _trackingId);

            _unitofWork.Commit();
        }

        /// <summary>
        /// Throws a BusinessException whose message is formatted with the tracking id; reading
        /// Order here may trigger the lazy load.
        /// </summary>
        public void CheckOrderExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("MaintenanceTrackingService_00001").FormatStr(_trackingId));
            }
        }

        /// <summary>
        /// Only the New status passes; Order is read without a null check, so call this after
        /// CheckOrderExist.
        /// </summary>
        public void CheckOrderStatus()
        {
            if (Order.TRACKING_STATUS_SC != MaintenanceTranckingStatus.New)
            {
                throw new BusinessException(C.R("MaintenanceTrackingService_00002"));
            }
        }
        /// <summary>
        /// 删除订单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> Delete(List<string> ids)
        {
            // Only ids found in the database produce a result entry, and unknown ids are silently
            // skipped.
            List<SyncResult> result = new List<SyncResult>();
            List<maintenance_tracking> orders = _crud.GetByQuery<maintenance_tracking>(n => ids.Contains(n.TRACKING_ID));

            // Each order is handled on its own: a failure is recorded as "N" with the exception
            // message and the loop continues. Because every Delete commits separately, earlier
            // deletions stay in place.
            foreach (var order in orders)
            {
                try
                {
                    // Points Order and _trackingId at this order before the private Delete runs
                    // its checks.
                    _maintenanceTracking = order;
                    _trackingId = _maintenanceTracking.TRACKING_ID;
                    Delete();
                    result.Add(new SyncResult() { DATA_ID = _maintenanceTracking.TRACKING_ID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { DATA_ID = _maintenanceTracking.TRACKING_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }

            return result;
        }

        /// <summary>
        /// 取消订单
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> Cancel(List<string> ids)
        {
            // Same per-order pattern as Delete(ids): unknown ids give no entry, each success is
            // "Y", each failure is "N" with its message.
            List<SyncResult> result = new List<SyncResult>();
            List<maintenance_tracking> orders = _crud.GetByQuery<maintenance_tracking>(n => ids.Contains(n.TRACKING_ID));

            foreach (var order in orders)
            {
                try
                {
                    _maintenanceTracking = order;
                    // Passes, because the header was just assigned; the status check is what
                    // rejects orders that are no longer New.
                    CheckOrderExist();
                    CheckOrderStatus();
                    
                    // The status is changed on the loaded entity and saved by the commit that
                    // follows, one commit per order.
                    _maintenanceTracking.TRACKING_STATUS_SC = MaintenanceTranckingStatus.Cancel;
                    _unitofWork.Commit();
                    result.Add(new SyncResult()
                    {
                        DATA_ID = _maintenanceTracking.TRACKING_ID,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = _maintenanceTracking.TRACKING_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// 编辑订单
        /// </summary>
        /// <param name="editModel"></param>
        public void Edit(MaintenanceTrackingEditDTO editModel)
        {
            // Reset forces Order to load the header from the database by the DTO's id before
            // mapping onto it.
            Reset();
            _trackingId = editModel.TRACKING_ID;
            
            CheckOrderExist();
            CheckOrderStatus();

            WmsAutoMapper.Mapper.Map<MaintenanceTrackingEditDTO, maintenance_tracking>(editModel, _maintenanceTracking);
            CommonMethod.AutoFillModelData(_maintenanceTracking, _unity, true, true);

            // Each listed detail is inserted as a new line through CreateDetail; existing lines
            // are not updated or removed here.
            foreach (var detail in editModel.MaintenanceTrackingDetailList)
            {
                detail.TRACKING_ID = editModel.TRACKING_ID;
                CreateDetail(detail);
            }
            _unitofWork.Commit();
        }


        /// <summary>
        /// 查询(分页)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_maintenance_tracking_list> Search(SearchParameters searchParameters)
        {
            // Returns one page of the list view filtered by searchParameters.
            return _crud.GetByPage<v_maintenance_tracking_list>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询(分页)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_maintenance_tracking_info_list> SearchInfo(SearchParameters searchParameters)
        {
            // One query fetches the receipt detail history for every receipt on the page, and the
            // totals are then worked out in memory. RETURN_QTY is the received quantity summed for
            // the row's receipt and SKU, and WRITE_OFF_QTY is the same sum over rows whose
            // RDH_UDF1 equals the marker string. History rows of 5 (no marker) and 2 (marker) give
            // RETURN_QTY 7 and WRITE_OFF_QTY 2.
            var datas = _crud.GetByPage<v_maintenance_tracking_info_list>(searchParameters).ToList();
            var ids = datas.Select(x => x.RECEIPT_ID).ToList();
            var details = _crud.GetByQuery<receipt_detail_history>(x => ids.Contains(x.RECEIPT_ID));
            foreach (var data in datas)
            {
                var list = details.Where(x => x.RECEIPT_ID == data.RECEIPT_ID).ToList();
                // Rows with no history keep the quantities from the view.
                if (list.Count == 0)
                    continue;
                data.RETURN_QTY = list.Where(x => x.SKU_ID == data.SKU_ID).Sum(x => x.RECEIVED_QTY);
                data.WRITE_OFF_QTY = list.Where(x => x.SKU_ID == data.SKU_ID && x.RDH_UDF1 == "冲销入库").ToList().Sum(x => x.RECEIVED_QTY);
            }
            return datas;
        }

        /// <summary>
        /// 通过ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public maintenance_tracking GetModelById(string id)
        {
            return _crud.GetByID<maintenance_tracking>(id);
        }

        /// <summary>
        /// 通过ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public MaintenanceTrackingEditDTO GetEditDtoById(string id)
        {
            // Reads the list view row and maps it onto a new edit DTO.
            v_maintenance_tracking_list mode = _crud.GetByID<v_maintenance_tracking_list>(id);
            return WmsAutoMapper.Mapper.Map<v_maintenance_tracking_list, MaintenanceTrackingEditDTO>(mode, new MaintenanceTrackingEditDTO());
        }



        /// <summary>
        /// 通过ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public MaintenanceTrackingDetailEditDTO GetEditDetailDtoById(string id, int lineId)
        {
            v_maintenance_tracking_detail model = _crud.GetByID<v_maintenance_tracking_detail>(id, lineId);
            return WmsAutoMapper.Mapper.Map<v_maintenance_tracking_detail, MaintenanceTrackingDetailEditDTO>(model, new MaintenanceTrackingDetailEditDTO());
        }


        /// <summary>
        /// 通过ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public MaintenanceTrackingDetailEditDTO1 GetEditDetailDto1ById(string id, int lineId)
        {
            // Same view row as GetEditDetailDtoById, mapped to the second DTO shape.
            v_maintenance_tracking_detail model = _crud.GetByID<v_maintenance_tracking_detail>(id, lineId);
            return WmsAutoMapper.Mapper.Map<v_maintenance_tracking_detail, MaintenanceTrackingDetailEditDTO1>(model, new MaintenanceTrackingDetailEditDTO1());
        }

        #region 订单明细

        /// <summary>
        /// 新建订单明细
        /// </summary>
        /// <param name="editModel"></param>
        public int CreateDetail(MaintenanceTrackingDetailEditDTO editModel)
        {
            // Setting _trackingId does not clear a cached header, so within Create and Edit the
            // checks see the header already in memory.
            _trackingId = editModel.TRACKING_ID;
            CheckOrderExist();
            CheckOrderStatus();
            // Rejects any quantity below 1, such as 0.
            CheckTrackingQty(editModel);
            SetMaxLine();
            // The computed line number overrides any LINE_ID the caller sent.
            editModel.LINE_ID = _maxLineId;
            editModel.SKU_OWNER_ID = string.IsNullOrEmpty(editModel.SKU_OWNER_ID) ? editModel.OWNER_ID : editModel.SKU_OWNER_ID;
            this._maintenanceTrackingDetail = new maintenance_tracking_detail();
            WmsAutoMapper.Mapper.Map<MaintenanceTrackingDetailEditDTO, maintenance_tracking_detail>(editModel, this._maintenanceTrackingDetail);
            CommonMethod.AutoFillModelData(this._maintenanceTrackingDetail, _unity, true, true);
            _crud.Insert(this._maintenanceTrackingDetail);
            // Adding the row to the cache lets the next CreateDetail in the same loop get the next
            // number without querying again.
            Details.Add(this._maintenanceTrackingDetail);
            _unitofWork.Commit();

            // Each line is committed on its own, and the assigned line number is returned.
            return _maxLineId;
        }


        private void CheckTrackingQty(MaintenanceTrackingDetailEditDTO editModel)
        {
            if (editModel.TRACKING_QTY < 1)
            {
                // The message is formatted with the line's owner and SKU.
                throw new BusinessException(C.R("MaintenanceTrackingService_00003").FormatStr(editModel.OWNER_ID, editModel.SKU_ID));
            }
        }

        /// <summary>
        /// 删除订单明细
        /// </summary>
        /// <param name="trackingId"></param>
        /// <param name="lineIds"></param>
        public void DeleteDetail(string trackingId, List<int> lineIds)
        {
            _trackingId = trackingId;
            CheckOrderExist();
            CheckOrderStatus();

            // A non-empty list deletes only those line numbers; an empty list deletes every line
            // of the order.
            if (lineIds.Any())
            {
                _crud.BatchDelete<maintenance_tracking_detail>(n => n.TRACKING_ID == _trackingId && lineIds.Contains(n.LINE_ID));
            }
            else
            {
                _crud.BatchDelete<maintenance_tracking_detail>(n => n.TRACKING_ID == _trackingId);
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// 编辑订单明细
        /// </summary>
        /// <param name="editModel"></param>
        public void EditDetail(MaintenanceTrackingDetailEditDTO editModel)
        {
            // The line is found by tracking id plus LINE_ID, and its line number is not changed by
            // the edit.
            _trackingId = editModel.TRACKING_ID;

            CheckOrderExist();
            CheckOrderStatus();
            CheckTrackingQty(editModel);

            this._maintenanceTrackingDetail = _crud.GetByID<maintenance_tracking_detail>(_trackingId, editModel.LINE_ID);
            if (this._maintenanceTrackingDetail == null)
            {
                // A missing line throws with the tracking id and line number in the message.
                throw new BusinessException(C.R("MaintenanceTrackingService_00004").FormatStr(_trackingId, editModel.LINE_ID));
            }

            WmsAutoMapper.Mapper.Map<MaintenanceTrackingDetailEditDTO, maintenance_tracking_detail>(editModel, this._maintenanceTrackingDetail);
            CommonMethod.AutoFillModelData(this._maintenanceTrackingDetail, _unity, true, true);
            _unitofWork.Commit();
        }


        /// <summary>
        /// 查询(分页)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_maintenance_tracking_detail> SearchDetail(SearchParameters searchParameters)
        {
            return _crud.GetByPage<v_maintenance_tracking_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// 通过ID查询
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public maintenance_tracking_detail GetDetailById(string id, int lineId)
        {
            return _crud.GetByID<maintenance_tracking_detail>(id, lineId);
        }


        /// <summary>
        /// 查询(分页)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_maintenance_tracking_serial> SearchSerial(SearchParameters searchParameters)
        {
            return _crud.GetByPage<v_maintenance_tracking_serial>(searchParameters).ToList();
        }


        /// <summary>
        /// 查询(分页)
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_maintenance_tracking_return_list> SearchReturn(SearchParameters searchParameters)
        {
            // Receipt ids are made distinct before a single history query, and each view row is
            // matched to its history row by GUID. A match with null RDH_UDF1 sets RECEIVED_QTY; a
            // match carrying the marker sets WRITE_OFF_QTY from RECEIVED_QTY and WRITE_OFF_NUM
            // from RDH_UDF2, leaving RECEIVED_QTY null. No match, or any other RDH_UDF1 value,
            // sets all three to null.
            var datas = _crud.GetByPage<v_maintenance_tracking_return_list>(searchParameters).ToList();
            var ids = datas.Select(x => x.RECEIPT_ID).Distinct().ToList();
            var details = _crud.GetByQuery<receipt_detail_history>(x => ids.Contains(x.RECEIPT_ID));
            foreach (var data in datas)
            {
                var detail = details.Where(x => x.GUID == data.GUID).FirstOrDefault();
                data.RECEIVED_QTY = detail?.RDH_UDF1 != null ? null : detail?.RECEIVED_QTY;
                data.WRITE_OFF_QTY = detail?.RDH_UDF1 == "冲销入库" ? detail.RECEIVED_QTY : null;
                data.WRITE_OFF_NUM = detail?.RDH_UDF1 == "冲销入库" ? detail.RDH_UDF2 : null;
            }
            return datas;
        }
        #endregion

    }
}
