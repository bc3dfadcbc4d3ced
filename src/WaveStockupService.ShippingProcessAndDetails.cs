/*
 * Reports shipping progress for a set of waves, and loads, caches and deletes waves and their
 * stockup details through the shared repository and unit of work. GetWaveShippingProcess counts a
 * wave's orders that are not Closed or Cancelled, and how many of those are shipped with no picked
 * quantity left. Init stores the wave in shared state for CheckExist to test. DeleteDetail loads a
 * detail by id, checks that it exists, then queues its delete. WaveDetails and WaveTemplate query
 * once on first read and then return the cached value.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Contract.WMS7.IService.IWaveStockupService
    {
        /// <summary>
        /// 进度
        /// </summary>
        /// <param name="waveIds"></param>
        /// <returns></returns>
        public WaveShippingProcessEditDTO GetWaveShippingProcess(List<string> waveIds)
        {
            // All counters start at zero, so an empty order set returns a valid progress of all
            // zeros.
            WaveShippingProcessEditDTO waveShippingProcessEditDTO = new WaveShippingProcessEditDTO() { TOTAL_COUNT = 0, SUCESS_COUNT = 0, WAIT_COUNT = 0, FAIL_COUNT = 0 };
            List<int> waveStatusList = new List<int>() { CommonStatus.Closed, CommonStatus.Cancelled };
            // Orders whose status is Closed or Cancelled are left out of both the total and the
            // success count.
            var orderList = _repo.GetByQuery<v_wave_detail_list>(p => waveIds.Contains(p.WAVE_ID) && !waveStatusList.Contains(p.ORDER_STATUS_SC));

            if (orderList == null || !orderList.Any())
            {
                return waveShippingProcessEditDTO;
            }

            var shippingOrderIds = orderList.Select(p => p.SHIPPING_ORDER_ID).ToList();
            List<int> statusShippingList = new List<int>() { OrderStatus.Shipped, OrderStatus.PartShipped };
            // A shipping order counts as done only when its status is Shipped or PartShipped and
            // its total picked quantity is zero or less.
            var sucessCount = _repo.GetQueryableByQuery<shipping_order>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && p.TOTAL_PICKED_QTY <= 0    && statusShippingList.Contains(p.ORDER_STATUS_SC))
                .Select(p => p.SHIPPING_ORDER_ID).ToList();

            waveShippingProcessEditDTO.TOTAL_COUNT = orderList.Count();
            waveShippingProcessEditDTO.SUCESS_COUNT = sucessCount.Count;
            // Waiting is derived from the other two counts: 10 orders with 7 done gives WAIT_COUNT
            // 3. FAIL_COUNT keeps its initial zero.
            waveShippingProcessEditDTO.WAIT_COUNT = waveShippingProcessEditDTO.TOTAL_COUNT - waveShippingProcessEditDTO.SUCESS_COUNT;
            return waveShippingProcessEditDTO;
        }

        #region ... Variables ...

        public List<wave_detail> WaveDetails
        {
            get
            {
                // The query runs only on the first read, and later reads return the cached list
                // even if _wave has changed since.
                if (_waveDetails == null)
                {
                    _waveDetails = this._repo.GetByQuery<wave_detail>(n => n.WAVE_ID == _wave.WAVE_ID);
                }
                return _waveDetails;
            }
        }

        public wave_template WaveTemplate
        {
            get
            {
                if (_waveTemplate == null)
                {
                    _waveTemplate = this._repo.Get<wave_template>(n => n.WAVE_TEMPLATE_ID == _wave.WAVE_TEMPLATE_ID);
                }
                return _waveTemplate;
            }
        }

        #endregion

        #region ... Cure Method ...

        public List<wave_stockup_detail> GetDetails(string waveId)
        {
            return this._repo.GetByQuery<wave_stockup_detail>(n => n.WAVE_ID == waveId);
        }

        public wave_stockup_detail GetDetail(string guid)
        {
            return this._repo.GetByID<wave_stockup_detail>(guid);
        }

        public wave Get(string waveId)
        {
            return this._repo.GetByID<wave>(waveId);
        }

        public void Init(string waveId)
        {
            this.waveId = waveId;
            // Sets the shared waveId and wave that CheckExist reads, and CheckExist treats a null
            // wave as not found.
            this.wave = this.Get(waveId);
        }

        private void InitDetail(string guid)
        {
            detail = this.GetDetail(guid);
        }
        #endregion
        public void DeleteDetails(string waveId)
        {
            var detailList = GetDetails(waveId);
            // With an empty list the delete call is skipped.
            if (detailList.Count > 0)
            {
                this.UnitOfWork.Delete(detailList);
            }
        }

        public void DeleteDetail(string guid)
        {
            // The detail must be loaded first because CheckDetailExist tests the shared detail
            // field and does not query by guid.
            InitDetail(guid);
            CheckDetailExist(guid);
            this.UnitOfWork.Delete(detail);
        }

        #region ... Private Method ...

        /// <summary>
        /// 检查数据是否已存在
        /// </summary>
        private void CheckExist()
        {
            if (wave == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_ID"), waveId));
            }
        }

        private void CheckDetailExist(string guid)
        {
            if (detail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("波次备货明细[{0}]不存在或已删除"), guid));
            }
        }

        #endregion
    }
}
