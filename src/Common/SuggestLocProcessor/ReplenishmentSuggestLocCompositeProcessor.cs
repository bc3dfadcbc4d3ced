/*
 * Asks each added replenishment location processor in turn and returns the first non-empty target
 * location. With no processors, or when every processor returns null or empty, it returns null.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.SuggestLoc.Constraint;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public class ReplenishmentSuggestLocCompositeProcessor : ReplenishmentSuggestLocProcessorBase
    {
        /// <summary>
        /// A HashSet does not add a processor equal to one it already holds, and its enumeration
        /// order is not guaranteed to follow insertion order. So the order of the Add calls may not
        /// be the order in which processors are tried.
        /// </summary>
        private HashSet<IReplenishmentSuggestLocProcessor> processors;
        public ReplenishmentSuggestLocCompositeProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.processors = new HashSet<IReplenishmentSuggestLocProcessor>();
        }
        /// <summary>
        /// 不需要考虑排序
        /// 要考虑排序根着这边的需求来
        /// </summary>
        /// <param name="processor"></param>
        public void Add(IReplenishmentSuggestLocProcessor processor)
        {
            this.processors.Add(processor);
        }

        public override string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null)
        {
            foreach (var processor in processors)
            {
                // Every argument is passed on unchanged. If a processor throws, for example the
                // assigned-location processor when there is no location, the loop stops and the
                // exception reaches the caller.
                var result = processor.CalculatorToLoc(preView, inv, options, packId);
                if (!String.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
            return null;
        }
    }
}
