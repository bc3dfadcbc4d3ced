/*
 * Manages container master records: paged queries, edit-DTO lookups, single save, bulk import and
 * delete. It also has a stateful mode in which the service holds one current container and runs
 * checks and status changes on it. All dependencies are resolved from the work context at
 * construction. The stateful mode expects Init (by ID or by entity) to set containerId and Order
 * first. SetExtendInfo can optionally stage field values; then come CheckExist or the status
 * checks, and finally Edit or a load-status change, each of which writes and commits. Save and
 * import insert when the ID is not found, otherwise they map the DTO onto the existing entity.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Each instance keeps per-container state in containerId, Order and extendInfo, so one
    /// instance tracks one current container at a time.
    /// </summary>
    public class ContainerService : BaseService, IContainerService
    {
        IWmsWorkContext _unity;

        protected WMSCrudRepository _crud;
        /// <summary>
        /// EmptyLoadInTheWarehouse updates and commits through this wrapper; all other writes go
        /// through _crud and commit through _unitofWork.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        private WMSUnitOfWork _unitofWork;
        private NextNumGenService _nextNumberGenService;
        private BaseDataServiceEx _baseDataEx;


        /// <summary>
        /// 扩展信息
        /// </summary>
        private ContainerEditDTO extendInfo;


        /// <summary>
        /// Key of the current container. Init compares against it to skip reloading, and error
        /// messages quote it even when Order is null.
        /// </summary>
        private string containerId;
        public string ContainerId => containerId;
        /// <summary>
        /// 容器
        /// </summary>
        public container Order { get;private set; }

        public ContainerService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<WMSCrudRepository>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
        }
       
        /// <summary>
        /// 更新状态
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs the shared common fill with the work context first, then the base-class fill,
            // on the same entity.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="keylist"></param>
        /// <returns></returns>
        public bool DeleteContainerById(List<object[]> keylist)
        {
            // Each key array identifies one container; the deletion is committed at once and true
            // is returned after the commit.
            _baseDataEx.Delete<container>(keylist);
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <returns></returns>
        public ContainerEditDTO GetContainerEditDTOById(string ContainerId)
        {
            // One-element key array holding the container ID.
            return _baseDataEx.GetEditModel<container, ContainerEditDTO>(new object[] { ContainerId });
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        public container Get(string containerId)
        {
            // Filters on the CONTAINER_ID column; Init uses this to load Order.
            return _crud.Get<container>(n => n.CONTAINER_ID == containerId, false);
        }
       
        /// <summary>
        /// 查询容器
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ContainerQueryDTO> GetContainerQueryDTOByParam(SearchParameters seachParameters)
        {
            // Same query pattern as the area-container list: equipment type "PC", an empty type
            // string and no source list.
            var query = _baseDataEx.GetQueryModeList<container, ContainerQueryDTO>(seachParameters, "", null, "PC");
            return query;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="ContainerDto"></param>
        /// <returns></returns>
        public string SaveContainer(ContainerEditDTO ContainerDto)
        {
            // A null or empty ID is replaced with the next number from the "CONTAINER" sequence,
            // so the length check below also applies to generated IDs.
            if (string.IsNullOrEmpty(ContainerDto.CONTAINER_ID))
            {
                ContainerDto.CONTAINER_ID = _nextNumberGenService.GenNextNumStr("CONTAINER");
            }
            CheckContainerIdLength(ContainerDto.CONTAINER_ID);
            // Chooses by primary key: when no row is found, a new entity is mapped and inserted;
            // otherwise the DTO is mapped onto the loaded entity and updated.
            container containerInfo = _crud.GetByID<container>(ContainerDto.CONTAINER_ID);
            if (containerInfo == null)
            {
                containerInfo = WmsAutoMapper.Mapper.Map<container>(ContainerDto);
                AutoFillModelData(containerInfo);
                _crud.Insert<container>(containerInfo);
            }
            else
            {
                containerInfo = WmsAutoMapper.Mapper.Map<ContainerEditDTO, container>(ContainerDto, containerInfo);
                AutoFillModelData(containerInfo);
                _crud.Update<container>(containerInfo);
            }
            // One commit covers either branch; the returned ID is the generated one when the
            // caller sent none.
            _unitofWork.Commit();
            return ContainerDto.CONTAINER_ID;
        }

        /// <summary>
        /// 检查容器ID长度
        /// </summary>
        /// <param name="containerId"></param>
        private void CheckContainerIdLength(string containerId)
        {
            // 获取容器ID长度配置
            string containerLength = CacheSysSetting.GetSettingValue(_unity, "SYS-SonyFactory-10001");
            // An unset or empty setting turns the length check off entirely.
            if (!string.IsNullOrEmpty(containerLength))
            {
                int result = 0;
                // TryParse leaves result at 0 for non-numeric text, so a value like "abc" is
                // rejected the same way as "0" or "-5".
                int.TryParse(containerLength, out result);
                if (result <= 0)
                {
                    throw new BusinessException(C.R("系统设置[SYS-SonyFactory-10001],设置有误,只能输入大于0的整数"));
                }
                // Example: with the setting "10", an 11-character ID throws and a 10-character ID
                // passes.
                if (containerId.Length > result)
                {
                    throw new BusinessException(C.R("容器ID" + containerId + "长度大于系统设置[SYS-SonyFactory-10001]的值"));
                }
            }
        }

        /// <summary>
        /// 容器档案导入
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<object> ImportContainer(List<ContainerEditDTO> items, import_setting importSetting = null)
        {
            // Each failed item becomes a two-element list of the item and its error text; an empty
            // result means every item was saved.
            var errList = new List<object>();

            //数据复用,查询本次导入已存在的容器
            string[] containerIds = items.Select(n => n.CONTAINER_ID).ToArray();
            container containerInfo = null;
            // Existing containers for the whole batch are loaded once, and that list is reused for
            // every row.
            var containerList = _crud.GetByQuery<container>(n => containerIds.Contains(n.CONTAINER_ID));
            // Each successful item commits on its own, so a failure on one row does not undo rows
            // already committed.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                try
                {
                    // On validation failure, each field name passed through C.R is joined with its
                    // message, the entries are separated by commas, and the item is skipped.
                    var validateResult = item.ToValidate();
                    if (!validateResult.IsValid)
                    {
                        errList.Add(new List<object>()
                        {
                            item,
                            string.Join(",",validateResult.Validators.Select(s=>C.R(s.Field)+s.ErrorMessage).ToArray())
                        });
                        continue;
                    }
                    //根据容器ID查询容器档案
                    containerInfo = containerList.FirstOrDefault(n => n.CONTAINER_ID == item.CONTAINER_ID);
                    //查询结果为空执行新增操作
                    if (containerInfo == null)
                    {
                        // The ID length limit is checked only for new containers, not for rows
                        // that update an existing record.
                        containerInfo = WmsAutoMapper.Mapper.Map<ContainerEditDTO, container>(item);
                        CheckContainerIdLength(item.CONTAINER_ID);
                        _crud.Insert<container>(containerInfo);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map<ContainerEditDTO, container>(item, containerInfo);
                        _crud.Update<container>(containerInfo);
                    }
                    // Runs for both branches, after Insert or Update and before this item's
                    // Commit.
                    AutoFillModelData(containerInfo);
                    _unitofWork.Commit();

                }
                catch (Exception ex)
                {
                    // Any exception, including the length check's BusinessException, is recorded
                    // against the item and the loop moves on to the next one.
                    errList.Add(new List<object>()
                    {
                        item,
                        ex.Message
                    });
                }
            }
            return errList;
        }

        private bool isaSametargetWarhouse(string containerWarehouse, string taskWarehouse)
        {
            // Returns true only when the setting is a comma-separated list containing both
            // warehouse codes; an unset setting gives false.
            var value1 = CacheSysSetting.GetSettingValue(_unity, "WMS-ContainerMove-10101");
            if (!string.IsNullOrEmpty(value1))
            {
                // Any error during the split or the lookups also ends in false.
                try
                {
                    var warehouses = value1.Split(",");
                    if (warehouses.Contains(containerWarehouse) && warehouses.Contains(taskWarehouse))
                    {
                        return true;
                    }
                }
                catch (Exception)
                { 
                }
            }

            return false;
        }

        #region 单据类方法

        /// <summary>
        /// 设置扩展信息
        /// </summary>
        /// <param name="extendInfo"></param>
        /// <returns></returns>
        public ContainerService SetExtendInfo(ContainerEditDTO extendInfo)
        {
            // Stores the DTO for a later Edit and returns this so calls can chain, for example
            // SetExtendInfo(dto).Edit(). Init and Edit do not clear it, so it is applied again on
            // later Edits by this instance.
            this.extendInfo = extendInfo;
            return this;
        }

        #region 查询一对象

        /// <summary>
        /// 初始化单据
        /// </summary>
        /// <param name="containerId">指定容器Id</param>
        public void Init(string containerId)
        {
            // Passing the ID already loaded returns early without re-reading, so Order keeps any
            // in-memory changes and is never refreshed this way.
            if (this.containerId == containerId)
            {
                return;
            }
            this.containerId = containerId;
            // Order is cleared before the empty-ID check, so a null or empty ID leaves the service
            // with no container.
            Order = null;
            if (string.IsNullOrEmpty(containerId))
            {
                return;
            }
            Order = Get(containerId);
        }

        /// <summary>
        /// 用已有容器初始化
        /// </summary>
        /// <param name="container">容器</param>
        public void Init(container container)
        {
            // A null container sets both containerId and Order to null.
            containerId = container?.CONTAINER_ID;
            Order = container;
        }

        /// <summary>
        /// 修改单据
        /// </summary>
        public void Edit()
        {
            // Throws when no container is loaded; otherwise staged extend info, if any, is applied
            // before the update and commit.
            CheckExist();
            UpdateOrderByExtendInfo();
            _crud.Update<container>(Order);
            _unitofWork.Commit();
        }

        /// <summary>
        /// 单据存在检查
        /// </summary>
        public void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或已删除"), C.R("CONTAINER_ID"), containerId));
            }
        }
        /// <summary>
        /// 状态检查
        /// </summary>
        public void CheckStatusOk()
        {
            // Requires use status code "10". Order is read without a null check, so CheckExist
            // must succeed first.
            if (Order.CONTAINER_USE_STATUS_SC != "10")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不是正常状态"), C.R("CONTAINER_ID"), containerId, C.R("CONTAINER_USE_STATUS_SC")));
            }
        }
        /// <summary>
        /// 载重状态检查空载
        /// </summary>
        protected void CheckLoadStatusIsEmptyLoad()
        {
            // Requires load status code "10", which EmptyLoadInTheWarehouse sets; like
            // CheckStatusOk, it needs Order to be loaded.
            if (Order.CONTAINER_LOAD_STATUS_SC != "10")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不是在途空载"), C.R("CONTAINER_ID"),containerId, C.R("CONTAINER_LOAD_STATUS_SC")));
            }
        }
       
        #endregion 查询一对象

        #region 更新对象
        /// <summary>
        /// 用扩展信息更新实体信息
        /// </summary>
        private void UpdateOrderByExtendInfo()
        {
            if (extendInfo is null)
            {
                return;
            }
            // Copies values from the staged DTO onto Order through the DTO-layer AutoMapper
            // helper.
            SCM.WMS7.DTO.AutoMapper.Extend(Order, extendInfo);
        }
        #endregion

        #region 状态类修改
        /// <summary>
        /// 空载在库
        /// </summary>
        public void EmptyLoadInTheWarehouse()
        {
            CheckExist();
            // Sets load status code "10", the code CheckLoadStatusIsEmptyLoad requires.
            Order.CONTAINER_LOAD_STATUS_SC = "10";
            // Only the base-class fill runs here, not the common fill that this class's
            // AutoFillModelData adds.
            base.AutoFillModelData(Order);
            // Saves through the wrapper unit of work, whereas FullLoadInTheWarehouse uses the
            // repository and _unitofWork.
            _unitofWorkWrap.Update<container>(Order);
            _unitofWorkWrap.Commit();
        }
        /// <summary>
        /// 库内满载
        /// </summary>
        public void FullLoadInTheWarehouse()
        {
            CheckExist();
            // Sets load status code "20"; after this, CheckLoadStatusIsEmptyLoad throws for this
            // container.
            Order.CONTAINER_LOAD_STATUS_SC = "20";
            base.AutoFillModelData(Order);
            _crud.Update<container>(Order);
            _unitofWork.Commit();
        }

        #endregion
        /// <summary>
        /// 是否已有数据
        /// </summary>
        public bool HasData()
        {
            // True once Init has found a container; false after Init with an empty or unknown ID.
            return Order!=null;
        }
        #endregion

        /// <summary>
        /// 根据id查询容器
        /// </summary>
        /// <param name="ContainerId"></param>
        /// <returns></returns>
        public ContainerQueryDTO GetContainerQueryDTOById(string ContainerId)
        {
            // Maps the container entity straight to the query DTO by primary key.
            var dto = _baseDataEx.GetEditModel<container, ContainerQueryDTO>(new object[] { ContainerId });

            return dto;
        }
    }
}
