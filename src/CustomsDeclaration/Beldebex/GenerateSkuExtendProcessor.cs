/*
 * Converts between import rows that carry up to twenty numbered ERP_SKU_ID/ERP_SKU_NAME property
 * pairs and flat SKU extend records that hold one ERP SKU id in EXTEND_UDF11 and its name in
 * EXTEND_UDF12. ImportGenerateData first hands every SKU id found on the rows to the shared owner
 * cache. It then validates each row and appends one extend record per distinct owner, SKU and ERP
 * SKU, collecting row failures instead of stopping. GenerateImportSkuExtend goes the other way,
 * folding extend records per owner and SKU back into the numbered pairs. Both directions find the
 * pairs by reflection through BuildErpSkuExtendInfos.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Import.beldebex;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.beldebex
{
    public class GenerateSkuExtendProcessor
    {
        /// <summary>
        /// Property-name prefixes; BuildErpSkuExtendInfos appends the numbers 1 to 20, e.g.
        /// ERP_SKU_ID3 goes with ERP_SKU_NAME3.
        /// </summary>
        private const string erpSkuNamePrefix = "ERP_SKU_NAME";
        private const string erpSkuIdPrefix = "ERP_SKU_ID";

        /// <summary>
        /// ImportGenerateData fills this cache with the rows' SKU ids before it looks any of them
        /// up.
        /// </summary>
        private CacheOwnerInfo cacheOwernInfo;
        private CrudRepositoryBase repo;

        public GenerateSkuExtendProcessor(CacheOwnerInfo cacheOwernInfo, CrudRepositoryBase repo)
        {
            this.cacheOwernInfo = cacheOwernInfo;
            this.repo = repo;
        }

        /// <summary>
        /// Reflection handles for one numbered pair on ImportSkuExtendDTO, used to read or write
        /// that pair on any row.
        /// </summary>
        public class ErpSkuExtendInfo
        {
            public PropertyInfo SKU_ID { get; set; }
            public PropertyInfo SKU_NAME { get; set; }
        }

        /// <summary>
        /// Public properties of ImportSkuExtendDTO, fetched through ReflectionTool's cache on every
        /// access; the pair lookups scan this array by name.
        /// </summary>
        private PropertyInfo[] ImportSkuExtendPropertyInfos
        {
            get
            {
                return ReflectionTool.GetPropertyInfosFromCache(typeof(ImportSkuExtendDTO));
            }
        }

        /// <summary>
        /// Returns one SyncResult per failed row; valid records are appended to the caller's
        /// skuExtendDatas list, which is not cleared. A row that fails partway keeps any records
        /// already added for its earlier pairs, because the exception is caught only after them.
        /// </summary>
        public List<SyncResult> ImportGenerateData(List<ImportSkuExtendDTO> datas, List<SkuExtendEditDTO> skuExtendDatas)
        {
            List<SyncResult> errors = new List<SyncResult>();

            HashSet<string> checkUnique = new HashSet<string>();

            List<ErpSkuExtendInfo> erpSkuExtends = BuildErpSkuExtendInfos();
          
            //预加载数据
            PreLoadSku(datas);

            PreLoadSkuExtend(datas);

            foreach (var item in datas)
            {
                try
                {
                    // The row's own SKU must exist; otherwise the whole row is reported and none
                    // of its pairs are processed.
                    CheckSkuExist(item.OWNER_ID, item.SKU_ID);

                    var orignSkus = cacheOwernInfo.GetSkuExtends(item.OWNER_ID, item.SKU_ID);
                   
                    foreach (var es in erpSkuExtends)
                    {
                       
                        // Only a null value skips a pair. The row's ERP_SKU_NAME value is not
                        // read; the name comes from the cached SKU below.
                        var newSkuId = es.SKU_ID.GetValue(item)?.ToString();
                        if (newSkuId == null)
                        {
                            continue;
                        }
                        //变更货品

                        //校验是否循环变更且存在
                        CheckSkuRepeat(item, newSkuId);
                        // Together with the call above, an ERP SKU that equals the row's own SKU
                        // or is unknown for the owner throws and ends this row.
                        CheckSkuExist(item.OWNER_ID, newSkuId);

                        // Deduplicates across all rows and pairs: if two rows, or two pairs of one
                        // row, give owner O1, SKU A and ERP SKU B, only the first adds a record.
                        var itemKey = CommonMethod.GenerateUniqueKey(item.OWNER_ID, item.SKU_ID, newSkuId);
                        if (checkUnique.Contains(itemKey))
                        {
                            continue;
                        }
                        // Not null here, since CheckSkuExist just found this SKU.
                        var origSku = cacheOwernInfo.GetSku(item.OWNER_ID, newSkuId);
                        skuExtendDatas.Add(new SkuExtendEditDTO()
                        {
                            OWNER_ID = item.OWNER_ID,
                            SKU_ID = item.SKU_ID,
                            EXTEND_UDF11 = newSkuId,
                            EXTEND_UDF12 = origSku.SKU_NAME
                        });

                        checkUnique.Add(itemKey);
                    }
                }
                catch (Exception ex)
                {
                    // The whole row is echoed back with the exception text and IS_OK set to N.
                    errors.Add(new SyncResult() { DATA = item, ERROR_MSG = ex.Message, IS_OK = FlagConst.N });
                }
            }

            return errors;
        }

        /// <summary>
        /// Rejects a pair that points a SKU at itself.
        /// </summary>
        private void CheckSkuRepeat(ImportSkuExtendDTO item, string skuId)
        {
            if (item.SKU_ID == skuId)
            {
                throw new BusinessException("货主" + item.OWNER_ID + ",Erp货品[" + skuId + "],营销货品[" + item.SKU_ID + "] 导入重复");
            }
        }

        /// <summary>
        /// Hands each owner's row SKU ids to the cache in one call per owner.
        /// </summary>
        private void PreLoadSkuExtend(List<ImportSkuExtendDTO> datas)
        {
            foreach (var g in datas.GroupBy(g => g.OWNER_ID))
            {
                cacheOwernInfo.AddSkuExtends(g.Key, g.Select(s => s.SKU_ID).ToArray());
            }
        }

        /// <summary>
        /// Throws a BusinessException naming the owner and SKU when the cache returns no SKU.
        /// </summary>
        private void CheckSkuExist(string ownerId, string skuId)
        {
            var sku = cacheOwernInfo.GetSku(ownerId, skuId);
            if (sku == null)
            {
                throw new BusinessException("货主" + ownerId + ",货品" + skuId + "不存在");
            }
        }

        /// <summary>
        /// Collects, per owner, the non-empty values of every property whose name starts with
        /// ERP_SKU_ID, then the rows' own SKU ids, and passes both to AddSkus ahead of the
        /// existence checks. For a row of owner O1 with SKU A, ERP_SKU_ID1 B and an empty
        /// ERP_SKU_ID2, the calls add B and then A for O1.
        /// </summary>
        private void PreLoadSku(List<ImportSkuExtendDTO> datas)
        {
            var skuIdPros = ImportSkuExtendPropertyInfos
                .Where(w => w.Name.StartsWith(GenerateSkuExtendProcessor.erpSkuIdPrefix)).ToList();

            foreach (var g in datas.SelectMany(s =>
            skuIdPros.Select(sp => new
            {
                SKU_ID = sp.GetValue(s)?.ToString(),
                OWNER_ID = s.OWNER_ID
            })).Where(w => !string.IsNullOrEmpty(w.SKU_ID)).ToList().GroupBy(g => g.OWNER_ID))
            {
                cacheOwernInfo.AddSkus(g.Key, g.Select(s => s.SKU_ID).ToArray());
            }

            foreach (var g in datas.GroupBy(g => g.OWNER_ID))
            {
                cacheOwernInfo.AddSkus(g.Key, g.Select(s => s.SKU_ID).ToArray());
            }
        }

        /// <summary>
        /// Returns one row per owner and SKU; an empty input gives an empty list.
        /// </summary>
        public List<ImportSkuExtendDTO> GenerateImportSkuExtend(List<SkuExtendQueryDTO> skuExtends)
        {
            if(skuExtends.IsEmpty())
            {
                return new List<ImportSkuExtendDTO>();
            }

            List<ImportSkuExtendDTO> datas = new List<ImportSkuExtendDTO>();

            List<ErpSkuExtendInfo> erpSkuExtends = BuildErpSkuExtendInfos();

            foreach (var skuExtend in skuExtends.GroupBy(g=>new { g.OWNER_ID,g.SKU_ID}))
            {
                // Only the first 20 records of a group are kept; any further records are dropped.
                var takedItems = skuExtend.Take(20).ToArray();

                var sku = new ImportSkuExtendDTO();

                int i = 0;
                //赋值
                foreach (var item in erpSkuExtends.Take(takedItems.Count()).OrderBy(o=>o.SKU_ID.Name).ToList())
                {
                    item.SKU_ID.SetValue(sku, takedItems[i].EXTEND_UDF11);
                    item.SKU_NAME.SetValue(sku, takedItems[i].EXTEND_UDF12);

                    i++;
                }

                sku.SKU_ID = skuExtend.Key.SKU_ID;
                sku.OWNER_ID = skuExtend.Key.OWNER_ID;

                datas.Add(sku);
            }

            return datas;
        }

        /// <summary>
        /// Checks the numbers 1 to 20 and keeps a pair only when both its ID and NAME properties
        /// exist, in ascending number order. A number with a missing property is skipped, so later
        /// pairs move up in the list.
        /// </summary>
        private List<ErpSkuExtendInfo> BuildErpSkuExtendInfos()
        {
            int maxiums = 20;

            var erpSkuExtends = new List<ErpSkuExtendInfo>();
            //获取ErpSkuExtend
            for (int i = 1; i <= maxiums; i++)
            {
                var erpSkuIdPi = ImportSkuExtendPropertyInfos.FirstOrDefault(f => f.Name == erpSkuIdPrefix + i);
                var erpSkuNamePi = ImportSkuExtendPropertyInfos.FirstOrDefault(f => f.Name == erpSkuNamePrefix + i);

                if (erpSkuIdPi != null && erpSkuNamePi != null)
                {
                    erpSkuExtends.Add(new ErpSkuExtendInfo()
                    {
                        SKU_ID = erpSkuIdPi,
                        SKU_NAME = erpSkuNamePi
                    });
                }
            }

            return erpSkuExtends;
        }
    }
}
