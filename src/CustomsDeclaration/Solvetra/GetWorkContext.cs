/*
 * Base for deciding whether a location can take the current owner's SKU, with subclasses supplying
 * the final capacity test through CheckLocationIsValid. InitParam must run first: it loads the
 * SKU, its rule and its UDF row from the owner cache, which IsValidLoc then checks in a fixed
 * order (SKU, SKU_UDF6, dimensions, location, row count, width) before handing over to the
 * subclass. Row count and pallet cell quantity are kept in protected fields for subclasses, and an
 * Operation set through SetOperation decides whether a zero theoretical quantity throws or is only
 * logged.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public abstract partial class GetSuggestLocAbstract
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        protected SCM.WMS7.Service.Common.CacheOwnerInfo _ownerInfo;
        protected SCM.WMS7.Model.Models.location _loctionModel;
        protected string _skuId;
        protected string _ownerId;
        protected SCM.WMS7.Model.Models.sku _sku;
        protected SCM.WMS7.Model.Models.sku_rule _skuRule;
        protected SCM.WMS7.Model.Models.sku_udf _skuUdf;

        /// <summary>
        /// Set only by subclass CheckLocationIsValid implementations and read through GetIsNewRow.
        /// </summary>
        protected bool _isNowRow;

        Operation _operation;

        protected GetSuggestLocAbstract(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _ownerInfo = unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>();
        }

        /// <summary>
        /// Layer count from SKU_UDF6; the large-location check compares the cut-down row capacity
        /// against it.
        /// </summary>
        protected int _palletCellQty = 0;

        /// <summary>
        /// Rows per location from CalculateRowCount, always at least 1; SetRowCount and
        /// LocationOneRowTheoryInvQty both overwrite it, the latter with whichever SKU it was asked
        /// about.
        /// </summary>
        protected int _rowCount = 0;

        protected abstract bool CheckLocationIsValid();

        public void InitParam(string ownerId, string skuId)
        {
            _ownerId = ownerId;
            _skuId = skuId;
            InitSkuInfo();
        }

        public void ExceptionProcess(Action action)
        {
            if (_operation != null && _operation.IsThrowException)
            {
                action();
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
        }

        public bool IsValidLoc(SCM.WMS7.Model.Models.location loctionModel)
        {
            // Throws when InitParam was not called first, since _sku is then null.
            CheckSku();
            _loctionModel = loctionModel;
            SetPalletCellQty();

            CheckPalletCellQty();

            CheckSkuValid();

            // CheckLoc's null test must run before CheckLocationWidth reads the location's width,
            // and SetRowCount before it divides by _rowCount.
            CheckLoc();

            SetRowCount(_ownerId, _skuId);

            CheckLocationWidth();

            return CheckLocationIsValid();
        }

        protected void CheckTheoryInvQty(decimal qty)
        {
            // Throws only when exceptions are requested; otherwise a zero quantity is logged and
            // the subclass carries on with it.
            if (_operation != null && _operation.IsThrowException)
            {
                TempCheckTheoryInvQty(qty);
                return;
            }

            try
            {
                TempCheckTheoryInvQty(qty);
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
        }

        void TempCheckTheoryInvQty(decimal qty)
        {
            if (qty == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("理论库存为0");
            }
        }

        /// <summary>
        /// 检查货位的宽度
        /// </summary>
        protected virtual void CheckLocationWidth()
        {
            // Example: a location 2 wide over 2 rows leaves 1 per row, so a SKU 1.2 wide is
            // rejected.
            var locWidth = _loctionModel.WIDTH / _rowCount;
            var goodsWidth = _sku.WIDTH;
            if (locWidth < goodsWidth)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货位宽度不够");
            }
        }

        public virtual decimal LocationOneRowTheoryInvQty(string ownerId, string skuId)
        {
            var skuUdf = _ownerInfo.GetSkuUdf(ownerId, skuId);
            // Fractional lengths are kept; only the number of whole goods along the length is
            // rounded down.
            var locLength = _loctionModel.LENGTH.Value;
            var goodsLen = _ownerInfo.GetSku(ownerId, skuId, false).LENGTH.Value;
            if (goodsLen == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品长未维护");
            }
            var lenNumber = Math.Floor(locLength / goodsLen);
            int.TryParse(skuUdf?.SKU_UDF6, out int udf6);
            if (udf6 == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品SKU_UDF6未维护");
            }
            // Overwrites the shared _rowCount with this SKU's row count, so a call for another SKU
            // changes it for later steps.
            SetRowCount(ownerId, skuId);
            // Example: location length 10 and goods length 3 give 3, PALLET_QTY 4 gives row count
            // 2, and SKU_UDF6 5 gives 3 × 2 × 5 = 30.
            return lenNumber * _rowCount * udf6;
        }

        protected virtual void SetRowCount(string ownerId, string skuId)
        {
            var skuRule = _ownerInfo.GetSkuRule(ownerId, skuId);
            _rowCount = CalculateRowCount(skuRule);
        }

        protected int CalculateRowCount(SCM.WMS7.Model.Models.sku_rule skuRule)
        {
            // Half the pallet quantity, rounded down, with a floor of 1: PALLET_QTY 5 gives 2,
            // while 0 or 1 gives 1.
            int palletQty = (int)skuRule.PALLET_QTY.Value;
            palletQty = (palletQty == 0) ? 1 : palletQty;
            int rowCount = palletQty / 2;
            return (rowCount == 0) ? 1 : rowCount;
        }
        /// <summary>
        /// 基础检查
        /// </summary>
        public virtual void CheckLoc()
        {
            // The null test must come first because the other two read the location.
            if (_loctionModel == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货位不存在");
            }
            if (_loctionModel.STATUS != "OK")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货位" + _loctionModel.LOC + "非正常状态");
            }
            if (_loctionModel.LOCATION_UDF9 == "Y")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货位" + _loctionModel.LOC + "已满");
            }
        }

        void CheckSku()
        {
            if (_sku == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + ",不存在");
            }
            if (_sku.IS_ACTIVE != "Y")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + ",未启用");
            }
        }

        void CheckSkuValid()
        {
            if (_sku.LENGTH == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + ",长未维护");
            }
            if (_sku.WIDTH == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + ",宽未维护");
            }
        }
        /// <summary>
        /// SKU_UDF6为层数
        /// </summary>
        void SetPalletCellQty()
        {
            // TryParse leaves 0 when the UDF row is missing or SKU_UDF6 is not an integer, so
            // CheckPalletCellQty reports it.
            int.TryParse(_skuUdf?.SKU_UDF6, out _palletCellQty);
        }

        void CheckPalletCellQty()
        {
            if (_palletCellQty == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + "," + Quantum.FrameWorkCore.WebUI.C.R("SKU_UDF6") + "未维护");
            }
        }



        /// <summary>
        /// Loads the SKU, its rule and its UDF row for the owner and SKU set by InitParam.
        /// </summary>
        void InitSkuInfo()
        {
            _sku = _ownerInfo.GetSku(_ownerId, _skuId, false);
            _skuRule = _ownerInfo.GetSkuRule(_ownerId, _skuId);
            _skuUdf = _ownerInfo.GetSkuUdf(_ownerId, _skuId);
        }

        /// <summary>
        /// Stock rows held on the current location.
        /// </summary>
        protected List<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case> GetInventies()
        {
            var loc = _loctionModel.LOC;
            // Returns a loaded list holding only rows with positive INV_QTY.
            return _repo.GetByQuery<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case>(n => n.LOC == loc && n.INV_QTY > 0, true, true);
        }

        protected Dictionary<string, decimal> InvQty()
        {
            // Subclasses look up entries here with _ownerId + "|" + _skuId.
            return GetInventies()
                .ToList()
                .GroupBy(n => new { n.OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key.OWNER_ID + "|" + n.Key.SKU_ID, n => n.Sum(a => a.INV_QTY));
        }

        public void SetOperation(Operation operation)
        {
            _operation = operation;
        }


        public bool GetIsNewRow()
        {
            return _isNowRow;
        }
    }

    /// <summary>
    /// Passed to SetOperation; IsThrowException true makes CheckTheoryInvQty throw instead of
    /// logging.
    /// </summary>
    public class Operation
    {
        public bool IsThrowException { get; set; }
    }
}
