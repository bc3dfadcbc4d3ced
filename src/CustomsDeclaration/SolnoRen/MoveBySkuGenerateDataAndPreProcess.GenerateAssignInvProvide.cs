/*
 * Gathers and checks the inventory for moving one SKU out of one location.
 * GenerateAssignInvProvide sets up an allocation provider for the owner, limited to the source
 * location, to LPNs other than empty, "N/A" or null, and to a rotation rule. It loads the matching
 * vinventory rows into the shared invs field and passes them to the default assign provider.
 * Exceute then checks those rows, so it depends on GenerateAssignInvProvide having run first.
 * Without that, invs stays null and CheckInv throws. Init must run before either method.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MoveBySkuGenerateDataAndPreProcess : ICommandProcessor
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        SearchInventoryProcess searchInventoryProcess;
        InvMoveAppService service;
        string ownerid;
        string skuid;
        string fromloc;
        decimal qty;
        InvMoveOptions options;
        List<vinventory> invs;
        IAllocationInvProvide provide;
        DefaultAssignInvProvide assignInvProvide;
        IAssignInvProvideFactory assignProvide;

        public MoveBySkuGenerateDataAndPreProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            searchInventoryProcess = unity.Resolve<SearchInventoryProcess>();
            service = unity.Resolve<InvMoveAppService>();
            assignInvProvide = unity.Resolve<DefaultAssignInvProvide>();
            assignProvide = unity.Resolve<IAssignInvProvideFactory>();
        }

        public void Init(string ownerid, string skuid, InvKey fromInv, InvKey toInv, decimal qty, InvMoveOptions options)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            this.fromloc = fromInv.LOC;
            this.qty = qty;
            this.options = options;
        }

        public void Exceute()
        {
            Validation();
        }

        /// <summary>
        /// The provider gets its stockup inventory before CreateProvide. The new provider then
        /// needs Init and its search conditions before GetInvs can return rows for the single SKU.
        /// </summary>
        public IAssignInv GenerateAssignInvProvide()
        {
            assignProvide.SetStockupInv(GenerateSkuStockupInv());
            provide = assignProvide.CreateProvide();
            provide.Init(ownerid);
            provide.SetCondition(BuildLocSearch());
            provide.SetLpnCondition(BuildLpnSearch());
            provide.SetRotationRuleId(GetRotationRule());
            invs = provide.GetInvs(new List<string>() { skuid });
            assignInvProvide.SetVinventories(invs);
            return assignInvProvide;
        }

        /// <summary>
        /// When options has no rotation rule id, the rule id comes from the sku_rule for this owner
        /// and SKU. That id is written back into options, so later calls reuse it.
        /// </summary>
        private string GetRotationRule()
        {
            if (string.IsNullOrEmpty(options?.RotationRuleId))
            {
                var skurules = repo.Get<sku_rule>(a => a.OWNER_ID == ownerid && a.SKU_ID == skuid);
                //默认取第一个
                options.RotationRuleId = skurules?.ROTATION_RULE_ID;
            }
            return options.RotationRuleId;
        }

        private ISkuStockupInv GenerateSkuStockupInv()
        {
            var stocekupinv = unity.Resolve<ISkuStockupInv>();
            stocekupinv.Init(new List<string>() { "LOC", "SKU_ID" }, ownerid, new List<string>() { skuid });
            return stocekupinv;
        }

        private QueryModel BuildLocSearch()
        {
            var model = new QueryModel()
            {
                Items ={
                    new ConditionItem(){
                        Field="LOC",
                        Method=QueryMethod.Equal,
                        Value=fromloc
                    },
                }
            };
            return model;
        }

        private QueryModel BuildLpnSearch()
        {
            var model = new QueryModel()
            {
                Items ={
                    new ConditionItem(){
                        // Uses the same three LPN values that the surplus sum in
                        // MoveBySkuAdditionalProcess excludes.
                        Field="LPN_ID",
                        Method=QueryMethod.Out,
                        Value=new string[]{"","N/A",null}
                    },
                }
            };
            return model;
        }

        /// <summary>
        /// CheckInv runs first, so CheckInvQty never sums over a null or empty invs.
        /// </summary>
        private void Validation()
        {
            CheckInv();
            CheckInvQty();
        }

        private void CheckInv()
        {
            // invs is null until GenerateAssignInvProvide has filled it.
            if (invs == null || !invs.Any())
                throw new BusinessException(C.R("未查询到库存信息"));
        }

        private void CheckInvQty()
        {
            // Example: rows with 5 and 8 available total 13. A qty of 15 throws "库存不足", while a
            // qty of 13 passes because an equal total is enough.
            if (invs.Sum(a => a.AVAILABLE_QTY) < qty)
                throw new BusinessException(C.R("库存不足"));
        }
    }
}
