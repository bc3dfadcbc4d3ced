/*
 * Holds one stock-up rule together with the first matching allocation rule detail, and runs exceed
 * allocation for it through the wave's exceed-allocation process. Callers set the process with
 * SetWaveExceedAllocateProcess and call Init before Allocate. Init clears earlier state first, so
 * an invalid rule leaves SkuRep and Rule null and IsVaild false. Subclasses supply the package
 * level to match, the rule filter and a pre-allocation check.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{
    /// <summary>
    /// 超量分配备货规则基类
    /// </summary>
    public abstract class ExceedAllocateSkuRepBase : IExceedAllocateSkuRep
    {
        IWaveExceedAllocateProcess exceedAllocateProcess;//波次中的超量分配策略
        protected IService.ISkuPackService skuPackService;
        sku_replenishment skuRep;//备货规则
        allocate_rule_detail rule;//分配规则明细

        /// <summary>
        /// 超量分配级别
        /// </summary>
        protected abstract string ExceedPackageLevel { get; }
        /// <summary>
        /// 验证分配规则是否合法
        /// </summary>
        protected abstract bool IsValidSkuRep(sku_replenishment skuRep);
        /// <summary>
        /// 分配预验证
        /// </summary>
        protected abstract void Validation();

        /// <summary>
        /// 备货规则
        /// </summary>
        public sku_replenishment SkuRep => skuRep;
        /// <summary>
        /// 分配规则明细
        /// </summary>
        protected allocate_rule_detail Rule => rule;
        /// <summary>
        /// 备货规则可用
        /// </summary>
        public bool IsVaild => SkuRep != null && Rule != null;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="skuPackService"></param>
        public ExceedAllocateSkuRepBase(IService.ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }


        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(sku_replenishment skuRep, List<allocate_rule_detail> rules)
        {
            this.Reset();
            if (!IsValidSkuRep(skuRep)) return;//非有效备货规则
            this.skuRep = skuRep;

            //查找匹配的分配规则
            foreach (var rule in rules)
            {
                // Only the first detail in list order that matches is kept. If none matches, rule
                // stays null and IsVaild is false even though skuRep is set.
                if (IsMatchRule(skuRep, rule))
                {
                    this.rule = rule;
                    break;
                }
            }
        }
        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            this.skuRep = null;
            this.rule = null;
        }
        /// <summary>
        /// 包装级别与备货规则的匹配
        /// </summary>
        private bool IsMatchRule(sku_replenishment skuRep, allocate_rule_detail rule)
        {
            // Within Init the IsValidSkuRep part has already passed, so the outcome turns on the
            // mapped package level. For example, a detail with level "2" matches a subclass whose
            // ExceedPackageLevel is "1".
            return GetPackageLevel(rule) == ExceedPackageLevel && IsValidSkuRep(skuRep);
        }
        /// <summary>
        /// 获取一次级别，兼容 搬/件配搬 级别传的2
        /// 因为集配岁补货用的是1(搬)和件(3)，单独用件补货用的是2和3
        /// 2和1的区别在于超量分配库存预占和回写预占
        /// 集配岁(1 -> 禁用预占)、件配岁(2 -> 多一次非预占分配)
        /// </summary>
        private string GetPackageLevel(allocate_rule_detail rule)
        {
            // Level "2" is folded into "1", so detail levels "1" and "2" both compare as "1". Any
            // other value is returned unchanged.
            if (rule.PACKAGE_LEVEL_SC == "2") return "1";
            return rule.PACKAGE_LEVEL_SC;
        }
        /// <summary>
        /// 设置波次中的超量分配策略
        /// </summary>
        public void SetWaveExceedAllocateProcess(IWaveExceedAllocateProcess exceedAllocateProcess)
        {
            this.exceedAllocateProcess = exceedAllocateProcess;
        }



        /// <summary>
        /// 分配
        /// </summary>
        public List<AllocateInvData> Allocate(WaveOrderDistributeInfo distributeInfo)
        {
            // Runs the subclass check first, then fetches inventory for the stored rule, so
            // exceedAllocateProcess must have been set beforehand. An empty inventory list yields
            // an empty result without calling the allocator.
            Validation();
            var invs = exceedAllocateProcess.GetInvs(SkuRep);
            if (invs.Count == 0)
                return new List<AllocateInvData>();

            // Allocates up to the order's waiting quantity using the matched rule detail.
            return exceedAllocateProcess.AllocateInvProcess.AllocateInv(rule, invs, distributeInfo.WAIT_DISTRIBUTE_QTY, true);
        }
    }
}
