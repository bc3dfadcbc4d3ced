/*
 * Builds the list of candidate locations for one putaway rule whose strategy names a customized
 * function. The constructor stores the work context, rule, strategy, sku, receipt history and the
 * detail being placed, then resolves the repository. BuildLoc reads the customized_function row
 * whose FUNCTION_CODE equals the strategy's RULE_CALL_NAME, which is cached once found. It turns
 * that row's CALL_NAME into a class by reflection and passes it whichever of the putaway, move and
 * replenishment details are present. It then takes the class's locations and strips out those
 * marked invalid. When no matching row exists, the result is an empty list and no error is raised.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction;

namespace SCM.WMS7.Service.Common.PutawayLoc.LocCollect
{
    /// <summary>
    /// 自定义方法上架分组内集合
    /// </summary>
    public partial class CustomizedFunctionLocCollect
    {
        Quantum.Framework.IWmsWorkContext _unity = null;
        CrudRepositoryBase _repo = null;
        putaway_rule_detail _ruleDetail;
        putaway_strategy _strategy;
        sku _sku;
        receipt_detail_history _rdh;
        putaway_detail _putawayDetail;
        /// <summary>
        /// Filled lazily by CustomizedFunction, where null means not found yet. A missing row
        /// therefore causes a new repository query on every read.
        /// </summary>
        customized_function _customized = null;
        /// <summary>
        /// Locations removed from the function's result by Filter; a null or empty list turns
        /// filtering off.
        /// </summary>
        List<string> _invalidloc;
        /// <summary>
        /// Quantity handed to each function hook; it is 0 unless the caller passes one.
        /// </summary>
        decimal _ptQty;
        string _ruleCondition;
        Type t;
        List<KeyValuePair<string, string>> procParams;
        inv_move_detail _moveDetail;
        replenishment _repDetail;

        /// <summary>
        /// Takes the repository of the work context.
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// Which of putawayDetail, moveDetail and repDetail are non-null decides which hooks
        /// BuildLoc calls on the function.
        /// </summary>
        public CustomizedFunctionLocCollect(Quantum.Framework.IWmsWorkContext unity, putaway_rule_detail ruleDetail, putaway_strategy strategy, sku sku, receipt_detail_history rdh, putaway_detail putawayDetail, List<string> invalidloc, string ruleCondition, inv_move_detail moveDetail = null, replenishment repDetail = null, decimal ptQty = 0)
        {
            _unity = unity;
            _ruleDetail = ruleDetail;
            _strategy = strategy;
            _sku = sku;
            _rdh = rdh;
            _invalidloc = invalidloc;
            _ptQty = ptQty;
            _ruleCondition = ruleCondition;
            _putawayDetail = putawayDetail;
            _moveDetail = moveDetail;
            _repDetail = repDetail;
            t = this.GetType();
            // Runs last so that _unity is already assigned when the repository is resolved.
            InitUnity();
        }
        protected customized_function CustomizedFunction
        {
            get
            {
                if (_customized == null)
                {
                    _customized = GetCustomizedFunction();
                }
                return _customized;
            }
        }
        protected putaway_strategy PutawayStrategy
        {
            get
            {
                return _strategy;
            }
        }
        protected sku Sku
        {
            get
            {
                return _sku;
            }
        }
        protected receipt_detail_history ReceiptDetailHistory
        {
            get
            {
                return _rdh;
            }
        }
        protected putaway_rule_detail PutawayRuleDetail
        {
            get
            {
                return _ruleDetail;
            }
        }
        protected putaway_detail PutawayDetail
        {
            get
            {
                return _putawayDetail;
            }
        }

        private customized_function GetCustomizedFunction()
        {
            // Matches on the strategy's RULE_CALL_NAME, so _strategy must be non-null before
            // CustomizedFunction is read.
            return _repo.Get<customized_function>(n => n.FUNCTION_CODE == _strategy.RULE_CALL_NAME, false);
        }

        public List<string> BuildLoc()
        {
            if (this.CustomizedFunction != null)
            {
                // The row's CALL_NAME, not its FUNCTION_CODE, picks the implementing class.
                var customizedFunction = ExecuteCustomizedFunction(this.CustomizedFunction.CALL_NAME);
                if (customizedFunction == null)
                {
                    // A row exists but no ICustomizedFunction could be built for its CALL_NAME;
                    // the message comes from the resource key.
                    throw new Exception(C.R("PutawayLoc_LocCollect_000001"));
                }
                // More than one detail may be set. Each present one is fed in the order putaway,
                // move, replenishment, all before GetLocs reads the result.
                if (_putawayDetail != null)
                {
                    customizedFunction.ReceiptPutawayFunction(_unity, _sku, _putawayDetail, _rdh, _ptQty, _ruleDetail);
                }
                if (_moveDetail != null)
                {
                    customizedFunction.MovePutawayFunction(_unity, _sku, _moveDetail, _ptQty);
                }
                if (_repDetail != null)
                {
                    customizedFunction.RepPutawayFunction(_unity, _sku, _repDetail, _ptQty);
                }
                var loc = customizedFunction.GetLocs();
                // Filter edits the list in place, so the caller gets the same list instance that
                // GetLocs returned.
                Filter(loc);

                return loc;
            }
            return new List<string>();
        }

        public ICustomizedFunction ExecuteCustomizedFunction(string callName)
        {
            // For example, CALL_NAME "Abc" looks for "<ICustomizedFunction
            // namespace>.AbcFunction". A name without an assembly only searches the calling
            // assembly and mscorlib, and gives null when the type is absent.
            Type typeObj = Type.GetType(typeof(ICustomizedFunction).Namespace + "." + callName + "Function");
            if (typeObj == null)
            {
                return null;
            }
            ICustomizedFunction customizedFunc = null;
            try
            {
                // Tries the parameterless constructor first; any exception, such as no such
                // constructor, is logged and the work-context constructor is tried next.
                customizedFunc = Activator.CreateInstance(typeObj) as ICustomizedFunction;
            }
            catch (Exception ex)
            {
                customizedFunc = null;
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
            }
            //优先搜索使用延时注入，若未找到则寻找传入WorkContext
            if (customizedFunc == null)
            {
                try
                {
                    customizedFunc = Activator.CreateInstance(typeObj, _unity) as ICustomizedFunction;
                }
                catch (Exception ex)
                {
                    customizedFunc = null;
                    Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                }
            }

            // Null here means both constructors failed or the object is not an
            // ICustomizedFunction; BuildLoc turns this into an exception.
            if (customizedFunc == null)
            {
                return null;
            }
            return customizedFunc;
        }

        private void Filter(List<string> loc)
        {
            if (_invalidloc != null && _invalidloc.Count > 0)
            {
                // RemoveAll drops every occurrence: invalid ["A1"] applied to ["A1","B2","A1"]
                // leaves ["B2"].
                loc.RemoveAll(n => _invalidloc.Contains(n));
            }
        }

    }
}
