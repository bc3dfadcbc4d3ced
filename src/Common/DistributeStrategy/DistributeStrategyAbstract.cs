/*
 * Base class for quantity distribution strategies. Subclasses implement CalcDistributeQty and may
 * override the sorting, sequencing, grouping and temporary-data hooks, whose defaults here do
 * nothing or return fixed values. The rule, rule detail and last distributed customer are all read
 * through the shared DistributeRuleService, so a strategy sees whatever state that service holds
 * at call time. Init runs InitDistributeTemporaryData, and SaveDistributeTemporaryData is the
 * matching hook for writing that data through a unit of work.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.LogEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Distribute;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    public abstract class DistributeStrategyAbstract
    {
        /// <summary>
        /// Every rule property reads through this service instead of caching values, and
        /// RuleService lets subclasses replace it.
        /// </summary>
        private DistributeRuleService _ruleService = null;

        /// <summary>
        /// Stays false until SetSupportExceedDistribute is called; subclasses can also set it
        /// directly.
        /// </summary>
        protected bool _isSupportExceedDistribute = false;

        /// <summary>
        /// The customer-average subclass treats totalQty as packs, writes each entry's
        /// DISTRIBUTE_QTY in EA, and returns the undistributed remainder in packs.
        /// </summary>
        public abstract decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list);

        public DistributeStrategyAbstract(DistributeRuleService ruleService)
        {
            this._ruleService = ruleService;
        }

        protected distribute_rule Rule
        {
            get
            {
                return this._ruleService.Rule;
            }
        }

        protected distribute_rule_detail Detail
        {
            get
            {
                return this._ruleService.Detail;
            }
        }

        protected customer LastDistrbuteCustomer
        {
            get
            {
                return this._ruleService.LastDistrbuteCustomer;
            }
        }

        /// <summary>
        /// 是否支持超发
        /// </summary>
        public bool IsSupportExceedDistribute
        {
            get
            {
                return this._isSupportExceedDistribute;
            }
        }

        /// <summary>
        /// 是否支持根据订单日期排序
        /// </summary>
        public virtual bool IsSupportSortByOrderDate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 是否支持根据客户排序
        /// </summary>
        public virtual bool IsSupportSortByCustomer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 分配规则服务
        /// </summary>
        public DistributeRuleService RuleService
        {
            get
            {
                return this._ruleService;
            }
            protected set
            {
                this._ruleService = value;
            }
        }

        /// <summary>
        /// 是否第一次初始化，临时数据需要重新生成
        /// </summary>
        public virtual bool IsFirstInit
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// 设置是否支持超发
        /// </summary>
        /// <param name="isSupportExceedDistribute"></param>
        public void SetSupportExceedDistribute(bool isSupportExceedDistribute)
        {
            this._isSupportExceedDistribute = isSupportExceedDistribute;
        }

        /// <summary>
        /// EA转外包装数量
        /// </summary>
        /// <param name="eaQty"></param>
        /// <returns></returns>
        protected decimal PackUomFromEA(decimal eaQty, decimal packQty)
        {
            // Decimal division keeps partial packs: 30 EA with packQty 12 gives 2.5, and packQty 0
            // throws DivideByZeroException.
            return eaQty / packQty;
        }

        /// <summary>
        /// 外包装转EA数量
        /// </summary>
        /// <param name="uomQty"></param>
        /// <returns></returns>
        protected decimal PackUomToEA(decimal uomQty, decimal packQty)
        {
            // Inverse of PackUomFromEA: 2.5 packs of 12 gives 30 EA.
            return uomQty * packQty;
        }

        /// <summary>
        /// 默认排序
        /// </summary>
        public virtual List<DistributeDetailQueryDTO> DefaultSort(List<DistributeDetailQueryDTO> list)
        {
            // Returns the same list instance unchanged; overrides can return a new sorted list, so
            // callers need the return value.
            return list;
        }

        /// <summary>
        /// 设置分配序列
        /// </summary>
        /// <param name="list"></param>
        public virtual void SetSequence(List<DistributeDetailQueryDTO> list)
        {

        }

        /// <summary>
        /// 是否进行逐级分配
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public virtual bool NeedGroupByPriority(List<DistributeDetailQueryDTO> list)
        {
            // Returns true for every list without inspecting it.
            return true;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public virtual void Init(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            // Overriding Init without calling base skips InitDistributeTemporaryData.
            this.InitDistributeTemporaryData(list, repo);
        }

        /// <summary>
        /// 初始化分配临时数据
        /// </summary>
        protected virtual void InitDistributeTemporaryData(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {

        }

        /// <summary>
        /// 保存分配临时数据
        /// </summary>
        /// <param name="unitOfWorkWrap"></param>
        public virtual void SaveDistributeTemporaryData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {

        }
    }
}
