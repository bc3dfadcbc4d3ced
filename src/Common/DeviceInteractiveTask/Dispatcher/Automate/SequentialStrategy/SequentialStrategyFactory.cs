/*
 * Builds and caches, for each passage, the ordered sequential strategies set up for it. On first
 * use for a passage, MatchStrategies finds the first task dispatch rule whose comma-separated
 * PASSAGE_ID includes that passage. It resolves a strategy by name for each of the rule's detail
 * lines, ordered by EXECUTE_SEQ_NO then LINE_ID, and stores them. On every call it registers the
 * rule id on the related data and re-initialises each cached strategy with the passage and its
 * line id before returning them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Setting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    /// <summary>
    /// 顺序策略工厂
    /// </summary>
    public class SequentialStrategyFactory : ISequentialStrategyFactory
    {
        #region PassageStrategy

        private class PassageStrategy
        {
            public PassageStrategy()
            {
                // Keyed by strategy instance with the rule line as the value, so each instance is
                // bound to one line.
                Strategys = new Dictionary<ISequentialStrategy, decimal>();
            }

            /// <summary>
            /// 巷道规则Id
            /// </summary>
            public string TaskDispatchRuleId { set; get; }

            /// <summary>
            /// 策略
            /// key:策略实例
            /// value:规则明细行Id
            /// </summary>
            public Dictionary<ISequentialStrategy, decimal> Strategys { set; get; }

            public void AddStrategy(ISequentialStrategy strategy, decimal lineId)
            {
                Strategys.Add(strategy, lineId);
            }
        }
        #endregion

        #region Members

        private IWmsWorkContext iocContainer;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SequentialStrategyFactory(IWmsWorkContext iocContainer)
        {
            this.iocContainer = iocContainer;
            this.relatedData = iocContainer.Resolve<ITaskDispatchRuleRelatedData>();
            this.ruleService = iocContainer.Resolve<TaskDispatchRuleService>();
            // Filled once per passage and never cleared, so this factory instance does not rebuild
            // a passage's strategies when the rules change later.
            this.passageStrategys = new Dictionary<decimal, PassageStrategy>();
        }

        /// <summary>
        /// 任务派发规则基础数据
        /// </summary>
        private ITaskDispatchRuleRelatedData relatedData;

        /// <summary>
        /// 任务派发规则service
        /// </summary>
        private TaskDispatchRuleService ruleService;

        /// <summary>
        /// 每个巷道对应的策略
        /// key：巷道Id
        /// value:规则及对应的策略列表
        /// </summary>
        private Dictionary<decimal, PassageStrategy> passageStrategys;
        #endregion

        /// <summary>
        /// 匹配策略
        /// </summary>
        public List<ISequentialStrategy> MatchStrategies(decimal passage)
        {
            AddPassageStrategys(passage);

            var strategys = passageStrategys[passage].Strategys;

            //注册当前的规则Id
            var ruleId = passageStrategys[passage].TaskDispatchRuleId;
            relatedData.Register(ruleId);

            foreach (var item in strategys)
            {
                // Runs on every call because the cached instances are reused; Init points each one
                // at this passage and its line before use.
                item.Key.Init(passage, item.Value);
            }
            // A passage with no matching rule gives an empty list.
            return strategys.Keys.ToList();
        }

        /// <summary>
        /// 添加巷道的策略
        /// </summary>
        private void AddPassageStrategys(decimal passage)
        {
            // Each passage is built once; later calls reuse its cached strategies.
            if (passageStrategys.ContainsKey(passage)) return;

            //1 找到巷道对应的规则;
            //2 根据规则获取对应的明细行及对应的策略，优先级排序;
            //3 创建策略。

            var allRules = relatedData.GetAll();
            // For example, PASSAGE_ID '3,7' matches passage 7, and the first such rule in GetAll
            // order wins. A non-numeric entry makes Convert.ToDecimal throw, and nothing here
            // catches it.
            var rule = allRules.FirstOrDefault(n => n.PASSAGE_ID.Split(',').Select(a => Convert.ToDecimal(a)).Contains(passage));

            if (rule == null)
            {
                // The entry is cached even when no rule applies, so the lookup is not repeated and
                // MatchStrategies gets an empty strategy set.
                passageStrategys.Add(passage, new PassageStrategy());
                return;
            }

            var ruleDetails = relatedData.GetDetailsById(rule.TASK_DISPATCH_RULE_ID);
            var passageStrategy = new PassageStrategy() { TaskDispatchRuleId = rule.TASK_DISPATCH_RULE_ID };

            foreach (var detail in ruleDetails.OrderBy(n => n.EXECUTE_SEQ_NO).ThenBy(n => n.LINE_ID))
            {
                try
                {
                    // Resolved by the name stored in TASK_DISPATCH_STRATEGY. If the container
                    // cannot resolve the name, or returns an instance already added (Add throws on
                    // a duplicate key), the line is logged at debug level and skipped, and the
                    // other lines still load.
                    var strategy = iocContainer.Resolve<ISequentialStrategy>(detail.TASK_DISPATCH_STRATEGY);
                    passageStrategy.AddStrategy(strategy, detail.LINE_ID);
                }
                catch (Exception ex) 
                {
                    LogEx.LogDebug(ex.Message);
                }
            }
            passageStrategys.Add(passage, passageStrategy);
        }
    }
}
