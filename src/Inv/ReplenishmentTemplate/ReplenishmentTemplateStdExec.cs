/*
 * Prepares replenishment inventories in bulk for templates whose generation condition is anything
 * but "30", and treats an empty condition as "10". Init runs the base setup and CalcPreViews, then
 * CacheInvs checks that the DTOs' SKU replenishment rules can share one query shape. It then runs
 * one inventory query per owner and SKU pair and stores the result per DTO. CalcPreView, IsNeedRep
 * and GetRepInvs answer from that state; once caching is abandoned, CalcPreView and GetRepInvs
 * return null.
 */
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework.Core;
using Quantum.Framework.Core.DI;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Inv.ReplenishmentTemplate
{
    public class ReplenishmentTemplateStdExec : ReplenishmentTemplateExecBase
    {
        public ReplenishmentTemplateStdExec(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo, SCM.WMS7.Service.IService.ISkuPackService skuPackService, SCM.WMS7.Service.InvInfoService invInfoService)
            : base(unity, repo, ownerInfo, skuPackService, invInfoService)
        {
        }

        #region 变量
        private bool isPrepareInvs;
        private Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentRenturnInv>> invs;
        private CacheLocationData locData;

        private bool isFilterStdReplenishment;
        #endregion

        #region 接口实现
        public override void Init(replenishment_template template, List<ReplenishmentPreViewDTO> preViewDTOs)
        {
            base.Init(template, preViewDTOs);

            if (template.GENERATION_CONDITIONS == "30")
            {
                return;
            }

            if (string.IsNullOrEmpty(template.GENERATION_CONDITIONS))
            {
                // Writes into the template object itself, so any later reader of this template
                // sees "10" instead of an empty value.
                template.GENERATION_CONDITIONS = "10";
            }
            isFilterStdReplenishment = template.GENERATION_CONDITIONS == "20";

            CalcPreViews();

            CacheInvs();
        }

        public override ReplenishmentPreViewDTO CalcPreView(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            // Null comes back when Init stopped early or CacheInvs abandoned the cache.
            if (!isPrepareInvs)
            {
                return null;
            }

            if (excludeDtos.Contains(replenishmentPreViewDTO))
            {
                return null;
            }

            return replenishmentPreViewDTO;
        }

        public override bool IsNeedRep(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            // Decided only by membership in repDtos; it does not depend on isPrepareInvs.
            return repDtos.Contains(replenishmentPreViewDTO);
        }

        public override List<ReplenishmentRenturnInv> GetRepInvs(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            if (!isPrepareInvs)
            {
                return null;
            }

            // Empty when the cache is ready but this DTO was not stored in it.
            if (!invs.ContainsKey(replenishmentPreViewDTO))
            {
                return new List<ReplenishmentRenturnInv>();
            }

            return invs[replenishmentPreViewDTO];
        }

        private sku_replenishment GetSkuReplenishment(ReplenishmentPreViewDTO dto)
        {
            return ownerInfo.GetSkuReplenishment(dto.SKU_OWNER_ID ?? dto.OWNER_ID, dto.SKU_ID).FirstOrDefault(n => n.LINE_ID == dto.SKU_REP_LINE_ID);
        }

        private void CacheInvs()
        {
            // An empty repDtos leaves caching on with an empty dictionary, so GetRepInvs then
            // gives an empty list for every DTO.
            isPrepareInvs = true;
            invs = new Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentRenturnInv>>();

            if (repDtos.Count == 0)
            {
                return;
            }

            List<sku_replenishment> skuReps = new List<sku_replenishment>();
            foreach (var repDto in repDtos)
            {
                var skuRep = GetSkuReplenishment(repDto);
                if (skuRep != null)
                {
                    skuReps.Add(skuRep);
                }
            }

            // Caching stops if any rule has a constraint or allocate strategy, if there is more
            // than one FROM_LOC_USAGE, or if there is more than one rotation rule (null and empty
            // count as one). Rules that could not be resolved are not checked.
            if (skuReps.Any(n => !string.IsNullOrEmpty(n.CONSTRAINT_ID) || !string.IsNullOrEmpty(n.ALLOCATE_STRATEGY_ID)))
            {
                isPrepareInvs = false;
                return;
            }

            if (skuReps.Select(n => n.FROM_LOC_USAGE).Distinct().ToList().Count > 1)
            {
                isPrepareInvs = false;
                return;
            }

            if (skuReps.Select(n => string.IsNullOrEmpty(n.ROTATION_RULE_ID) ? string.Empty : n.ROTATION_RULE_ID).Distinct().ToList().Count > 1)
            {
                isPrepareInvs = false;
                return;
            }

            // Grouping by owner and SKU means each query covers one SKU. For example, DTOs for
            // (O1,S1), (O1,S1) and (O1,S2) make two queries, and both S1 DTOs share one list.
            // Inside the loop, repDtos is the group, not the field.
            foreach (var repDtos in repDtos.GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
            {
                var ownerId = repDtos.Key.OWNER_ID;
                var skuId = repDtos.Key.SKU_ID;
                var firstDto = repDtos.First();

                // The rule is resolved the same way as above, SKU owner first; without a rule no
                // shared cache is built.
                var skuRep = GetSkuReplenishment(firstDto);
                if (skuRep == null)
                {
                    // Inventories already stored for earlier groups stay in invs, but GetRepInvs
                    // ignores them once isPrepareInvs is false.
                    isPrepareInvs = false;
                    return;
                }
                // The one-element SKU list limits the query to this group's SKU, with firstDto
                // standing in for the whole group.
                var repInvs = invInfoService.GetRepInvs(new List<string>(), unity, null, null, null, null, firstDto, template, skuRep, templateWhere, new List<string> { skuId });
                var dic = repInvs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

                foreach (var dto in repDtos)
                {
                    if (dic.ContainsKey(dto.SKU_ID))
                    {
                        // Dictionary.Add throws if the same DTO appears twice in repDtos.
                        invs.Add(dto, dic[dto.SKU_ID]);
                    }
                    else
                    {
                        invs.Add(dto, new List<ReplenishmentRenturnInv>());
                    }
                }
            }
        }


        #endregion
    }
}
