/*
 * Checks that a SKU has enough available stock at one source location before a move, and prepares
 * the assignment provider used to pick that stock. Init records the owner, SKU, source location,
 * quantity and options. GenerateAssignInvProvide loads the SKU's stock at that location and hands
 * the rows to the shared DefaultAssignInvProvide. Exceute only validates the rows that call
 * loaded, so GenerateAssignInvProvide must run first or the check fails as if no stock were found.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public partial class MoveBySkuGenerateDataProcess : ICommandProcessor
    {
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MoveBySkuGenerateDataProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            // The repository is used only by GetRotationRule, to read the SKU's rule record.
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.assignInvProvide = unity.Resolve<DefaultAssignInvProvide>();
            this.assignProvide = unity.Resolve<IAssignInvProvideFactory>();
        }
        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;
        private string ownerid;
        private string skuid;
        private string fromloc;
        private decimal qty;
        private InvMoveOptions options;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <param name="skuid">货品ID</param>
        /// <param name="fromInv">源头货位信息</param>
        /// <param name="toInv">目标货位信息</param>
        /// <param name="qty">移动数量</param>
        /// <param name="options">移动选项</param>
        public void Init(string ownerid, string skuid, InvKey fromInv, InvKey toInv, decimal qty, InvMoveOptions options)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            // Only the location of the source key is kept; it becomes the LOC condition in
            // BuildLocSearch.
            this.fromloc = fromInv.LOC;
            this.qty = qty;
            this.options = options;
        }

        public void Exceute()
        {
            Validation();
        }

        List<vinventory> invs;
        IAllocationInvProvide provide;
        DefaultAssignInvProvide assignInvProvide;
        IAssignInvProvideFactory assignProvide;
        /// <summary>
        /// 生成可用库存信息查询条件
        /// </summary>
        /// <returns></returns>
        public IAssignInv GenerateAssignInvProvide()
        {
            // The factory is given the SKU's stockup source, keyed by LOC and SKU_ID, before it
            // creates the provider.
            assignProvide.SetStockupInv(GenerateSkuStockupInv());
            provide = assignProvide.CreateProvide();
            //配置
            provide.Init(ownerid);

            provide.SetCondition(BuildLocSearch());
            provide.SetRotationRuleId(GetRotationRule(), null);
            // Only this one SKU is requested, and the rows are kept in invs so that Exceute can
            // validate them later.
            invs = provide.GetInvs(new List<string> { skuid });
            //配置储位分配数据提供工具(下架优先级)
            assignInvProvide.SetVinventories(invs);
            // The returned object is the shared DefaultAssignInvProvide, not the newly created
            // provider, and it now carries the loaded rows.
            return assignInvProvide;
        }

        private string GetRotationRule()
        {
            // When the options carry no rule id, the owner's rule record for this SKU is read and
            // its ROTATION_RULE_ID is written back into the caller's options, so a later call
            // skips the lookup; with no record, null is stored and returned.
            if (string.IsNullOrEmpty(options?.RotationRuleId))
            {
                var sku = repo.Get<sku_rule>(a => a.OWNER_ID == ownerid && a.SKU_ID == skuid);
                options.RotationRuleId = sku?.ROTATION_RULE_ID;
            }
            return options.RotationRuleId;
        }

        private QueryModel BuildLocSearch()
        {
            return new QueryModel
            {
                Items =
                {
                    new ConditionItem
                    {
                            Field ="LOC",
                            Method = QueryMethod.EQUAL,
                            Value =fromloc,
                        }
                }
            };
        }

        private void Validation()
        {
            CheckInv();
            CheckInvQty();
        }

        private void CheckInv()
        {
            // invs stays null until GenerateAssignInvProvide runs; a null list and an empty one
            // are both reported as no stock found.
            if (invs == null || !invs.Any())
            {
                throw new BusinessException(C.R("未查询到库存信息"));
            }
        }

        private void CheckInvQty()
        {
            // The check uses the total available quantity over all loaded rows, not each row
            // alone: rows with 3 and 4 available pass for qty 7 and fail for qty 8.
            if (invs.Sum(a => a.AVAILABLE_QTY) < qty)
            {
                throw new BusinessException(C.R("库存不足"));
            }
        }


        private SCM.WMS7.Service.Outbound.Inv.ISkuStockupInv GenerateSkuStockupInv()
        {
            var stocekupinv = unity.Resolve<SCM.WMS7.Service.Outbound.Inv.ISkuStockupInv>();
            stocekupinv.Init(new List<string>() { "LOC", "SKU_ID" }, ownerid, new List<string>() { skuid });
            return stocekupinv;
        }
    }
}
