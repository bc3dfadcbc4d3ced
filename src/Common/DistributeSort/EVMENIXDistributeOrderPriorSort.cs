/*
 * Supplies an order-priority sort that ignores its input: GetOrderPriorSort returns an empty
 * string for any data and rule, while the constructor hands the work context and repository to the
 * base class and keeps its own references.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CacheDataEx;
using SCM.WMS7.Service.Common.DistributeSort;
using SCM.WMS7.Service.Common.DistributeSort.IDistributeOrderPriorSort;
using SCM.WMS7.Service.Common.RabbitMQ;
using SCM.WMS7.Service.Common.RabbitMQ.IService;
using System.Dynamic;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Common.DistributeSort
{
    public class EVMENIXDistributeOrderPriorSort : OrderPriorSort
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        CacheSysSetting sysSetting;

        /// <summary>
        /// Both arguments go to the base constructor and are also stored in this class's fields.
        /// </summary>
        public EVMENIXDistributeOrderPriorSort(IWmsWorkContext unity, CrudRepositoryBase repo) : base(unity, repo)
        {
            this.unity = unity;

            this.repo = repo;
        }

        /// <summary>
        /// The result depends on neither argument nor any field; callers always get string.Empty,
        /// never null.
        /// </summary>
        public override string GetOrderPriorSort(DistributeOrderPriorSortDTO data, distribute_rule rule)
        {
            return string.Empty;
        }
    }

}
