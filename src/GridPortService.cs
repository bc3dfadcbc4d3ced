/*
 * Maintains grid port records: it creates, edits, deletes, frees and searches them, along with
 * their order filter rows and an optional related equipment code. Most rules read the port held in
 * the shared _gridPort field, so a caller must load it first with SetGridPort or Init.
 * SaveGridPort does this for the caller, looking the port up by ID and type before Create and by
 * GUID before Edit. Validation runs before any write. Create, Edit, Delete and the list form of
 * FreeGridPort commit the unit of work after their repository writes. Display names for port
 * status and type come from two system code settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public class GridPortService : BaseService, IGridPortService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;//单号提交

        /// <summary>
        /// The services its fields hold, from the container, the port status and type codes, and the statuses that
        /// can't be edited (a port open or held by an order; only a free, New port can be).
        /// </summary>
        public GridPortService(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // Open and Hold mark a port in use: CheckValid rejects a model asking for either, and
            // CheckStatus blocks editing or deleting a stored port in either.
            this._cannotEditStatus = new List<int> { GridPortStatus.Open, GridPortStatus.Hold };
            this._gridPortStatus = new SysCodeSetting(SysCodeSetting.GRID_PORT_STATUS, unity);
            this._gridPortType = new SysCodeSetting(SysCodeSetting.GRID_PORT_TYPE, unity);
            // Resolved from the work context; it is used only to check that a related equipment
            // code exists.
            this.cacheEquipmentManagementData = unity.Resolve<CacheEquipmentManagementData>();
        }
        /// <summary>
        /// The port that SetGridPort, Init or Delete last loaded. Create needs it null so that no
        /// duplicate exists, while Edit needs it set. ConvertGridType and the status checks read
        /// it.
        /// </summary>
        private grid_port _gridPort;
        private List<int> _cannotEditStatus;//不能编辑状态  库位状态：忙碌、计划、已使用
        private SysCodeSetting _gridPortStatus;
        private SysCodeSetting _gridPortType;
        private CacheEquipmentManagementData cacheEquipmentManagementData;
        /// <summary>
        /// Precondition: SetGridPort(id, type) has run for this model's ID and type, so CheckExist
        /// rejects a port that is already stored. The GUID is generated here and returned.
        /// </summary>
        public string Create(GridPortEditDTO gridPortModel)
        {
            CheckValid(gridPortModel);
            CheckExist();
            CheckRelatedEquipmentExist(gridPortModel);
            gridPortModel.GUID = CommonMethod.GenerateGUID();
            // A status of 0 means unset and becomes New. Any other status has already passed
            // CheckValid, so it is neither Open nor Hold and is kept as given.
            gridPortModel.STATUS = gridPortModel.STATUS == 0 ? GridPortStatus.New : gridPortModel.STATUS;
            AutoFillModelData(gridPortModel);
            _crud.Insert<grid_port>(WmsAutoMapper.Mapper.Map<GridPortEditDTO, grid_port>(gridPortModel));
            _unitofWork.Commit();
            return gridPortModel.GUID;
        }
        private void CheckRelatedEquipmentExist(GridPortEditDTO gridPortModel)
        {
            // An empty equipment code skips the check, so a port need not be linked to equipment.
            if (string.IsNullOrEmpty(gridPortModel.RELATED_EQUIPMENT_CODE)) return;

            cacheEquipmentManagementData.SetActiveOnly();
            // The lookup runs after SetActiveOnly on the cache. A null result throws with the
            // equipment code in the message.
            if (cacheEquipmentManagementData.GetEquipment(gridPortModel.RELATED_EQUIPMENT_CODE) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EQUIPMENT_ID"), gridPortModel.RELATED_EQUIPMENT_CODE));
            }
        }
        /// <summary>
        /// 库存位保存（接口调用）
        /// </summary>
        /// <param name="gridPortModel"></param>
        /// <returns></returns>
        public SyncResult SaveGridPort(GridPortEditDTO gridPortModel)
        {
            try
            {
                // A blank GUID means a new port, so any stored port with the same ID and type is
                // loaded for Create's duplicate check. Otherwise the stored row is loaded by GUID
                // for Edit.
                if (string.IsNullOrWhiteSpace(gridPortModel.GUID))
                {
                    SetGridPort(gridPortModel.GRID_PORT_ID, gridPortModel.GRID_PORT_TYPE); Create(gridPortModel);
                }
                else { SetGridPort(gridPortModel.GUID); Edit(gridPortModel); }
            }
            catch (Exception ex)
            {
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            // For a create, DATA_ID is the GUID that Create wrote onto the model.
            return new SyncResult() { IS_OK = "Y", DATA_ID = gridPortModel.GUID };
        }

        #region 指定库存位释出
        public void FreeGridPort(string id)
        {
            // Init matches on GRID_PORT_ID alone, not on type. CheckNoExist throws when no port is
            // found.
            Init(id); CheckNoExist();
            grid_port gridPort = _gridPort;
            // A port that is already New is left untouched.
            if (gridPort.STATUS == GridPortStatus.New)
            {
                return;
            }
            gridPort.STATUS = GridPortStatus.New;
            gridPort.OPERATION_ORDER_ID = string.Empty;
            AutoFillModelData(gridPort); _crud.Update<grid_port>(gridPort);
        }
        #endregion
        #region 指定库存位释出
        /// <summary>
        /// Only ports in Hold are freed. Each other port adds an "N" result naming its ID and type,
        /// and the loop goes on. GUIDs that match no port add no entry, and each freed port is
        /// committed on its own.
        /// </summary>
        public List<SyncResult> FreeGridPort(List<string> ids)
        {
            List<SyncResult> l = new List<SyncResult>();
            foreach (var gp in _crud.GetByQuery<grid_port>(q => ids.Contains(q.GUID))) {
                // Loaded into _gridPort so that ConvertGridType names this port's type in the
                // message.
                SetGridPort(gp);
                if (gp.STATUS != GridPortStatus.Hold)
                {
                    l.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("AssetsManager_000014"), gp.GRID_PORT_ID, ConvertGridType())
                    });
                    continue;
                }
                gp.STATUS = GridPortStatus.New;
                gp.OPERATION_ORDER_ID = string.Empty;
                AutoFillModelData(gp);
                _crud.Update<grid_port>(gp);
                _unitofWork.Commit();
                l.Add(new SyncResult() { IS_OK = "Y", DATA_ID = gp.GRID_PORT_ID, DATA_LINE_ID = gp.GRID_PORT_ID });
            }
            return l;
        }
        #endregion
        /// <summary>
        /// 基本验证
        /// </summary>
        /// <param name="gridPortModel"></param>
        private void CheckValid(GridPortEditDTO gridPortModel)
        {
            if (string.IsNullOrWhiteSpace(gridPortModel.GRID_PORT_ID))
            {
                throw new BusinessException(C.R("AssetsManager_000015"));
            }
            if (string.IsNullOrWhiteSpace(gridPortModel.GRID_PORT_TYPE))
            {
                throw new BusinessException(C.R("AssetsManager_000016"));
            }
            // A STATUS of 0 means unset and passes, so only an explicit Open or Hold is rejected,
            // with its display name.
            if (gridPortModel.STATUS > 0 && _cannotEditStatus.Contains(gridPortModel.STATUS))
            {
                throw new BusinessException(string.Format(C.R("AssetsManager_000017"), _gridPortStatus.GetDetailName(gridPortModel.STATUS.ToString())));
            }
        }
        #region 单据活动创建更新锁定方法
        /// <summary>
        /// 单据更新方法适用于更新、冻结、释放
        /// </summary>
        /// 
        public void SetGridPort(string id, string type)
        {
            // The result may be null, and Create relies on that to prove the ID and type pair is
            // new.
            _gridPort = _crud.Get<grid_port>(n => n.GRID_PORT_ID == id && n.GRID_PORT_TYPE == type, false);
        }
        public void SetGridPort(string guid)
        {
            _gridPort = _crud.GetByID<grid_port>(guid);
        }
        public void Init(string id)
        {
            _gridPort = _crud.Get<grid_port>(n => n.GRID_PORT_ID == id, false);
        }
        public void SetGridPort(grid_port gridPort)
        {
            _gridPort = gridPort;
        }
        private void CheckNoExist()
        {
            if (_gridPort == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        private void CheckExist()
        {
            // Throws when a port is already loaded, naming it by ID and type name.
            if (_gridPort != null)
            {
                throw new BusinessException(string.Format(
                    C.R("AssetsManager_000019"), _gridPort.GRID_PORT_ID, ConvertGridType()));
            }
        }
        public string ConvertGridType()
        {
            // Needs _gridPort to be loaded, because it reads that port's type code.
            return _gridPortType.GetDetailName(_gridPort.GRID_PORT_TYPE);
        }

        /// <summary>
        /// 库存位如果状态是忙碌,计划,使用,不能进行后续操作
        /// </summary>
        private void CheckStatus()
        {
            // A null status becomes 0, which is not in the list, so it passes.
            var status = _gridPort.STATUS.GetValueOrDefault();
            if (_cannotEditStatus.Contains(status))
            {
                throw new BusinessException(string.Format(C.R("AssetsManager_000020"), _gridPort.GRID_PORT_ID, ConvertGridType(), _gridPortStatus.GetDetailName(status.ToString())));
            }
        }
        /// <summary>
        /// 库位状态如果不保留,不能进行后续操作
        /// </summary>
        private void CheckHoldStatus()
        {
            // A null status is not equal to Hold, so it throws as well.
            if (_gridPort.STATUS != GridPortStatus.Hold)
            {
                throw new BusinessException(string.Format(C.R("AssetsManager_000021"), _gridPort.GRID_PORT_ID, ConvertGridType()));
            }
        }
        #endregion
        #region 编辑方法

        /// <summary>
        /// 单据删除
        /// </summary>
        /// <param name="guids"></param>
        public void Delete(List<string> guids)
        {
            // Each GUID is loaded, checked, deleted with its order filters and then committed on
            // its own. An Open or Hold port throws and stops the loop, and GUIDs already handled
            // stay deleted.
            foreach (var guid in guids)
            {
                _gridPort = _crud.GetByID<grid_port>(guid);
                CheckStatus();
                _crud.Delete<grid_port>(guid);
                // Filters are found by the port ID of the loaded port, which stays in memory after
                // the delete call.
                var orderFilters = _crud.GetByQuery<grid_port_order_filter>(x => x.GRID_PORT_ID == _gridPort.GRID_PORT_ID);
                //工作区单号范围
                foreach (var orderFilter in orderFilters)
                {
                    _crud.Delete<grid_port_order_filter>(orderFilter.GUID);
                }
                _unitofWork.Commit();
            }
        }
        /// <summary>
        /// 单据更新
        /// </summary>
        /// <param name="gridPortModel"></param>
        public void Edit(GridPortEditDTO gridPortModel)
        {
            // Precondition: SetGridPort(guid) has loaded the stored port. The model is validated
            // first, then the stored port must exist, no other port may hold the same ID and type,
            // it must not be Open or Hold, and the equipment code must exist.
            CheckValid(gridPortModel);
            CheckNoExist();
            CheckRepeatIdAndType(gridPortModel.GRID_PORT_ID,gridPortModel.GRID_PORT_TYPE);
            CheckStatus();
            CheckRelatedEquipmentExist(gridPortModel);
            // The old ID is saved before mapping overwrites it. When a port is renamed from P1 to
            // P2, filters under both IDs are deleted before the new ones are inserted.
            var oldGridPortId = _gridPort.GRID_PORT_ID;
            WmsAutoMapper.Mapper.Map<GridPortEditDTO, grid_port>(gridPortModel, _gridPort);
            AutoFillModelData(_gridPort);
            //工作区单号范围
            _crud.Delete<grid_port_order_filter>(c => c.GRID_PORT_ID == gridPortModel.GRID_PORT_ID || c.GRID_PORT_ID == oldGridPortId);
            // A null or empty filter list leaves the port with no order filters.
            if (gridPortModel.grid_port_order_filter != null && gridPortModel.grid_port_order_filter.Count > 0)
            {
                var orderFilters = gridPortModel.grid_port_order_filter;
                foreach (var orderFilter in orderFilters)
                {
                    grid_port_order_filter gridPortOrderFilter = new grid_port_order_filter();
                    WmsAutoMapper.Mapper.Map<GridPortOrderFilterEditDTO, grid_port_order_filter>(orderFilter, gridPortOrderFilter);
                    AutoFillModelData(gridPortOrderFilter);
                    CommonMethod.ConvertNULL(gridPortOrderFilter);
                    _crud.Insert<grid_port_order_filter>(gridPortOrderFilter);
                }
            }
            _unitofWork.Commit();
        }
        private void CheckRepeatIdAndType(string id, string type) {
            // A match with a different GUID is another port, so saving would duplicate its ID and
            // type. Finding the port itself passes.
            var existModel = GetGridPortByIdAndType(id,type);
            // If the zone already exists, and said the area exists and area has been modified, can't save, error message returned
            if (existModel != null && existModel.GUID != _gridPort.GUID)
            {
                throw new BusinessException(string.Format(
                    C.R("AssetsManager_000022"), _gridPort.GRID_PORT_ID, ConvertGridType()));
            }
        }
        #endregion
        #region 查询方法
        /// <summary>
        /// 搜索查询【分页】----库存位只需要了解客户
        /// </summary>
        /// <param name="searchParameters"></param>
        public List<grid_port> Search(SearchParameters searchParameters)
        {
            var gridPorts = _crud.GetByPage<grid_port>(searchParameters);

            return gridPorts.ToList();
        }
        /// <summary>
        /// 根据Guid，获取
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public grid_port GetGridPortByGuid(string guid)
        {
            return _crud.GetByID<grid_port>(guid); ;
        }
        public grid_port GetGridPortByIdAndType(string id,string type) {
            return _crud.Get<grid_port>(n => n.GRID_PORT_ID == id && n.GRID_PORT_TYPE == type, false);
        }
        public List<GridPortQueryDTO> SearchGridPortByPage(SearchParameters searchParameters)
        {
            var gridPorts = _crud.GetByPage<grid_port>(searchParameters);
            // The paged entities are mapped to query DTOs.
            return AutoMapperTool.Map<List<grid_port>, List<GridPortQueryDTO>>(gridPorts.ToList());
        }
        /// <summary>
        /// 按用户 库区授权 过滤查询
        /// </summary>
        /// <param name="searchParameters"></param>
        public List<GridPortQueryDTO> SearchGridPortsWithUserAreaAuthFilter(SearchParameters searchParameters)
        {
            // The user's authorised areas narrow the search on GRID_PORT_AREA_ID before paging.
            CommonMethod.SearchAddAuthAreaOrLoc<grid_port>(searchParameters, _unity.GetWh());
            return SearchGridPortByPage(searchParameters);
        }
        #endregion
    }
}
