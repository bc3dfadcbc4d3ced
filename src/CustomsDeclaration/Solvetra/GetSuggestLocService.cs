/*
 * Checks whether a location can take a given quantity of an owner's SKU by its theoretical stock
 * capacity. InitParam sets owner, SKU and put-away quantity and loads the SKU; it must run before
 * IsValidLoc, which checks the SKU, then the location, then compares capacity (goods along length
 * and width times STACK_NUM) with stock on hand plus the put-away quantity. A location holding any
 * other owner or SKU is rejected. A GetSuggestLocOperation set through SetOperation decides
 * whether location-level failures throw or are logged and passed over.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public partial class GetSuggestLocService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        protected CacheOwnerInfo _ownerInfo;
        protected location _loctionModel;
        protected string _skuId;
        protected string _ownerId;
        protected sku _sku;

        public GetSuggestLocService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// The owner's SKU being put away (null when it does not exist; CheckSku reports that).
        /// </summary>
        void InitSkuInfo()
        {
            _sku = _ownerInfo.GetSku(_ownerId, _skuId);
        }

        /// <summary>
        /// The stock (INV_QTY > 0) now on the location being checked.
        /// </summary>
        IQueryable<inv_lot_loc_lpn_case> GetInventies()
        {
            var loc = _loctionModel.LOC;
            // Returns a deferred query that runs when InvQty enumerates it with ToList.
            return _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LOC == loc && n.INV_QTY > 0);
        }

        /// <summary>
        /// Null until SetOperation is called, in which case ExceptionProcess logs instead of
        /// throwing.
        /// </summary>
        GetSuggestLocOperation _operation;

        protected decimal _putawayQty = 0;

        /// <summary>
        /// Written by LocationTheoryInvQty and read by CheckTheoryInvQty and the final comparison;
        /// 0 until the first capacity calculation.
        /// </summary>
        decimal _locationTheoryInvQty = 0;

        public void InitParam(string ownerId, string skuId,decimal putawayQty)
        {
            _ownerId = ownerId;
            _skuId = skuId;
            _putawayQty = putawayQty;
            InitSkuInfo();
        }

        /// <summary>
        /// Exceptions escape only when the operation asks for them; otherwise any exception is
        /// logged and swallowed, and the caller continues as if the action had finished.
        /// </summary>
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
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
            }
        }

        /// <summary>
        /// The SKU checks throw directly. The location checks go through ExceptionProcess, so when
        /// exceptions are not requested a missing or bad location is logged and reported as invalid.
        /// </summary>
        public bool IsValidLoc(location loctionModel)
        {
            CheckSku();

            CheckSkuValid();

            _loctionModel = loctionModel;

            var locChecked = false;
            // locChecked becomes true only if CheckLoc returns normally, so a swallowed CheckLoc
            // failure, such as a null location, returns false before later steps read the
            // location.
            ExceptionProcess(() => { CheckLoc(); locChecked = true; });
            if (!locChecked)
            {
                return false;
            }

            // A missing length or width is only logged when exceptions are swallowed; the capacity
            // test still runs.
            ExceptionProcess(CheckLocInfo);

            return CheckLocationIsValid();
        }

        protected void CheckTheoryInvQty()
        {
            if (_locationTheoryInvQty == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("理论库存为0");
            }
        }

        void CheckLocInfo()
        {
            if (_loctionModel.LENGTH.Value == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("LOCATION") + _loctionModel.LOC + "," + Quantum.FrameWorkCore.WebUI.C.R("LENGTH") + "未维护");
            }
            if (_loctionModel.WIDTH == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("LOCATION") + _loctionModel.LOC + "," + Quantum.FrameWorkCore.WebUI.C.R("WIDTH") + "未维护");
            }
        }

        public void LocationTheoryInvQty(string ownerId, string skuId)
        {
           
            // Each ratio's rounding is left to GetDecDivide and ToIntNum, and an unset STACK_NUM
            // counts as 0; for example, ratios that count 3 and 2 with STACK_NUM 4 give 24.
            var length = CommonMethod.GetDecDivide(_loctionModel.LENGTH, _sku.LENGTH).ToIntNum();
            var width = CommonMethod.GetDecDivide(_loctionModel.WIDTH, _sku.WIDTH).ToIntNum();
            _locationTheoryInvQty = length * width * _sku.STACK_NUM.GetValueOrDefault();
        }
        /// <summary>
        /// 基础检查
        /// </summary>
        public virtual void CheckLoc()
        {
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
            if (_sku.LENGTH.Value == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + "," + Quantum.FrameWorkCore.WebUI.C.R("LENGTH") + "未维护");
            }
            if (_sku.WIDTH.Value == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + "," + Quantum.FrameWorkCore.WebUI.C.R("WIDTH") + "未维护");
            }
            
            // STACK_NUM is checked because a zero layer count would make the capacity from
            // LocationTheoryInvQty 0.
            if(_sku.STACK_NUM.Value == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主" + _ownerId + ",货品" + _skuId + "," + Quantum.FrameWorkCore.WebUI.C.R("STACK_NUM") + "未维护");
            }
        }

        protected Dictionary<string, decimal> InvQty()
        {
            // Keys take the form "owner|SKU" with summed INV_QTY; two rows of 5 and 3 for one SKU
            // give a single entry of 8.
            return GetInventies()
                .ToList()
                .GroupBy(n => new { n.OWNER_ID, n.SKU_ID })
                .ToDictionary(n => n.Key.OWNER_ID + "|" + n.Key.SKU_ID, n => n.Sum(a => a.INV_QTY));
        }

        public void SetOperation(GetSuggestLocOperation operation)
        {
            _operation = operation;
        }
        bool CheckLocationIsValid()
        {
            var inverties = InvQty();
            var skuKey = _ownerId + "|" + _skuId;
            if (inverties.Keys.Any(n => n != skuKey))
            {
                // Throws only when exceptions are requested; otherwise the location is rejected.
                if (_operation !=null && _operation.IsThrowException)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("存在其他货品");
                }
                return false;
            }

            inverties.TryGetValue(skuKey, out decimal qty);

            LocationTheoryInvQty(_ownerId,_skuId);

            // With exceptions swallowed, a zero capacity is only logged, and the comparison below
            // then fails for any positive stock or put-away quantity.
            ExceptionProcess(CheckTheoryInvQty);


            // Example: a capacity of 24 with 10 on hand accepts a put-away of up to 14.
            return _locationTheoryInvQty >= (qty + _putawayQty);
        }
    }

    /// <summary>
    /// Passed to SetOperation; IsThrowException true makes location and capacity failures throw
    /// instead of being logged.
    /// </summary>
    public class GetSuggestLocOperation
    {
        public bool IsThrowException { get; set; }
    }
}
