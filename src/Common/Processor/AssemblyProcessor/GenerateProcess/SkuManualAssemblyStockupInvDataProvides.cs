/*
 * Supplies the stock to draw from when manually stocking up one SKU of an assembly order. Init
 * registers the order with the related-data holder and stores the SKU. SetInvInfo stores the lot
 * attributes and inventory key that narrow the stock search. Validate rejects a SKU that no BOM
 * detail of the order carries. GetAssignInv searches available stock for that SKU under the
 * order's owner and those conditions, then loads the rows into the injected assign provider and
 * returns it. Init and SetInvInfo must therefore run before GetAssignInv.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess
{
    public class SkuManualAssemblyStockupInvDataProvides : IAssemblyDetailAssignInvDataProvide
    {
        private IAssemblyOrderRelatedData relateData;
        private IAllocationInvProvide allocationInvProvide;
        private SCM.WMS7.Service.Inv.DefaultAssignInvProvide assignInvProvide;
        private LotAttributeDTO skuLot;
        private InvKey invKey;
        private string skuId;

        public SkuManualAssemblyStockupInvDataProvides(IAssemblyOrderRelatedData relateData, IAllocationInvProvide allocationInvProvide,
                            SCM.WMS7.Service.Inv.DefaultAssignInvProvide assignInvProvide)
        {
            this.relateData = relateData;
            this.allocationInvProvide = allocationInvProvide;
            this.assignInvProvide = assignInvProvide;
        }

        public void Validate()
        {
            CheckSkuExist();
        }

        private void CheckSkuExist()
        {
            // Relies on Init having registered the order; the SKU must appear on at least one of
            // the order's BOM details.
            if (relateData.GetBomDetails().FirstOrDefault(n => n.SKU_ID == skuId) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("ASSEMBLY_ID"), relateData.OrderId, C.R("SKU_ID"), skuId));
            }
        }

        public void Init(string assemblyId, string skuId)
        {
            relateData.Register(assemblyId);
            this.skuId = skuId;
        }

        public void SetInvInfo(LotAttributeDTO skuLot, InvKey invKey)
        {
            this.skuLot = skuLot;
            this.invKey = invKey;
        }

        /// <summary>
        /// The detail argument is not read; the search uses only the SKU stored by Init. Each call
        /// hands the found rows to the same assign provider instance and returns that instance.
        /// </summary>
        public IAssignInv GetAssignInv(assembly_bom_detail detail)
        {
            // The SKU owner is used when set; the order owner is used only when SKU_OWNER_ID is
            // null.
            allocationInvProvide.Init(relateData.GetOrder().SKU_OWNER_ID ?? relateData.GetOrder().OWNER_ID);
            allocationInvProvide.SetCondition(invKey);
            allocationInvProvide.SetCondition(skuLot, null);
            assignInvProvide.SetVinventories(allocationInvProvide.GetInvs(new List<string> { skuId }));
            return assignInvProvide;
        }
    }
}
