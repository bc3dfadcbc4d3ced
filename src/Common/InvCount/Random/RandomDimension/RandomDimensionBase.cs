/*
 * Base for the random-count dimensions. Group splits count details into groups, and GroupItems
 * splits a group into items, by location unless overridden. Each instance takes its repository
 * from the work context and its rule through Init.
 */
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.RandomDimension;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public abstract partial class RandomDimensionBase : IRandomDimension
    {
        /// <summary>
        /// The repository the Passage and Zone groupings read locations through.
        /// </summary>
        protected CrudRepositoryBase repo;

        /// <summary>
        /// Set by Init, which RandomDimensionFactory calls right after resolving an instance.
        /// </summary>
        protected inv_random_count_rule rule;

        protected RandomDimensionBase(IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        public abstract List<List<inv_count_detail>> Group(List<inv_count_detail> details);

        public void Init(inv_random_count_rule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// Each list holds all lines of one location; the SKU dimension overrides this.
        /// </summary>
        public virtual List<List<inv_count_detail>> GroupItems(List<inv_count_detail> details)
        {
            return details.GroupBy(x => x.LOC)
                .Select(x => x.ToList()).ToList();
        }
    }
}
