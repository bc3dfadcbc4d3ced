/*
 * Holds the inputs for binding a shipping container to picked order lines and provides helpers
 * that validate them, describe the container type and commit the work. Callers fill the state
 * through the setters: the container DTO, the per-order pick quantities and two option flags that
 * default to false. The container must be set before GetContainerTypeData runs, because that
 * method reads the container type without a null check; Check is the guard that raises a business
 * error instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.CenterEnums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound.Utils;

namespace SCM.WMS7.Service.Outbound.PickContainer
{
    #region PickContainerClientService 拣选与容器绑定服务(按需求方提供的接口参数来看,更像容器与订单行的绑定)
    
    /// <summary>
    /// 拣选与容器绑定服务
    /// </summary>
    public class PickAndAttachContainerService
    {
        /// <summary>
        /// 缓存数据
        /// </summary>
        private readonly IWmsWorkContext _unity;
        /// <summary>
        /// 事务管理类型
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// Holds changes that Commit first pushes into _unitOfWork before that unit of work is
        /// committed.
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// 接口参数
        /// </summary>
        private ShippingContainerEditDTO _shippingContainer;
        /// <summary>
        /// 订单明细拣选信息(字典数量需要大于等于订单行数,一对多对一)
        /// (string)订单号(Dictionary<shipping_pick_detail, decimal>)对应订单行的各个拣选记录信息->拣选单号,拣选数量
        /// </summary>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> _pickDetailQtyDic;
        /// <summary>
        /// 是否自动创建容器类型
        /// </summary>
        private bool _isCreateContainerType = false;

        /// <summary>
        /// 是否自动跟新容器状态
        /// </summary>
        private bool _isUpdateContainerStatus = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public PickAndAttachContainerService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            _unity = unity;
            this._unitOfWork = unitOfWork;
            this._unitOfWorkWrap = unitOfWorkWrap;
        }
        /// <summary>
        /// 设置容器
        /// </summary>
        /// <param name="shippingContainer"></param>
        /// <returns></returns>
        public void SetShippingContainer(ShippingContainerEditDTO shippingContainer)
        {
            // Replaces any container set before; null is accepted here and only rejected by Check.
            _shippingContainer = shippingContainer;
        }
        /// <summary>
        /// 设置拣选详情
        /// </summary>
        /// <param name="pickDetailQtyDic"></param>
        /// <returns></returns>
        public void SetPickDetailQtyDic(Dictionary<string, Dictionary<shipping_pick_detail, decimal>> pickDetailQtyDic)
        {
            // The dictionary reference is stored as given, so later changes the caller makes to it
            // are seen here.
            _pickDetailQtyDic = pickDetailQtyDic;
        }
        /// <summary>
        /// 设置是否自动创建容器类型
        /// </summary>
        /// <param name="isCreateContainerType"></param>
        public void SetIsCreateContainerType(bool isCreateContainerType)
        {
            _isCreateContainerType = isCreateContainerType;
        }
        /// <summary>
        /// 设置是否自动更新容器状态
        /// </summary>
        /// <param name="isUpdateContainerStatus"></param>
        public void SetIsUpdateContainerStatus(bool isUpdateContainerStatus)
        {
            _isUpdateContainerStatus = isUpdateContainerStatus;
        }
        /// <summary>
        /// 参数校验
        /// </summary>
        private void Check()
        {
            if (_shippingContainer == null)
            {
                // Only the container is required; the pick dictionary and the flags are not
                // validated.
                throw new BusinessException("容器明細不能為空 ");
            }

        }

        /// <summary>
        /// 获取容器类型数据
        /// </summary>
        /// <returns></returns>
        private List<SkuLpnSettingUsedInfoDTO> GetContainerTypeData()
        {
            // Looks up the code dictionary for the ContainersType category to name the container
            // type.
            var sysCodeDic = CommonMethod.GetSysCodeDictonary("ContainersType", _unity);

            // The list always has one entry: the container type as an LPN code with quantity 1,
            // named from the code dictionary or left empty when the code is not listed.
            List<SkuLpnSettingUsedInfoDTO> result = new List<SkuLpnSettingUsedInfoDTO>()
            {
                new SkuLpnSettingUsedInfoDTO(){ LPN_CODE=_shippingContainer.SHIPPING_CONTAINER_TYPE ,
                    LPN_NAME = sysCodeDic.ContainsKey(_shippingContainer.SHIPPING_CONTAINER_TYPE)?sysCodeDic[_shippingContainer.SHIPPING_CONTAINER_TYPE]:string.Empty,
                    IS_CONTAINER_TYPE_LPN=true,LPN_QTY=1}
            };
            return result;
        }
        /// <summary>
        /// 提交
        /// </summary>
        private void Commit()
        {
            // The transaction is opened on _unitOfWork's database at ReadCommitted, so both commit
            // steps below succeed or fail together.
            using (IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Order matters: the wrapper's pending changes must reach _unitOfWork before
                    // it commits, or they would be left out of this transaction.
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        // A failing rollback is only logged at debug level, so it cannot hide the
                        // original exception.
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    // Rethrows the original exception with its stack trace; the using block
                    // disposes the transaction either way.
                    throw;
                }
            }
        }
    }
    #endregion
}
