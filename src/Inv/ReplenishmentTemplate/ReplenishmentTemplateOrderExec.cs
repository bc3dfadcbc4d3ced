/*
 * Prepares replenishment inventories in bulk for templates whose generation condition is empty or
 * "30". Init runs the base setup and CalcPreViews, then CacheInvs queries inventories once per
 * owner and stores them per DTO. CalcPreView, IsNeedRep and GetRepInvs answer from that state.
 * When the DTOs' SKU replenishment rules differ too much for a shared query, isPrepareInvs is
 * cleared, and CalcPreView and GetRepInvs then return null.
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
    public class ReplenishmentTemplateOrderExec: ReplenishmentTemplateExecBase
    {
        public ReplenishmentTemplateOrderExec(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo, SCM.WMS7.Service.IService.ISkuPackService skuPackService, SCM.WMS7.Service.InvInfoService invInfoService)
            : base(unity, repo, ownerInfo, skuPackService, invInfoService)
        {
        }

        private bool isPrepareInvs;
        private Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentRenturnInv>> invs;
        private CacheLocationData locData;

        public override void Init(replenishment_template template, List<ReplenishmentPreViewDTO> preViewDTOs)
        {
            base.Init(template, preViewDTOs);

            // On a fresh instance, any other condition leaves isPrepareInvs at false, so
            // CalcPreView and GetRepInvs return null.
            if (!string.IsNullOrEmpty(template.GENERATION_CONDITIONS) && template.GENERATION_CONDITIONS != "30")
            {
                return;
            }

            CalcPreViews();

            CacheInvs();
        }

        public override ReplenishmentPreViewDTO CalcPreView(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            if (!isPrepareInvs)
            {
                return null;
            }

            // DTOs listed in excludeDtos give null; any other DTO comes back unchanged.
            if (excludeDtos.Contains(replenishmentPreViewDTO))
            {
                return null;
            }

            return replenishmentPreViewDTO;
        }

        public override bool IsNeedRep(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            return repDtos.Contains(replenishmentPreViewDTO);
        }

        public override List<ReplenishmentRenturnInv> GetRepInvs(ReplenishmentPreViewDTO replenishmentPreViewDTO)
        {
            if (!isPrepareInvs)
            {
                return null;
            }

            // An empty list, unlike null, means the cache is ready but nothing was stored for this
            // DTO.
            if (!invs.ContainsKey(replenishmentPreViewDTO))
            {
                return new List<ReplenishmentRenturnInv>();
            }

            return invs[replenishmentPreViewDTO];
        }

        private sku_replenishment GetSkuReplenishment(ReplenishmentPreViewDTO dto)
        {
            // Uses the SKU's own owner when one is set, otherwise the order owner, and picks the
            // rule line the DTO names. Returns null when no line matches.
            return ownerInfo.GetSkuReplenishment(dto.SKU_OWNER_ID ?? dto.OWNER_ID, dto.SKU_ID).FirstOrDefault(n => n.LINE_ID == dto.SKU_REP_LINE_ID);
        }

        private void CacheInvs()
        {
            // Set before the checks, so an empty repDtos still counts as prepared and every DTO
            // then gets an empty list.
            isPrepareInvs = true;
            invs = new Dictionary<ReplenishmentPreViewDTO, List<ReplenishmentRenturnInv>>();

            if(repDtos.Count == 0)
            {
                return;
            }

            List<sku_replenishment> skuReps = new List<sku_replenishment>();
            foreach (var repDto in repDtos)
            {
                var skuRep = GetSkuReplenishment(repDto);
                if(skuRep != null)
                {
                    skuReps.Add(skuRep);
                }
            }

            // Any rule with a constraint or an allocate strategy abandons the shared cache. DTOs
            // with no matching rule are left out of all three checks.
            if (skuReps.Any(n => !string.IsNullOrEmpty(n.CONSTRAINT_ID) || !string.IsNullOrEmpty(n.ALLOCATE_STRATEGY_ID)))
            {
                isPrepareInvs = false;
                return;
            }

            if(skuReps.Select(n => n.FROM_LOC_USAGE).Distinct().ToList().Count > 1)
            {
                isPrepareInvs = false;
                return;
            }

            // Null and empty rotation rules count as one value. For example, null, empty and R1
            // give two distinct values, which abandons caching.
            if(skuReps.Select(n => string.IsNullOrEmpty(n.ROTATION_RULE_ID) ? string.Empty : n.ROTATION_RULE_ID).Distinct().ToList().Count > 1)
            {
                isPrepareInvs = false;
                return;
            }

            // One query per owner covers all its SKUs; the first row's rule stands in for the
            // whole group, which the checks above allow. Caching is abandoned if that row had no
            // matching rule.
            foreach (var repDtos in repDtos.GroupBy(n => n.OWNER_ID))
            {
                // Inside the loop, repDtos is the owner's group, which hides the field of the same
                // name.
                var ownerId = repDtos.Key;

                var firstDto = repDtos.First();

                var skuRep = GetSkuReplenishment(firstDto);
                if (skuRep == null)
                {
                    // invs may already be partly filled at this point, but with isPrepareInvs
                    // false, GetRepInvs never reads it.
                    isPrepareInvs = false;
                    return;
                }

                var repInvs = invInfoService.GetRepInvs(new List<string>(), unity, null, null, null, null, firstDto, template, skuRep, templateWhere, repDtos.Select(n => n.SKU_ID).ToList());
                var dic = repInvs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

                foreach (var dto in repDtos)
                {
                    if (dic.ContainsKey(dto.SKU_ID))
                    {
                        // DTOs of the same SKU share one list instance. Dictionary.Add throws if
                        // the same DTO appears twice in repDtos.
                        invs.Add(dto, dic[dto.SKU_ID]);
                    }
                    else
                    {
                        invs.Add(dto, new List<ReplenishmentRenturnInv>());
                    }
                }
            }
        }
    }
}
