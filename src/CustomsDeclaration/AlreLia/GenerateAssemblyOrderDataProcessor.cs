/*
 * Turns selected receiving-history rows of one receipt into assembly order DTOs, one per BOM
 * within each assembly package type. Init must run first: it registers the receipt with the
 * related-data cache and stores the GUID filter and UDF settings that GenerateData reads.
 * GenerateData loads the rows, splits them by the LOT_ATTR09 prefix into package groups, and
 * resolves a BOM for each LOT_ATTR09 group. It then calls bomService.Init for each BOM before
 * GenerateAssembly, which reads that BOM back from the service. The rows behind each DTO are kept
 * in ReceiptDetailHistorys under the key "{assembly SKU}-{package description}".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class GenerateAssemblyOrderDataProcessor : IGenerateAssemblyOrderProcessor
    {
        #region 字段

        private readonly CrudRepositoryBase repo;
        private readonly CacheReceiptRelatedData relatedData;
        private readonly CacheOwnerInfo cacheOwnerInfo;
        private readonly CacheLotData cacheLotData;
        private readonly BomService bomService;
        private readonly NextNumGenService genService;
        /// <summary>
        /// GUIDs of the receiving-history rows to convert, set by Init; they also appear in the
        /// not-found error message.
        /// </summary>
        private List<string> guIds;
        /// <summary>
        /// Rebuilt on every GenerateData call and null before the first one.
        /// </summary>
        private Dictionary<string, List<receipt_detail_history>> receiptDetailHistorys;
        /// <summary>
        /// Shared across all package groups: GenerateData creates it if it is null and overwrites
        /// UDF1 for each group, so callers' instances are changed too.
        /// </summary>
        private UDFSettingDTO udfSetting = null;

        /// <summary>
        /// Member names are matched as prefixes of LOT_ATTR09, in declaration order D, G, H; the
        /// Description text becomes the group key and UDF1.
        /// </summary>
        private enum AssemblyPackage
        {
            [Description("钉盒组装")]
            D,
            [Description("工具包组装")]
            G,
            [Description("耗材包组装")]
            H
        };

        #endregion

        #region 构造

        public GenerateAssemblyOrderDataProcessor(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            CrudRepositoryBase repo,
            CacheReceiptRelatedData relatedData,
            CacheOwnerInfo cacheOwnerInfo,
            CacheLotData cacheLotData,
            BomService bomService,
            NextNumGenService genService)
        {
            this.repo = repo;
            this.relatedData = relatedData;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.cacheLotData = cacheLotData;
            this.bomService = bomService;
            this.genService = genService;
        }

        #endregion

        #region 属性

        /// <summary>
        /// Maps each generated assembly SKU and package description to the history rows it
        /// consumed.
        /// </summary>
        public Dictionary<string, List<receipt_detail_history>> ReceiptDetailHistorys => receiptDetailHistorys;

        #endregion

        #region 实现方法

        public void Init(string receiptId, List<string> guIds, UDFSettingDTO udfSetting)
        {
            // Registering sets the receipt that OrderId and GetOrder resolve to in every later
            // step.
            this.relatedData.Register(receiptId);
            this.guIds = guIds;
            this.udfSetting = udfSetting;
        }

        public List<AssemblyOrderEditDTO> GenerateData()
        {
            CheckExist();
            List<receipt_detail_history> receiptHistory = GetReceiptDetialHistory();
            // Fails when no row matches the receipt, the GUIDs and a non-empty LOT_ATTR09.
            CheckHistoryExist(receiptHistory);

            Dictionary<string, List<receipt_detail_history>> pdaHistoryDict =
                GetReceiptHistoryByAssemblyPack(receiptHistory);            
            // Checked again because rows whose LOT_ATTR09 starts with none of D, G or H are
            // dropped by the grouping.
            CheckHistoryExist(pdaHistoryDict.Values.SelectMany(s => s).ToList());
            this.PrepareData(receiptHistory);
            receiptDetailHistorys = new Dictionary<string, List<receipt_detail_history>>();
            List<AssemblyOrderEditDTO> result = new List<AssemblyOrderEditDTO>();
            foreach (var item in pdaHistoryDict)
            {
                // One settings object serves every group; UDF1 is overwritten with the current
                // package description before its DTOs are built.
                udfSetting ??= new UDFSettingDTO();
                udfSetting.UDF1 = item.Key;
                Dictionary<string, List<receipt_detail_history>> bomHistoryDict = BuildBomReceiptHistory(item.Value);
                foreach (var item2 in bomHistoryDict)
                {
                    // Must precede GenerateAssembly, which takes the BOM header and details from
                    // bomService.
                    bomService.Init(item2.Key);
                    AssemblyOrderEditDTO assemblyDto = GenerateAssembly(item2.Value);
                    // Dictionary.Add throws if two BOMs in one package resolve to the same
                    // assembly SKU.
                    receiptDetailHistorys.Add($"{assemblyDto.SKU_ID}-{item.Key}", item2.Value);
                    result.Add(assemblyDto);
                }
            }
            return result;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 根据LOT属性分组
        /// </summary>
        private Dictionary<string, List<receipt_detail_history>> BuildBomReceiptHistory(List<receipt_detail_history>
            detialHistorys)
        {
            Dictionary<string, List<receipt_detail_history>>
                result = new Dictionary<string, List<receipt_detail_history>>();
            // Each distinct LOT_ATTR09 value is one unit to assemble; its rows are its components.
            foreach (IGrouping<string, receipt_detail_history> item in detialHistorys.GroupBy(g => g.LOT_ATTR09))
            {
                // First tries the BOM of an earlier assembly for the same LOT_ATTR09, then falls
                // back to matching the group's component SKUs.
                string bom = this.GetBom(item.Key);
                if (string.IsNullOrEmpty(bom))
                {
                    List<string> skuIds = item.Select(s => s.SKU_ID).Distinct().ToList();
                    List<bom_detail> bomDetails = GetBomDetails(skuIds);
                    this.CheckBomDetails(bomDetails, skuIds);
                    // Safe after CheckBomDetails, which guarantees a non-empty list with exactly
                    // one BOM_ID.
                    bom = bomDetails.FirstOrDefault().BOM_ID;
                }
                // Several LOT_ATTR09 groups can resolve to the same BOM; their rows are merged
                // into one list, so one DTO covers them all.
                if (!result.ContainsKey(bom))
                {
                    result.Add(bom, new List<receipt_detail_history>());
                }
                result[bom].AddRange(item.ToList());
            }                        
            return result;
        }

        private string GetBom(string lotattr09)
        {
            var ownerId = this.relatedData.GetOrder().OWNER_ID;
            // Takes the most recently created assembly_detail with this LOT_ATTR09; the query does
            // not filter by owner.
            var skuId = this.repo.GetQueryableByQuery<assembly_detail>(a =>
                    a.LOT_ATTR09 == lotattr09)
                .OrderByDescending(o => o.CREATED_DATE).Select(s => s.SKU_ID).FirstOrDefault();
            if (string.IsNullOrEmpty(skuId))
            {
                return null;
            }
            // Returns null when no active BOM for the owner and that SKU exists.
            return this.repo.GetQueryableByQuery<bom>(b =>
                b.OWNER_ID == ownerId && b.SKU_ID == skuId && b.IS_ACTIVE == "Y").Select(s => s.BOM_ID).FirstOrDefault();
        }

        /// <summary>
        /// 预加载数据
        /// </summary>
        private void PrepareData(List<receipt_detail_history> detialHistorys)
        {
            var order = this.relatedData.GetOrder();
            List<string> lots = detialHistorys.Select(s => s.LOT).Distinct().ToList();
            string[] skuIds = detialHistorys.Select(s => s.SKU_ID).Distinct().ToArray();
            // Warms the owner's SKU cache and the lot cache for the received rows before the DTOs
            // are built.
            this.cacheOwnerInfo.AddSkus(order.OWNER_ID, skuIds);
            this.cacheLotData.Init(lots);
        }

        /// <summary>
        /// 验证组装件
        /// </summary>
        private void CheckBomDetails(List<bom_detail> bomDetails, List<string> skuIds)
        {
            // Empty means no active BOM whose component rows match every received SKU.
            if (bomDetails.IsEmpty())
            {
                throw new BusinessException($"入库单[{this.relatedData.OrderId}],货品:[{skuIds.Plain(",")}]未获取到bom子件信息");
            }
            // Several candidate BOMs are ambiguous, so the caller cannot pick one.
            if (bomDetails.Select(s => s.BOM_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"入库单[{this.relatedData.OrderId}],货品:[{skuIds.Plain(",")}]匹配到多个组装件");
            }
        }

        /// <summary>
        /// 通过组件物料ID集获取主组装件
        /// </summary>
        private List<bom_detail> GetBomDetails(List<string> skuIds)
        {
            var ownerId = this.relatedData.GetOrder().OWNER_ID;
            // Loads every owner BOM row whose component is among the received SKUs.
            List<bom_detail> result = this.repo.GetByQuery<bom_detail>(b =>
                b.OWNER_ID == ownerId &&
                skuIds.Contains(b.COMPONENT_SKU_ID), true);
            List<string> noMatchIds = new List<string>();            
            if (!result.IsEmpty())
            {
                var bomIds = result.Select(s => s.BOM_ID).Distinct().ToList();
                // BOMs that are not active are marked for removal.
                noMatchIds = this.repo.GetQueryableByQuery<bom>(b => bomIds.Contains(b.BOM_ID) && b.IS_ACTIVE != "Y").Select(s => s.BOM_ID).Distinct().ToList();
            }
            // Keeps only BOMs with a matching row for each SKU. Example: SKUs A and B; BOM X lists
            // A and B (2 rows, kept), BOM Y lists only A (1 row, removed). A BOM with extra
            // components beyond A and B still passes; GetAdditionalBomDetails adds those extras.
            noMatchIds.AddRange(result.GroupBy(n => n.BOM_ID).Where(n => n.Count() != skuIds.Count).Select(n => n.Key).ToList());
            result.RemoveAll(n => noMatchIds.Contains(n.BOM_ID));
            return result;
        }

        private AssemblyOrderEditDTO GenerateAssembly(List<receipt_detail_history> detialHistorys)
        {
            AssemblyOrderEditDTO result = new AssemblyOrderEditDTO();
            // Reads the BOM loaded by the latest bomService.Init call.
            bom bom = this.bomService.Bom;
            List<bom_detail> bomDetails = this.bomService.BomDetails;
            receipt order = this.relatedData.GetOrder();

            result.EXTERNAL_ASSEMBLY_ID = this.relatedData.OrderId;
            result.OWNER_ID = order.OWNER_ID;
            result.SKU_OWNER_ID = order.SKU_OWNER_ID;
            result.SKU_ID = bom.SKU_ID;
            result.SKU_NAME = this.cacheOwnerInfo.GetSku(result.OWNER_ID,bom.SKU_ID).SKU_NAME;
            result.ORDER_FROM_SC = "FromSo";
            result.ASSEMBLY_MODE = AssemblyOrderMode.Dynamic;
            result.ASSEMBLY_LOC = "STAGE";
            result.ASSEMBLY_PUTAWAY_LOC = "STAGE";
            // Counts distinct LOT_ATTR09 values. Example: rows tagged D01, D01 and D02 give
            // ASSEMBLY_QTY 2.
            result.ASSEMBLY_QTY = detialHistorys.GroupBy(g => g.LOT_ATTR09).Count();

            // Passes the shared UDF settings, with UDF1 holding the current package description,
            // to Extend with the ASSEMBLY_ prefix.
            result.Extend(udfSetting, "ASSEMBLY_");
            result.ASSEMBLY_ORDER_BOM_DETAILS = new List<AssemblyBomDetailEditDTO>();
            
            List<bom_detail> moreSkus = GetAdditionalBomDetails(detialHistorys);
            // One component line per received SKU, however many rows or lots it has.
            foreach (IGrouping<string, receipt_detail_history> history in detialHistorys.GroupBy(g => g.SKU_ID))
            {
                var assemblyDetail = new AssemblyBomDetailEditDTO();
                var bomDetail = bomDetails.FirstOrDefault(f => f.COMPONENT_SKU_ID == history.Key);

                // Per-unit quantity times unit count. Example: BOM_QTY 3 and ASSEMBLY_QTY 2 give
                // 6.
                assemblyDetail.ASSEMBLY_BOM_QTY = bomDetail.BOM_QTY * result.ASSEMBLY_QTY;
                assemblyDetail.BOM_QTY = bomDetail.BOM_QTY;
                assemblyDetail.IS_INHERIT_LOT = "Y";
                // Runs after the quantity fields are set and fills the remaining fields from the
                // first history row of this SKU.
                WmsAutoMapper.Mapper.Map(history.FirstOrDefault(), assemblyDetail);
                result.ASSEMBLY_ORDER_BOM_DETAILS.Add(assemblyDetail);
            }
            // BOM components with no received rows are added with PICKED_QTY 0, using the same
            // per-unit times unit count quantity.
            foreach (bom_detail detail in moreSkus)
            {
                AssemblyBomDetailEditDTO assemblyDetail = new AssemblyBomDetailEditDTO();
                assemblyDetail.ASSEMBLY_BOM_QTY = detail.BOM_QTY * result.ASSEMBLY_QTY;
                assemblyDetail.BOM_QTY = detail.BOM_QTY;
                assemblyDetail.IS_INHERIT_LOT = "Y";
                assemblyDetail.OWNER_ID = result.OWNER_ID;
                assemblyDetail.SKU_ID = detail.COMPONENT_SKU_ID;
                assemblyDetail.SKU_NAME = detail.COMPONENT_SKU_NAME;
                assemblyDetail.PICKED_QTY = 0;
                result.ASSEMBLY_ORDER_BOM_DETAILS.Add(assemblyDetail);
            }
            return result;
        }

        /// <summary>
        /// 获取额外组装件信息
        /// </summary>
        private List<bom_detail> GetAdditionalBomDetails(List<receipt_detail_history> detialHistorys)
        {
            bom bom = this.bomService.Bom;
            List<string> skuIds = detialHistorys.Select(s => s.SKU_ID).Distinct().ToList();
            // Returns this BOM's component rows whose SKU is not among the received rows.
            return this.repo.GetByQuery<bom_detail>(b => b.BOM_ID == bom.BOM_ID && !skuIds.Contains(b.COMPONENT_SKU_ID), true);
        }

        private Dictionary<string, List<receipt_detail_history>> GetReceiptHistoryByAssemblyPack(
            List<receipt_detail_history> detialHistorys)
        {
            var assemblyPacks = Enum.GetNames(typeof(AssemblyPackage)).ToList();
            // Rows are grouped under the Description of the first prefix that matches. Example:
            // "G-01" matches G and is grouped under G's description; rows matching no prefix are
            // dropped.
            return detialHistorys.Where(w => assemblyPacks.Exists(p => w.LOT_ATTR09.StartsWith(p)))
            .GroupBy(g => assemblyPacks.FirstOrDefault(f => g.LOT_ATTR09.StartsWith(f)).ToEnum<AssemblyPackage>().Description()).ToDictionary(t => t.Key, v => v.ToList());
        }

        /// <summary>
        /// 检验子表存在
        /// </summary>
        private void CheckHistoryExist(List<receipt_detail_history> detialHistorys)
        {
            if (detialHistorys.IsEmpty())
            {
                throw new BusinessException($"入库单[{this.relatedData.OrderId}],GUID:[{this.guIds.Plain(",")}]收货明细不存在或已删除");
            }
        }

        private List<receipt_detail_history> GetReceiptDetialHistory()
        {
            // Rows with an empty LOT_ATTR09 are excluded, since they cannot be assigned to a
            // package or a unit.
            return this.repo.GetByQuery<receipt_detail_history>(s => s.RECEIPT_ID == this.relatedData.OrderId && guIds.Contains(s.GUID) && !string.IsNullOrEmpty(s.LOT_ATTR09), true);
        }

        /// <summary>
        /// 检验主表存在
        /// </summary>
        private void CheckExist()
        {
            // Must run before the other steps, which read the order's owner without a null check.
            if (this.relatedData.GetOrder() == null)
            {
                throw new BusinessException($"入库单[{this.relatedData.OrderId}]不存在或已删除");
            }
        }

        #endregion
    }
}
