/*
 * Loads the difference-count header, its settings, its field settings and its ERP inventory rows
 * through the injected repository. Each one is kept in a field for the life of the instance. Each
 * getter queries only while its field is null and afterwards hands back the same object. Nothing
 * here clears the fields, so later database changes are not seen by this instance. The filters
 * only require a non-null GUID, so no key picks a particular record.
 */
using Quantum.Framework.ORM;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 差异盘点主表相关缓存类
    /// </summary>
    public class CacheInvCompareRelatedData : ICacheInvCompareRelatedData
    {
        // 缓存仓储
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvCompareRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        private erp_inv_compare invCompare;

        private erp_inv_compare_set compareSet;

        private List<erp_inv_compare_field_set> compareFieldSets;

        private List<erp_inv_compare_erp_inv> erpInvs;

        /// <summary>
        /// 获取差异盘点主表数据
        /// </summary>
        /// <returns></returns>
        public erp_inv_compare GetInvCompare()
        {
            // A null result from the repository leaves the field null, so the next call queries
            // again.
            if (invCompare == null)
            {
                invCompare = repo.Get<erp_inv_compare>(x => x.GUID != null, false);
            }
            return invCompare;
        }

        /// <summary>
        /// 获取差异盘点设置数据
        /// </summary>
        /// <returns></returns>
        public erp_inv_compare_set GetCompareSet()
        {
            if (compareSet == null)
            {
                compareSet = repo.Get<erp_inv_compare_set>(x => x.GUID != null, false);
            }
            return compareSet;
        }

        /// <summary>
        /// 获取差异盘点字段设置数据
        /// </summary>
        /// <returns></returns>
        public List<erp_inv_compare_field_set> GetCompareFieldSets()
        {
            if (compareFieldSets == null)
            {
                // The same list instance is returned to every caller, so changes one caller makes
                // to it are seen by the others.
                compareFieldSets = repo.GetByQuery<erp_inv_compare_field_set>(x => x.GUID != null, true, false);
            }
            return compareFieldSets;
        }

        /// <summary>
        /// 获取差异盘点ERP库存数据
        /// </summary>
        /// <returns></returns>
        public List<erp_inv_compare_erp_inv> GetERPInvs()
        {
            if (erpInvs == null)
            {
                erpInvs = repo.GetByQuery<erp_inv_compare_erp_inv>(x => x.GUID != null, true, true);
            }
            return erpInvs;
        }
    }
}
