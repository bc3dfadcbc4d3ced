using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.MaterialCalling
{
    public partial class MaterialCallingProcessor
    {
        public MaterialCallingProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// The stock of the called SKUs on their PFEP storage locations, loaded once on first use.
        /// </summary>
        List<vinventory> Invs
        {
            get
            {
                if (invs == null)
                {
                    var locs = SkuPFEPMap.Values.Select(x => x.STORAGE_LOC).Distinct().ToList();
                    invs = repo.GetByQuery<vinventory>(x => skuIds.Contains(x.SKU_ID) && locs.Contains(x.LOC));
                }
                return invs;
            }
        }

        /// <summary>
        /// 扣料: one shipping order of the called materials from their storage locations, created, allocated on
        /// that stock, picked and shipped in one go (ShippingAppService.BacthCreateOrderAndOneKeyProcess).
        /// </summary>
        private void CreateShippingOrderAndShipping()
        {
            var generateProcess = unity.Resolve<GenerateShippingOrderProcess>();
            generateProcess.Init(request, SkuPFEPMap, Invs);
            var shippingAppService = unity.Resolve<ShippingAppService>();
            shippingAppService.SetGenerateProcess(generateProcess);
            shippingAppService.BacthCreateOrderAndOneKeyProcess(SCM.WMS7.DTO.Enum.OrderStatus.Shipped);
        }

        /// <summary>
        /// 不扣料: one move of the called materials from their storage locations to their consume stations,
        /// created and confirmed (InvInfoService.CreateAndConfirm).
        /// </summary>
        private void CreateMoveOrderAndConfirm()
        {
            var generateProcess = unity.Resolve<GenerateMoveOrderProcess>();
            generateProcess.Init(request, SkuPFEPMap, Invs);
            var details = generateProcess.GetProcessData();
            var invMove = new InvMoveEditDTO
            {
                OWNER_ID = Invs.First().OWNER_ID,
                SKU_OWNER_ID = Invs.First().SKU_OWNER_ID,
                EXTERNAL_MOVE_ID = request.ExternalId,
                MOVE_MODE_SC = "OrderMove",
                DETAILS = details
            };
            unity.Resolve<InvInfoService>().CreateAndConfirm(unity, invMove, details);
        }
    }
}
