/*
 * Resolves the random-count dimension named by a rule from the work context and initialises it
 * with that rule.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.RandomDimension;
using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public class RandomDimensionFactory
    {
        private IWmsWorkContext unity;

        public RandomDimensionFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 获取随机生成实现
        /// </summary>
        public IRandomDimension Create(inv_random_count_rule rule)
        {
            // The name is the registration key for IRandomDimension, and Passage is the default
            // when the rule leaves it null or empty.
            string commandName = rule.INV_RANDOM_COUNT_DIMENSION;
            if (string.IsNullOrEmpty(commandName))
            {
                commandName = RandomCountDimension.Passage.OrdinalCode();
            }
            IRandomDimension processor = unity.Resolve<IRandomDimension>(commandName);
            processor.Init(rule);
            return processor;
        }
    }
}
