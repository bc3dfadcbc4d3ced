/*
 * Picks the rotation rule for a replenishment suggestion by trying up to five sources in a
 * caller-given order and keeping the first non-blank rule ID; Get then loads that rule's detail
 * rows from CacheMethod. Callers fill the wave, template, owner, replenishment-setting and
 * order-detail lists and DefaultMatchSequence through write-only properties before calling; only
 * the SKU-rule source reads the cache itself.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public class ReplenishmentRotationRuleAdapter
    {
        private IWmsWorkContext unity;



        /// <summary>
        /// A list left null makes its source yield null, so matching moves on to the next key.
        /// </summary>
        public List<wave> WaveList { private get; set; }
        public List<wave_template> WaveTemplateList { private get; set; }
        public List<owner> OwnerList { private get; set; }
        public List<sku_replenishment> SkuReplenishmentList { private get; set; }
        public List<shipping_order_detail> OrderDetailList { private get; set; }



        /// <summary>
        /// Used when Get or GetId receives a null or empty sequence; if it is null too, the foreach
        /// throws NullReferenceException.
        /// </summary>
        public string[] DefaultMatchSequence { private get; set; }

        /// <summary>
        /// 匹配规则按照(WaveTemplateRotationRuleId, ReplenishmentRotationRuleId, SkuRotationRuleId, OwnerRotationRuleId, OrderDetailRotationRuleId)的优先级进行匹配
        /// </summary>
        /// <param name="unity"></param>
        public ReplenishmentRotationRuleAdapter(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Keys "1" to "5" select wave template, replenishment setting, SKU rule, owner and
            // order detail; the sequence {"3","1"} tries the SKU rule first and falls back to the
            // wave's template.
            rotationRuleIdMapper = new Dictionary<string, Func<ReplenishmentPreViewDTO, string>>()
            {
                { "1", r => GetRuleIdByWaveTemplateId(r)},
                { "2", r => GetRuleIdByReplenishmentSetting(r)},
                { "3", r => GetRuleIdBySkuRule(r)},
                { "4", r => GetRuleIdByOwner(r)},
                { "5", r => GetRuleIdByOrderDetail(r)}
            };
        }


        public List<rotation_rule_detail> Get(ReplenishmentPreViewDTO replenishmentPre, string[] matchSequence = null)
        {
            var ruleId = GetId(replenishmentPre,matchSequence);
            return !string.IsNullOrWhiteSpace(ruleId) ? CacheMethod.GetRotationRuleDetailList(ruleId, unity) : null;
        }

        public string GetId(ReplenishmentPreViewDTO replenishmentPre, string[] matchSequence = null)
        {
            string wantdRuleId = string.Empty;

            if (matchSequence == null || matchSequence.Length == 0)
            {
                matchSequence = DefaultMatchSequence;
            }

            // 类似于工厂方法
            foreach (string match in matchSequence)
            {
                Func<ReplenishmentPreViewDTO, string> func;
                // Keys not in the map are skipped without error.
                if (rotationRuleIdMapper.TryGetValue(match, out func))
                {
                    wantdRuleId = func.Invoke(replenishmentPre);      // 根据规则优先级匹配到第一个轮拣规则ID

                    // A null or whitespace ID keeps the search going; after the last key the last
                    // result, which can be null, is returned, and empty stays only when no key was
                    // in the map.
                    if (!string.IsNullOrWhiteSpace(wantdRuleId))
                        break;
                }
            }

            return wantdRuleId;
        }



        #region 私有成员

        private Dictionary<string, Func<ReplenishmentPreViewDTO, string>> rotationRuleIdMapper;

        private string GetRuleIdByWaveTemplateId(ReplenishmentPreViewDTO replenishmentPre)
        {
            // Finds the suggestion's wave, then the template with that wave's template ID; when
            // the wave is missing, template IDs are compared against null.
            return WaveTemplateList?.FirstOrDefault(t => t.WAVE_TEMPLATE_ID == WaveList?.FirstOrDefault(w => w.WAVE_ID == replenishmentPre.WAVE_ID)?.WAVE_TEMPLATE_ID
            )?.ROTATION_RULE;
        }

        private string GetRuleIdByReplenishmentSetting(ReplenishmentPreViewDTO replenishmentPre)
        {
            return SkuReplenishmentList
?.FirstOrDefault(s => s.OWNER_ID == replenishmentPre.OWNER_ID && s.SKU_ID == replenishmentPre.SKU_ID && s.LINE_ID == replenishmentPre.SKU_REP_LINE_ID)?.ROTATION_RULE_ID;
        }

        private string GetRuleIdBySkuRule(ReplenishmentPreViewDTO replenishmentPre)
        {

            // Keys on SKU_OWNER_ID rather than OWNER_ID, unlike the other sources.
            return CacheMethod.GetSkuRule(replenishmentPre.SKU_OWNER_ID, replenishmentPre.SKU_ID, unity)
?.ROTATION_RULE_ID;
        }

        private string GetRuleIdByOwner(ReplenishmentPreViewDTO replenishmentPre)
        {

            return OwnerList?.FirstOrDefault(o => o.OWNER_ID == replenishmentPre.OWNER_ID)?.ROTATION_RULE_ID;
        }

        private string GetRuleIdByOrderDetail(ReplenishmentPreViewDTO replenishmentPre)
        {
            return OrderDetailList?.FirstOrDefault(r => r.SHIPPING_ORDER_ID == replenishmentPre.SHIPPING_ORDER_ID && r.LINE_ID == replenishmentPre.ORDER_LINE_ID)?.ROTATION_RULE_ID;

        }

        #endregion
    }
}
