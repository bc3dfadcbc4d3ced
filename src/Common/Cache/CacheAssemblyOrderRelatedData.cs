/*
 * Holds assembly order rows and their detail rows in memory, keyed or grouped by ASSEMBLY_ID, so
 * lookups for a given order can use data the caller already loaded. InitData builds the
 * dictionaries from the supplied lists. GetBomDetails, GetDetails and GetPickDetails return the
 * cached group for an id when there is one. Otherwise they fall back to the parameterless methods
 * of the base class, which receive no assembly id.
 */
namespace SCM.WMS7.Service.Common.Cache
{
    using SCM.WMS7.Service.Common.EFEx;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.Model.Models;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 缓存配套单相关数据
    /// </summary>
    public class CacheAssemblyOrderRelatedData : AssemblyOrderRelatedData
    {
        /// <summary>
        /// 配套单相关数据
        /// </summary>
        private Dictionary<string, assembly_order> orders;

        /// <summary>
        /// 配套单组成明细相关数据
        /// </summary>
        private Dictionary<string, List<assembly_bom_detail>> bomDetails;

        /// <summary>
        /// 配套单明细单明细相关数据
        /// </summary>
        private Dictionary<string, List<assembly_detail>> details;

        /// <summary>
        /// 配套单拣货明细单明细相关数据
        /// </summary>
        private Dictionary<string, List<assembly_pick_detail>> pickDetails;

        /// <summary>
        /// 配套单序列号明细相关数据
        /// </summary>
        private Dictionary<string, List<assembly_serial_detail>> serialDetails;

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheAssemblyOrderRelatedData"/> class.
        /// </summary>
        /// <param name="repo">仓储</param>
        /// <param name="unitOfWork">事物</param>
        public CacheAssemblyOrderRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="orders">配套单集合</param>
        /// <param name="bomDetails">配套单组成明细集合</param>
        /// <param name="details">配套单明细集合</param>
        /// <param name="pickDetails">配套单拣货明细集合</param>
        /// <param name="serialDetails">配套单序列号明细单明细集合</param>
        public void InitData(
            List<assembly_order> orders,
            List<assembly_bom_detail> bomDetails,
            List<assembly_detail> details,
            List<assembly_pick_detail> pickDetails,
            List<assembly_serial_detail> serialDetails)
        {
            // A null list leaves that dictionary as it was, including data from an earlier
            // InitData call. A non-null list replaces it completely.
            if (orders != null)
            {
                // ToDictionary throws on a duplicate ASSEMBLY_ID, so the order list must hold at
                // most one row per order.
                this.orders = orders.ToDictionary(t => t.ASSEMBLY_ID, v => v);
            }

            if (bomDetails != null)
            {
                // Grouping allows many rows per order. For example, two rows for A1 and one for A2
                // give A1 → 2 rows and A2 → 1 row. An order with no rows gets no key at all.
                this.bomDetails = bomDetails.GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }

            if (details != null)
            {
                this.details = details.GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }

            if (pickDetails != null)
            {
                this.pickDetails = pickDetails.GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }

            if (serialDetails != null)
            {
                this.serialDetails = serialDetails.GroupBy(g => g.ASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
        }

        /// <summary>
        /// 配套单组成明细相关数据
        /// </summary>
        /// <param name="assemblyId">配套单号</param>
        /// <returns>配套单组成明细</returns>
        public List<assembly_bom_detail> GetBomDetails(string assemblyId)
        {
            // Both a missing dictionary and an id without rows lead to the fallback, so an empty
            // result is never served from the cache.
            if (this.bomDetails != null && this.bomDetails.ContainsKey(assemblyId))
            {
                // The stored list itself is returned, so changes the caller makes to it show up in
                // later lookups.
                return this.bomDetails[assemblyId];
            }
            else
            {
                // The base method is called without assemblyId, so what it returns depends on the
                // base instance's own state.
                return this.GetBomDetails();
            }
        }

        /// <summary>
        /// 配套单明细单明细相关数据
        /// </summary>
        /// <param name="assemblyId">配套单号</param>
        /// <returns>配套单明细单明细</returns>
        public List<assembly_detail> GetDetails(string assemblyId)
        {
            if (this.details != null && this.details.ContainsKey(assemblyId))
            {
                return this.details[assemblyId];
            }
            else
            {
                // Same fallback as for BOM rows: the base call does not receive assemblyId.
                return this.GetDetails();
            }
        }

        /// <summary>
        /// 配套单拣货明细单明细相关数据
        /// </summary>
        /// <param name="assemblyId">配套单号</param>
        /// <returns>配套单拣货明细单明细</returns>
        public List<assembly_pick_detail> GetPickDetails(string assemblyId)
        {
            if (this.pickDetails != null && this.pickDetails.ContainsKey(assemblyId))
            {
                return this.pickDetails[assemblyId];
            }
            else
            {
                // Same fallback as for BOM rows: the base call does not receive assemblyId.
                return this.GetPickDetails();
            }
        }
    }
}
