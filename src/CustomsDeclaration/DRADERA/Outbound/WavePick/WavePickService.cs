/*
 * Prepares a wave pick of one SKU at one location. SetParam stores the request and registers the
 * wave. It then loads the wave's order ids, every pick line of the SKU on those orders, and the
 * chosen pick lines at the location. It rejects a quantity above what those lines have allocated
 * and reads the matching order details. GetProcessData passes the details and chosen picks to
 * GeneratePickDataProcess along with PickQty, which returns each pick line with the quantity it
 * receives.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.ShippingPick;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick
{
    public class WavePickService
    {
        private string _skuId;
        private string _loc;
        private decimal _pickQty;
        private List<string> _orderIds;
        private List<string> _pickIds;
        private decimal _orderQty;
        private decimal _lossQty;
        private decimal _pickedQty;
        private decimal _cancelAllocatedQty = 0;
        /// <summary>
        /// When _isExceedPick is set, the input is replaced by order plus loss minus picked
        /// quantity. For example, 10 + 1 - 4 gives 7.
        /// </summary>
        private decimal PickQty
        {
            get
            {
                if (_isExceedPick)
                {
                    _pickQty = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(_orderQty, _lossQty), _pickedQty);
                }

                return _pickQty;
            }
        }

        private bool _isExceedPick;
        private List<shipping_order_detail> _orderDetails;
        private List<shipping_pick_detail> _allPicks;
        private List<shipping_pick_detail> _picks;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public WavePickService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._repo = repo;
            // Both helpers are resolved per instance, so the registered wave and the pick state
            // belong to this service alone.
            this._waveRelatedData = unity.Resolve<IWaveRelatedData>();
            this._generatePickDataProcess = unity.Resolve<GeneratePickDataProcess>();
        }
        private IWaveRelatedData _waveRelatedData;
        private GeneratePickDataProcess _generatePickDataProcess;

        /// <summary>
        /// Runs a new query on each read. It is true when any order of the wave is a MaterialIssue
        /// order with SO_UDF34 "Y".
        /// </summary>
        private bool _IsCanMove { get { return _repo.GetQueryableByQuery<v_shipping_list>(x => _orderIds.Contains(x.SHIPPING_ORDER_ID) && x.ORDER_TYPE_SC == "MaterialIssue" && x.SO_UDF34 == "Y", true).Any(); } }

        public void SetParam(WavePickDTO WavePickDto)
        {
            _skuId = WavePickDto.SkuId;
            _loc = WavePickDto.Loc;
            _pickQty = WavePickDto.PickQty;
            _pickIds = WavePickDto.PickIds;
            // The wave is registered before InitData, which reads that wave's order ids.
            _waveRelatedData.Register(WavePickDto.WaveId);
            InitData();
        }

        private void InitData()
        {
            _orderIds = _waveRelatedData.GetOrderIds();
            _allPicks = _repo.GetByQuery<shipping_pick_detail>(x => _orderIds.Contains(x.SHIPPING_ORDER_ID) && x.SKU_ID == _skuId, true, false);
            // Besides the pick id, the line must also match the location and SKU, so a selected id
            // at another location is ignored.
            _picks = _allPicks.Where(x => _pickIds.Contains(x.PICK_ID) && x.LOC == _loc && x.SKU_ID == _skuId).ToList();

            CheckPickQty();

            var search = _picks.BuildOrderDetailQueryModel();
            // The order details are read without tracking, so they only feed the calculation and
            // are not saved.
            _orderDetails = _repo.GetQueryableByQuery<shipping_order_detail>().Where(search, "").AsNoTracking().ToList();
        }

        private void CheckPickQty()
        {
            // For example, allocations of 3 and 4 reject any input above 7. The check runs on the
            // raw input, before any PickQty replacement.
            if (_pickQty > _picks.Sum(s => s.ALLOCATED_QTY))
            {
                throw new BusinessException(C.R("输入数量大于可拣货数量"));
            }
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // Init must run before SetPickQty and GetProcessData because it builds the lines they
            // consume.
            _generatePickDataProcess.Init(_orderDetails, _picks);
            //计算分配数量超过订单的数量时，实际拣货数量为(订单数量+损耗数量-已拣货数量)
            _generatePickDataProcess.SetPickQty(PickQty);
            return _generatePickDataProcess.GetProcessData();
        }
    }
}
