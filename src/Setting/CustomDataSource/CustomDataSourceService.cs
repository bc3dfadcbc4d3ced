/*
 * Manages custom data source records through a small status cycle: each is created as open, can be
 * audited, and is reopened by cancelling the audit; Edit and Delete are allowed only while it is
 * open. The current record is cached in _order. Init loads it by id and registers that id with
 * _relatedData, and Order falls back to _relatedData.GetOrder() when nothing is cached. Checks
 * read through Order and _relatedData, so Init must run before Edit, Delete, Audit or CancelAudit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.CustomDataSource
{
    /// <summary>
    /// 自定义数据源服务
    /// </summary>
    public class CustomDataSourceService : ICustomDataSourceService
    {
        private IWmsWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CustomDataSourceService(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, ICustomDataSourceRepository repo, ICustomDataSourceRelatedData relatedData)
        {
            this._unity = unity;
            this._unitOfWorkWrap = unitOfWorkWrap;
            this._repo = repo;
            this._relatedData = relatedData;
        }
        private ICustomDataSourceRepository _repo;
        private ICustomDataSourceRelatedData _relatedData;

        /// <summary>
        /// Cached current record; stays null until Init, Create, Edit or the first read of Order
        /// fills it.
        /// </summary>
        private custom_data_source _order;

        /// <summary>
        /// Loads from _relatedData on first read, then keeps returning the cached value until Init
        /// resets it or another method replaces it.
        /// </summary>
        public custom_data_source Order
        {
            get
            {
                if (_order == null)
                {
                    _order = _relatedData.GetOrder();
                }

                return _order;
            }
        }

        public List<custom_data_source> Search(SearchParameters searchParameters)
        {
            return _repo.GetByPage(searchParameters);
        }

        public custom_data_source Get(string id)
        {
            return _repo.GetByID(id);
        }

        /// <summary>
        /// An unknown id yields a null record, which Init(order) then registers as a null id.
        /// </summary>
        public void Init(string id)
        {
            Init(Get(id));
        }

        public void Init(custom_data_source order)
        {
            // Calling Init again with the same id keeps the cache and skips Register. Any other
            // id, or null on either side, clears the cache and registers again.
            if (order != null && _order != null)
            {
                // 如果是单据本身，不重新初始化缓存
                if (order.CUSTOM_DATA_SOURCE_ID == _order.CUSTOM_DATA_SOURCE_ID)
                {
                    return;
                }
            }

            Reset();

            _order = order;
            _relatedData.Register(_order?.CUSTOM_DATA_SOURCE_ID);
        }

        private void Reset()
        {
            _order = null;
        }

        public string Create(CustomDataSourceEditDTO entity)
        {
            CheckRequired(entity);
            SetDefault(entity);
            // The mapped entity becomes the cached record, so Order and the returned id both refer
            // to the new row.
            _order = WmsAutoMapper.Mapper.Map<CustomDataSourceEditDTO, custom_data_source>(entity, new custom_data_source());

            _repo.Insert(Order);

            return Order.CUSTOM_DATA_SOURCE_ID;
        }

        public void Edit(CustomDataSourceEditDTO entity)
        {
            CheckRequired(entity);
            CheckExists();
            CheckOrderStatusIsNew();
            // Maps onto a freshly loaded record and replaces the cache with it.
            _order = WmsAutoMapper.Mapper.Map(entity, _relatedData.GetOrder());
            _unitOfWorkWrap.Update(Order);
        }

        public void Delete()
        {
            CheckExists();
            CheckOrderStatusIsNew();
            _repo.Delete(Order);
        }

        public void Audit()
        {
            CheckExists();
            CheckOrderStatusIsNew();
            // _order is populated by now because CheckOrderStatusIsNew has already read Order,
            // which loads it.
            _order.STATUS = CustomDataSourceStatus.审核.Ordinal();
            _unitOfWorkWrap.Update(Order);
        }

        public void CancelAudit()
        {
            CheckExists();
            CheckOrderStatusIsAudit();
            // Cancelling an audit sets the record back to open, so Edit and Delete work on it
            // again.
            _order.STATUS = CustomDataSourceStatus.开放.Ordinal();
            _unitOfWorkWrap.Update(Order);
        }

        private void SetDefault(CustomDataSourceEditDTO entity)
        {
            // The id is always generated from the CUSTOM_DATA_SOURCE sequence for the current
            // warehouse, replacing any id the caller sent.
            entity.CUSTOM_DATA_SOURCE_ID = NextNumGenService.GetInstance().GenNextNumStr("CUSTOM_DATA_SOURCE", CommonMethod.GetWh(_unity));
            entity.STATUS = CustomDataSourceStatus.开放.OrdinalCode();

            // DATA_SOURCE falls back to CustomDataSourceFrom.库存查询 only when the caller left it
            // empty.
            if (entity.DATA_SOURCE.IsNullOrEmpty())
            {
                entity.DATA_SOURCE = CustomDataSourceFrom.库存查询.OrdinalCode();
            }
        }

        /// <summary>
        /// The container id and both positions are required; blank or whitespace-only values throw.
        /// </summary>
        private void CheckRequired(CustomDataSourceEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.LPN_CONTAINER_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "LPN_CONTAINER_ID"));
            }

            if (string.IsNullOrWhiteSpace(entity.FROM_POSITION))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "FROM_POSITION"));
            }

            if (string.IsNullOrWhiteSpace(entity.TO_POSITION))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "TO_POSITION"));
            }
        }

        /// <summary>
        /// 检查存在性
        /// </summary>
        private void CheckExists()
        {
            if (_relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("自定义数据源:[{0}],不存在或已删除"), _relatedData?.OrderId));
            }
        }

        /// <summary>
        /// 检查订单状态是否为新建
        /// </summary>
        private void CheckOrderStatusIsNew()
        {
            // Only the open status passes; Edit, Delete and Audit all depend on this gate.
            if (Order.STATUS.IsNotIn(new[] {
                CustomDataSourceStatus.开放.Ordinal(),
             }))
            {
                throw new BusinessException(string.Format(C.R("自定义数据源:[{0}],状态非开放"), _relatedData.OrderId));
            }
        }

        /// <summary>
        /// 检查订单状态是否为审核
        /// </summary>
        private void CheckOrderStatusIsAudit()
        {
            // Only the audited status passes; CancelAudit is its only caller.
            if (Order.STATUS.IsNotIn(new[] {
                CustomDataSourceStatus.审核.Ordinal(),
              }))
            {
                throw new BusinessException(string.Format(C.R("自定义数据源:[{0}],状态非审核"), _relatedData.OrderId));
            }
        }
    }
}
