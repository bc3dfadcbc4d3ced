/*
 * Builds one inventory move detail from a given source location and key lot. Init stores the
 * owner, SKU, source LOC, KEY_LOT and options. GenerateAssignInvProvide then gets an allocation
 * provider from the factory, filtered to that location, lot and rotation rule, keeps the inventory
 * rows it returns and hands them to the default assign provider. SetMoveData records the target
 * and the quantity, and GetProcessData turns the first fetched row into the detail. The calls must
 * come in this order because each reads fields the previous one set; both Exceute overloads do
 * nothing.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BarCode;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.GenerateInventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SqlRepository.Query;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public partial class AutoMoveGenerateDataProcess : ICommandProcessor,IGenerateInvMoveProcess, IDataProcessor<inv_move_pick_detail>
    {
        private CrudRepositoryBase repo;
        private Quantum.Framework.IWmsWorkContext unity;

        private SearchInventoryProcess searchInventoryProcess;
        private InvMoveAppService service;

        private string ownerid;
        private string skuid;
        private string fromloc;
        private string fromKeyLot;
        private decimal qty;
        /// <summary>
        /// Shared with the caller: GetRotationRule writes the resolved rotation rule back into this
        /// object.
        /// </summary>
        private InvMoveOptions options;
        /// <summary>
        /// Rows returned by the provider in GenerateAssignInvProvide; GetProcessData reads only the
        /// first one.
        /// </summary>
        private List<vinventory> invs;
        private IAllocationInvProvide provide;
        private DefaultAssignInvProvide assignInvProvide;
        private IAssignInvProvideFactory assignProvide;
        private CacheInvMoveRelatedData relatedData;
        private InvMoveServiceNew invMoveService;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public AutoMoveGenerateDataProcess(CrudRepositoryBase repo, Quantum.Framework.IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWorkWrap = unitofWorkWrap;
            // GenerateAssignInvProvide uses both of these helpers.
            this.assignInvProvide = unity.Resolve<DefaultAssignInvProvide>();
            this.assignProvide = unity.Resolve<IAssignInvProvideFactory>();
        }
        /// <summary>
        /// Target set by SetMoveData; when it is null, GetProcessData keeps the source row's LPN,
        /// case and location.
        /// </summary>
        private InvKey toInvInfo;
        /// <summary>
        /// Stays 0 unless SetMoveData is called.
        /// </summary>
        private decimal moveQty;

        /// <summary>
        /// Stores the values later calls read; fromInv must not be null, because its LOC and
        /// KEY_LOT are read here.
        /// </summary>
        public void Init(string ownerid, string skuid, InvKey fromInv, InvMoveOptions options)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            this.fromloc = fromInv.LOC;
            this.fromKeyLot = fromInv.KEY_LOT;
            this.options = options;
        }
        public void Exceute()
        {

        }
        /// <summary>
        /// The stock-up helper must be set on the factory before CreateProvide. The provider's
        /// owner, lot filter, location filter and rotation rule must be set before GetInvs, which
        /// is queried for this one SKU.
        /// </summary>
        public IAssignInv GenerateAssignInvProvide()
        {
            this.assignProvide.SetStockupInv(this.GenerateSkuStockupInv());
            this.provide = assignProvide.CreateProvide();
            this.provide.Init(this.ownerid);
            this.provide.SetLotCondition(BuildLotSearch());
            this.provide.SetCondition(this.BuildLocSearch());
            this.provide.SetRotationRuleId(this.GetRotationRule());
            this.invs = provide.GetInvs(new List<string> { this.skuid });
            this.assignInvProvide.SetVinventories(this.invs);
            return assignInvProvide;
        }

        /// <summary>
        /// The rotation rule falls back in three steps: the value already in options, then the SKU
        /// rule for this owner and SKU, then the owner's rule. Each step writes into options, so a
        /// later call makes no query once a rule has been found; the result can still be null.
        /// </summary>
        private string GetRotationRule()
        {
            if (string.IsNullOrEmpty(options?.RotationRuleId))
            {
                var skuRule = this.repo.Get<sku_rule>(a => a.OWNER_ID == ownerid && a.SKU_ID == skuid);
                options.RotationRuleId = skuRule?.ROTATION_RULE_ID;
            }
            if (string.IsNullOrEmpty(options?.RotationRuleId))
            {
                var ownerinfo = this.repo.Get<owner>(a => a.OWNER_ID == ownerid);
                options.RotationRuleId = ownerinfo?.ROTATION_RULE_ID;
            }
            return options.RotationRuleId;
        }

        /// <summary>
        /// Filter that keeps only rows whose LOC equals the source location given to Init.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildLocSearch()
        {
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
            {
                Items = { new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "LOC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = this.fromloc } }
            };
        }

        /// <summary>
        /// Same shape as BuildLocSearch, matching KEY_LOT to the source key lot.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildLotSearch()
        {
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
            {
                Items = { new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "KEY_LOT", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = this.fromKeyLot } }
            };
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {

        }

        /// <summary>
        /// Must be called before GetProcessData; currentQty becomes the detail's MOVE_QTY.
        /// </summary>
        public void SetMoveData(InvKey toInvInfo, decimal currentQty)
        {
            this.toInvInfo = toInvInfo;
            this.moveQty = currentQty;
        }

        /// <summary>
        /// Returns a single detail. First throws when invs is empty, so GenerateAssignInvProvide
        /// must have found at least one row. The target LPN, case and location come from toInvInfo,
        /// and each falls back to the row's own value when toInvInfo or that field is null.
        /// </summary>
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            List<InvMoveDetailEditDTO> rd = new List<InvMoveDetailEditDTO>();
            var inv = this.invs.First();
            // Looks up the row's lot attribute record for the SKU property and produce date; both
            // are null when no record matches.
            var keyLot = GetKeyLot(inv.KEY_LOT);
            InvMoveDetailEditDTO m = new InvMoveDetailEditDTO();
            m.Extend<InvMoveDetailEditDTO, vinventory>(inv);
            m.TO_LPN_ID = this.toInvInfo?.LPN_ID ?? inv.LPN_ID;
            m.TO_CASE_ID = this.toInvInfo?.CASE_ID ?? inv.CASE_ID;
            m.TO_LOC = this.toInvInfo?.LOC ?? inv.LOC;
            m.MOVE_QTY = this.moveQty;
            m.SKU_PROPERTY = keyLot?.SKU_PROPERTY;
            m.PRODUCE_DATE = keyLot?.PRODUCE_DATE;
            rd.Add(m);
            return rd;
        }

        private lot_attribute GetKeyLot(string keyLot)
        {
            return this.repo.Get<lot_attribute>(a => a.KEY_LOT == keyLot);
        }

        /// <summary>
        /// Resolves a stock-up helper and initialises it with the field names LOC and SKU_ID, the
        /// owner and the single SKU.
        /// </summary>
        private SCM.WMS7.Service.Outbound.Inv.ISkuStockupInv GenerateSkuStockupInv()
        {
            var stocekupinv = unity.Resolve<SCM.WMS7.Service.Outbound.Inv.ISkuStockupInv>();
            stocekupinv.Init(new List<string>() { "LOC", "SKU_ID" }, ownerid, new List<string>() { skuid });
            return stocekupinv;
        }
    }
    
}
