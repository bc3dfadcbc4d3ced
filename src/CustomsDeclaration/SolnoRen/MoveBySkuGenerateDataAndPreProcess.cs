/*
 * Prepares and checks the source inventory for a move by SKU. Init stores the owner, SKU, source
 * location, quantity and options. GenerateAssignInvProvide configures an allocation provider to
 * find that SKU's stock at the source location on real LPNs with the rotation rule, caches the
 * rows in invs and hands them to the assign provider it returns. Exceute only validates those
 * cached rows, so GenerateAssignInvProvide must run first or Exceute throws for missing inventory.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MoveBySkuGenerateDataAndPreProcess : ICommandProcessor
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;

        private string ownerid;
        private string skuid;
        private string fromloc;
        private decimal qty;
        private InvMoveOptions options;

        /// <summary>
        /// Filled only by GenerateAssignInvProvide and read by both validation checks.
        /// </summary>
        private List<vinventory> invs;

        private IAllocationInvProvide provide;
        private DefaultAssignInvProvide assignInvProvide;
        private IAssignInvProvideFactory assignProvide;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">商品</param>
        /// <param name="fromInv">来源库存</param>
        /// <param name="toInv">目标库存</param>
        /// <param name="qty">移动数量</param>
        /// <param name="options">移动参数</param>
        public void Init(string ownerid, string skuid, InvKey fromInv, InvKey toInv, decimal qty, InvMoveOptions options)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            this.fromloc = fromInv.LOC;
            this.qty = qty;
            this.options = options;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            Validation();
        }

        public IAssignInv GenerateAssignInvProvide()
        {
            // The stock-up inventory is set on the factory before CreateProvide, and the new
            // provider is fully configured before GetInvs runs the search for the single SKU.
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

        private string GetRotationRule()
        {
            // A rule already given in options wins. Otherwise the owner's sku_rule for this SKU is
            // looked up and written back into options, so later calls reuse it; a missing sku_rule
            // leaves the rule null.
            if (string.IsNullOrEmpty(options?.RotationRuleId))
            {
                var v = repo.Get<sku_rule>(a => a.OWNER_ID == ownerid && a.SKU_ID == skuid, false);
                options.RotationRuleId = v?.ROTATION_RULE_ID;
            }
            return options.RotationRuleId;
        }

        private QueryModel BuildLocSearch()
        {
            QueryModel query = new QueryModel()
            {
                Items = {
                    new ConditionItem() {
                        Field = "LOC",
                        Method = QueryMethod.Equal,
                        Value = fromloc
                    }
                }
            };
            return query;
        }

        private QueryModel BuildLpnSearch()
        {
            QueryModel query = new QueryModel();
            // Excludes inventory whose LPN_ID is empty, "N/A" or null, so only stock sitting on an
            // LPN is offered.
            query.Items.Add(new ConditionItem()
            {
                Field = "LPN_ID",
                Method = QueryMethod.InNot,
                Value = new string[] { "", "N/A", null }
            });
            return query;
        }

        private void Validation()
        {
            CheckInv();
            CheckInvQty();
        }

        private void CheckInv()
        {
            // Raised when the search found nothing, or when GenerateAssignInvProvide was not
            // called and invs is still null.
            if (invs == null || !invs.Any())
            {
                throw new BusinessException(C.R("未查询到库存信息"));
            }
        }

        private void CheckInvQty()
        {
            // Example: two rows with 3 and 4 available give a sum of 7, so qty 8 throws and qty 7
            // passes.
            var sum = invs.Sum(a => a.AVAILABLE_QTY);
            if (sum < qty)
            {
                throw new BusinessException(C.R("库存不足"));
            }
        }
    }
}
