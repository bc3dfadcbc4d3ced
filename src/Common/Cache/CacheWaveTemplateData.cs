/*
 * Caches a wave template, its rotations, its customer, order, location and SKU filters and its
 * active route rows. These are read through the repository either in bulk for many template ids or
 * lazily for one registered id. A caller may call Fill to load chosen categories for a set of ids,
 * then Register one id, which cuts the loaded lists down to that id. Each getter returns its
 * cached value or, when that is null and an id is registered, queries by the id and caches the
 * result. IsNoTracking is read at query time and decides whether EF Core tracks what is loaded.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;


using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheWaveTemplateData
    { 

        /// <summary>
        /// The registered key; null or empty means unregistered, and then the getters return what
        /// is cached without querying.
        /// </summary>
        private string waveTemplateId;

        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheWaveTemplateData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The single template for the registered id, set by Register from the Fill list or loaded
        /// by GetWaveTemplate.
        /// </summary>
        private wave_template waveTemplate;
        /// <summary>
        /// Set only by Fill; Register reads it but neither narrows nor clears it, so it still holds
        /// templates for every filled id.
        /// </summary>
        private List<wave_template> waveTemplates;
        /// <summary>
        /// These lists hold the rows for all ids passed to Fill until Register narrows them to one
        /// id; null means not loaded and makes the matching getter query.
        /// </summary>
        private List<wave_template_rotation> waveTemplateRotations;
        private List<wave_template_customer_filter> waveTemplateCustomerFilters;
        private List<wave_template_order_filter> waveTemplateOrderFilters;
        private List<wave_template_location_filter> waveTemplateLocationFilters;
        private List<wave_template_sku_filter> waveTemplateSkuFilters;
        private List<road_order_detail> roadOrderDetails;

 
        public string WaveTemplateId
        {

            get { return waveTemplateId; }
        }

        /// <summary>
        /// 是否已经注册了关键键值
        /// </summary>
        public bool IsRegistered
        {
            get { return !string.IsNullOrEmpty(waveTemplateId); }
        }

        /// <summary>
        /// 不跟踪实体的变化
        /// </summary>
        public bool IsNoTracking
        {
            // Checked each time a query is built, so set it before calling Fill or a getter; rows
            // already cached keep the tracking state they were loaded with.
            get;
            set;
        }

        /// <summary>
        /// Replaces the rotation list only when the argument is non-null; unlike the private
        /// overload it works without a registered id, and a list set before Register is narrowed to
        /// the registered id like a Fill result.
        /// </summary>
        public void SetData(List<wave_template_rotation> waveTemplateRotations = null)
        {
            if (waveTemplateRotations != null)
            {
                this.waveTemplateRotations = waveTemplateRotations;
            }
        }

        /// <summary>
        /// Each list argument is only a switch: when it is non-null, that category is queried for
        /// all ids at once (Contains becomes an SQL IN) and the result is stored, while the
        /// argument's own rows are ignored. For example, ids {A, B} with only an empty SKU filter
        /// list passed loads the SKU filters of A and B and nothing else.
        /// </summary>
        public void Fill(
            List<string> waveTemplateIds, List<wave_template> waveTemplates = null, List<wave_template_rotation> waveTemplateRotations = null, List<wave_template_customer_filter> waveTemplateCustomerFilters = null,
            List<wave_template_order_filter> waveTemplateOrderFilters = null, List<wave_template_location_filter> waveTemplateLocationFilters = null, List<wave_template_sku_filter> waveTemplateSkuFilters = null,
             List<road_order_detail> roadOrderDetails = null)
        {
            // A null or empty id list loads nothing and leaves every cached list unchanged.
            if (waveTemplateIds == null || waveTemplateIds.Count == 0)
            {
                return;
            }

            if (waveTemplates != null)
            {
                var query = repo.GetQueryableByQuery<wave_template>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }

                this.waveTemplates = query.ToList();
            }

            if (waveTemplateRotations != null)
            {
                var query = repo.GetQueryableByQuery<wave_template_rotation>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }

                this.waveTemplateRotations = query.ToList();
            }

            if (waveTemplateCustomerFilters != null)
            {
                var query = repo.GetQueryableByQuery<wave_template_customer_filter>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }

                this.waveTemplateCustomerFilters = query.ToList();
            }

            if (waveTemplateOrderFilters != null)
            {
                var query = repo.GetQueryableByQuery<wave_template_order_filter>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }

                this.waveTemplateOrderFilters = query.ToList();
            }

            if (waveTemplateLocationFilters != null)
            {
                var query = repo.GetQueryableByQuery<wave_template_location_filter>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateLocationFilters = query.ToList();
            }

            if (waveTemplateSkuFilters != null)
            {
                var query = repo.GetQueryableByQuery<wave_template_sku_filter>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID));
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateSkuFilters = query.ToList();
            }

            // The route ids come from the LU_SHUN values of the templates loaded above, or of the
            // templates for the given ids when no template list was requested.
            if (roadOrderDetails != null)
            {
                //获取 路途规则
                var luShuns = (waveTemplates != null ? this.waveTemplates : repo.GetQueryableByQuery<wave_template>(n => waveTemplateIds.Contains(n.WAVE_TEMPLATE_ID)).AsNoTracking().ToList())
                    .Where(p => !string.IsNullOrWhiteSpace(p.LU_SHUN)).Select(p => p.LU_SHUN).Distinct().ToList();
                // Route ids were cleared of blanks and duplicates, so a route shared by two
                // templates is read once, and only active rows are kept. The fallback template
                // read above always skips tracking and its result is not stored.
                var query = repo.GetQueryableByQuery<road_order_detail>(n => luShuns.Contains(n.ROAD_ORDER_ID) && n.IS_ACTIVE == "Y");
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.roadOrderDetails = query.ToList();
            }
        }


        /// <summary>
        /// Sets the key used by the getters and narrows what Fill loaded to that key; calling it
        /// again with the same non-empty id returns at once and keeps every cached slice.
        /// </summary>
        public void Register(string waveTemplateId)
        {
            if (!string.IsNullOrEmpty(this.waveTemplateId) && waveTemplateId == this.waveTemplateId)
            {
                return;
            }

            // Taken before the key changes, since IsRegistered reads the field that is overwritten
            // next.
            var wasRegistered = this.IsRegistered;

            if (waveTemplateId != this.waveTemplateId || string.IsNullOrEmpty(this.waveTemplateId))
            {
                this.waveTemplateId = waveTemplateId;
            }

            // Slices for an earlier id are already narrowed, so they are dropped and the getters
            // load the new id's data.
            if (wasRegistered)
            {
                this.SetData(null, null, null, null, null, null, null);
            }

            // Null when Fill loaded no templates or none with this id, which leaves
            // GetWaveTemplate to query.
            var waveTemplate = waveTemplates?.FirstOrDefault(f => f.WAVE_TEMPLATE_ID == waveTemplateId);

            // A list never loaded stays null through the ?. chain, so its getter queries later; a
            // loaded list with no rows for this id becomes an empty, non-null list that the getter
            // returns without a query.
            var waveTemplateRotations = this.waveTemplateRotations?.Where(w => w.WAVE_TEMPLATE_ID == waveTemplateId)?.ToList();
            var waveTemplateCustomerFilters = this.waveTemplateCustomerFilters?.Where(w => w.WAVE_TEMPLATE_ID == waveTemplateId)?.ToList();
            var waveTemplateOrderFilters = this.waveTemplateOrderFilters?.Where(w => w.WAVE_TEMPLATE_ID == waveTemplateId)?.ToList();
            var waveTemplateLocationFilters = this.waveTemplateLocationFilters?.Where(w => w.WAVE_TEMPLATE_ID == waveTemplateId)?.ToList();
            var waveTemplateSkuFilters = this.waveTemplateSkuFilters?.Where(w => w.WAVE_TEMPLATE_ID == waveTemplateId)?.ToList();
            var roadOrderDetails = this.roadOrderDetails?.Where(w => w.ROAD_ORDER_ID == waveTemplate?.LU_SHUN)?.ToList();

            // The narrowed slices replace the batch lists, so rows of the other filled ids are
            // gone; registering one of them later makes the getters query its rows.
            this.SetData(waveTemplate, waveTemplateRotations, waveTemplateCustomerFilters, waveTemplateOrderFilters, waveTemplateLocationFilters, waveTemplateSkuFilters, roadOrderDetails);
        }

        /// <summary>
        /// 获取波次模板
        /// </summary>
        public wave_template Template
        {
            get { return GetWaveTemplate(); }
        }

        /// <summary>
        /// 获取波次模板
        /// </summary>
        /// <returns></returns>
        public wave_template GetWaveTemplate()
        {
            if (this.waveTemplate != null)
            {
                return this.waveTemplate;
            }

            // With no id registered nothing is queried and null is returned. A template that is
            // not found leaves the field null, so each later call queries again.
            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }

                this.waveTemplate = query.FirstOrDefault();
            }

            return this.waveTemplate;
        }

        /// <summary>
        /// 获取波次模板列表
        /// </summary>
        /// <returns></returns>
        public List<wave_template> GetWaveTemplates()
        {
            // There is no lazy load here: the list is null until Fill ran with a template
            // argument, and it may hold templates of several ids.
            return this.waveTemplates;
        }

        /// <summary>
        /// 获取标签的轮播信息
        /// </summary>
        /// <returns></returns>
        public List<wave_template_rotation> GetWaveTemplateRotations()
        {
            // The other filter getters follow the same pattern: the cached list wins, otherwise a
            // registered id is queried and the result is stored even when empty, so later calls
            // skip the database. When unregistered with nothing cached, the getter returns null.
            if (this.waveTemplateRotations != null)
            {
                return this.waveTemplateRotations;
            }

            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template_rotation>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateRotations = query.ToList();
            }

            return this.waveTemplateRotations;
        }

        /// <summary>
        /// 获取标签客户过滤信息
        /// </summary>
        /// <returns></returns>
        public List<wave_template_customer_filter> GetWaveTemplateCustomerFilter()
        {
            if (this.waveTemplateCustomerFilters != null)
            {
                return this.waveTemplateCustomerFilters;
            }

            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template_customer_filter>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateCustomerFilters = query.ToList();
            }

            return this.waveTemplateCustomerFilters;
        }

        /// <summary>
        /// 获取标签订单过滤信息
        /// </summary>
        /// <returns></returns>
        public List<wave_template_order_filter> GetWaveTemplateOrderFilter()
        {
            if (this.waveTemplateOrderFilters != null)
            {
                return this.waveTemplateOrderFilters;
            }

            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template_order_filter>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateOrderFilters = query.ToList();
            }

            return this.waveTemplateOrderFilters;
        }

        /// <summary>
        /// 获取标签货位过滤信息
        /// </summary>
        /// <returns></returns>
        public List<wave_template_location_filter> GetWaveTemplateLocationFilter()
        {
            if (this.waveTemplateLocationFilters != null)
            {
                return this.waveTemplateLocationFilters;
            }

            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template_location_filter>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateLocationFilters = query.ToList();
            }

            return this.waveTemplateLocationFilters;
        }

        /// <summary>
        /// 获取标签货品过滤信息
        /// </summary>
        /// <returns></returns>
        public List<wave_template_sku_filter> GetWaveTemplateSkuFilter()
        {
            if (this.waveTemplateSkuFilters != null)
            {
                return this.waveTemplateSkuFilters;
            }

            if (this.IsRegistered)
            {
                var query = repo.GetQueryableByQuery<wave_template_sku_filter>(n => n.WAVE_TEMPLATE_ID == this.waveTemplateId);
                if (IsNoTracking)
                {
                    query = query.AsNoTracking();
                }
                this.waveTemplateSkuFilters = query.ToList();
            }

            return this.waveTemplateSkuFilters;
        }

        /// <summary>
        /// Overwrites all seven slices, nulls included, which is how Register drops stale data; it
        /// does nothing while no id is registered and never touches the template list.
        /// </summary>
        private void SetData(wave_template waveTemplate, List<wave_template_rotation> waveTemplateRotations, List<wave_template_customer_filter> waveTemplateCustomerFilters,
            List<wave_template_order_filter> waveTemplateOrderFilters, List<wave_template_location_filter> waveTemplateLocationFilters, List<wave_template_sku_filter> waveTemplateSkuFilters, List<road_order_detail> roadOrderDetails = null)
        {
            if (!this.IsRegistered)
            {
                return;
            }

            this.waveTemplate = waveTemplate;
            this.waveTemplateRotations = waveTemplateRotations;
            this.waveTemplateCustomerFilters = waveTemplateCustomerFilters;
            this.waveTemplateOrderFilters = waveTemplateOrderFilters;
            this.waveTemplateLocationFilters = waveTemplateLocationFilters;
            this.waveTemplateSkuFilters = waveTemplateSkuFilters;
            this.roadOrderDetails = roadOrderDetails;
        }


        /// <summary>
        /// 获取路顺明细
        /// </summary>
        /// <returns></returns>
        public List<road_order_detail> GetRoadOrderDetails()
        {
            if (this.roadOrderDetails != null)
            {
                return this.roadOrderDetails;
            }

            if (this.IsRegistered)
            {
                // The route id is read from the template, which GetWaveTemplate loads if needed.
                if(!string.IsNullOrWhiteSpace( GetWaveTemplate()?.LU_SHUN))
                {
                    // Only active rows of the template's route are loaded, the same filter Fill
                    // uses.
                    var query = repo.GetQueryableByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == this.waveTemplate.LU_SHUN && n.IS_ACTIVE == "Y");
                    if (IsNoTracking)
                    {
                        query = query.AsNoTracking();
                    }
                    this.roadOrderDetails = query.ToList();
                }
              
            }

            // This getter never returns null: with no id registered, no template or a blank
            // LU_SHUN it returns a new empty list that is not cached, so the template check
            // repeats on the next call.
            return this.roadOrderDetails ?? new List<road_order_detail>();
        }



    }
}
