/*
 * Builds barcode rows for a SKU, saves, queries and deletes the SKU's pack rows, and queries its
 * replenishment rows. BuildSkuBarcodeList appends rows to a list the caller owns, and
 * ReturnSkuBarcodeList creates each row, copying creator fields from a matching old row.
 * SaveEditSkuPacks loads owners, SKUs, existing pack rows and packs in bulk first, then works each
 * input item in memory. For each item it validates, inserts or updates, clears conflicting default
 * flags on the SKU's other packs, and commits. Failures are collected as SyncResult entries
 * instead of stopping the batch, and DeleteSkuPacks follows the same pattern.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Ex;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RepositoryEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class SkuService : BaseService, ISkuService
    {
        #region 私有方法 ☆ ☆

        /// <summary>
        /// 构建每项数据
        /// </summary>
        /// <param name="item"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        sku_barcode_list ReturnSkuBarcodeList(SkuEditDTO item, string barcode, List<sku_barcode_list> oldBarcodeList)
        {
            // Creator fields start as null and are copied only from an old row with the same SKU,
            // owner and barcode, so a rebuilt row keeps its original creator info.
            string CREATED_BY = null;
            DateTime? CREATED_DATE = null;
            if (oldBarcodeList != null)
            {
                var modelch = oldBarcodeList.FirstOrDefault(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID && x.BARCODE == barcode);
                if (modelch != null)
                {
                    CREATED_BY = modelch.CREATED_BY;
                    CREATED_DATE = modelch.CREATED_DATE;
                }
            }
            // The GUID is new on every call, even when an old row matched; only the creator fields
            // carry over.
            return new sku_barcode_list
            {
                GUID = Guid.NewGuid().ToString("N"),
                OWNER_ID = item.OWNER_ID,
                SKU_ID = item.SKU_ID,
                SKU_NAME = item.SKU_NAME,
                SKU_NAME2 = item.SKU_NAME2,
                IS_SKU_BARCODE = "Y",
                BARCODE_FROM = "Warehouse",
                BARCODE = barcode,
                CREATED_BY = CREATED_BY,
                CREATED_DATE = CREATED_DATE
            };
        }
        #endregion

        #region Sku表的一些其它自定义方法 ☆ ☆

        /// <summary>
        /// 构建不存在的条码数据
        /// </summary>
        /// <param name="item"></param>
        /// <param name="barcodedataList"></param>
        void BuildSkuBarcodeList(SkuEditDTO item, List<sku_barcode_list> barcodedataList, List<sku_barcode_list> oldbarcodedataList = null)
        {
            // Every SkuEditDTO property whose name contains "B_UDF" is read as a possible extra
            // barcode.
            var skuFileds = ReflectionTool.GetPropertyInfosFromCache(typeof(SkuEditDTO)).Where(w => w.Name.Contains("B_UDF")).ToList();

            // The SKU_ID itself is added as a barcode unless the list already holds a row with
            // that barcode.
            if (!barcodedataList.Any(n => n.BARCODE == item.SKU_ID))
            {
                var model = ReturnSkuBarcodeList(item, item.SKU_ID, oldbarcodedataList);
                AutoFillModelData(model);
                barcodedataList.Add(model);
            }
            foreach (var filed in skuFileds)
            {
                var tempValue = Convert.ToString(filed.GetValue(item, null));
                // A B_UDF value is added only if it is non-empty and not already in the list. It
                // is also skipped if an old row with that barcode came from "Master" or is flagged
                // IS_SKU_BARCODE "N". The "!= true" check treats a null old list as no conflict.
                // Example: B_UDF1 = "123" with an old row whose BARCODE is "123" and BARCODE_FROM
                // is "Master" is skipped. Two fields with the same value add only one row.
                if (!string.IsNullOrEmpty(tempValue) && !barcodedataList.Any(n => n.BARCODE == tempValue) && oldbarcodedataList?.Any(x => (x.BARCODE == tempValue && x.BARCODE_FROM == "Master") || (x.BARCODE == tempValue && x.IS_SKU_BARCODE == "N")) != true)
                {
                    var model = ReturnSkuBarcodeList(item, tempValue, oldbarcodedataList);
                    AutoFillModelData(model);
                    barcodedataList.Add(model);
                }
            }
        }

        #endregion

        #region SkuPack表的一些其它自定义方法 ☆ ☆

        /// <summary>
        /// 根据货品得到其所属的所有包装列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SkuPackQueryDTO> GetSkuPackQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_pack, SkuPackQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// 获取指定的模型
        /// </summary>
        /// <param name="skuPack"></param>
        /// <returns></returns>
        public SkuPackEditDTO GetEditSkuPack(SkuPackEditDTO skuPack)
        {
            // The edit model is found by the composite key owner, SKU and pack, passed in that
            // order.
            return _baseDataEx.GetEditModel<sku_pack, SkuPackEditDTO>(skuPack.OWNER_ID, skuPack.SKU_ID, skuPack.PACK_ID);
        }

        /// <summary>
        /// 保存多个编辑对象
        /// </summary>
        /// <param name="skuPack"></param>
        /// <returns></returns>
        public List<SyncResult> SaveEditSkuPacks(List<SkuPackEditDTO> skuPack)
        {
            // Keys are collected once so that owners, SKUs, pack rows and packs each load in one
            // query, and the loop below looks them up in memory.
            var skuids = skuPack.Select(p => p.SKU_ID).Distinct().ToList();
            var ownerids = skuPack.Select(p => p.OWNER_ID).Distinct().ToList();

            var owners = _crud.GetByIDs<owner>(p => p.OWNER_ID, ownerids, false);

            var skus = _crud.GetByQuery<sku>(p => ownerids.Contains(p.OWNER_ID) && skuids.Contains(p.SKU_ID), true, false);

            var skupacks = _crud.GetByQuery<sku_pack>(c => skuids.Contains(c.SKU_ID) && ownerids.Contains(c.OWNER_ID), true, false);


            // Null pack IDs are dropped from the lookup; such items are rejected by CheckPackage
            // inside the loop.
            var packids = skuPack.Select(p => p.PACK_ID).Distinct().RemoveNull().ToList();
            var packlist = _crud.GetByIDs<pack>(p => p.PACK_ID, packids, true);

            var syncResult = new List<SyncResult>();
            foreach (var item in skuPack)
            {
                try
                {
                    //检测主数据是否存在
                    var ownerModel = owners.FirstOrDefault(p => p.OWNER_ID == item.OWNER_ID);
                    // Each check throws BusinessException. The catch below turns it into a failed
                    // SyncResult for this item only, so the remaining items still run.
                    CheckOwnerExists(ownerModel, item.OWNER_ID);

                    var sku = skus.FirstOrDefault(p => p.SKU_ID == item.SKU_ID && p.OWNER_ID == item.OWNER_ID);
                    CheckSkuExists(sku, item.SKU_ID);

                    CheckPackage(packlist, item.PACK_ID);

                    var models = skupacks?.FindAll(l => l.SKU_ID == item.SKU_ID && l.OWNER_ID == item.OWNER_ID);
                    var model = models.FirstOrDefault(s => s.PACK_ID == item.PACK_ID);
                    if (model == null)
                    {
                        model = WmsAutoMapper.Mapper.Map<SkuPackEditDTO, sku_pack>(item);
                        if (string.IsNullOrEmpty(model.MASTER_DATA_FROM))
                        {
                            model.MASTER_DATA_FROM = MasterDataFrom.Obtalix.Code();
                        }
                        AutoFillModelData(model);
                        _crud.Insert(model);
                        // Adding the inserted row to skupacks lets a later item in the same batch
                        // for the same SKU, owner and pack update it instead of inserting a
                        // duplicate. It also lets that row take part in the default reset.
                        skupacks.Add(model);
                    }
                    else
                    {
                        model = WmsAutoMapper.Mapper.Map(item, model);
                        model.MASTER_DATA_FROM = MasterDataFrom.Obtalix.Code();
                        AutoFillModelData(model);
                        _crud.Update(model);
                    }

                    //设置为默认,取消其它的默认
                    if (models != null && models.Any())
                    {
                        // models was taken before any insert, so a newly inserted row is not in
                        // it, and an updated row is skipped by the PACK_ID check. Every other pack
                        // of the SKU is updated whether or not a flag changed. Example: saving
                        // pack A with IS_IN_DEFAULT "Y" while pack B has "Y" sets B to "N"; B's
                        // IS_OT_DEFAULT stays as it is unless A's IS_OT_DEFAULT is also "Y".
                        foreach (var dc in models)
                        {
                            if (item.PACK_ID != dc.PACK_ID)
                            {
                                if (item.IS_IN_DEFAULT == "Y" && dc.IS_IN_DEFAULT == "Y")
                                {
                                    dc.IS_IN_DEFAULT = "N";
                                }
                                if (item.IS_OT_DEFAULT == "Y" && dc.IS_OT_DEFAULT == "Y")
                                {
                                    dc.IS_OT_DEFAULT = "N";
                                }
                                AutoFillModelData(dc);
                                _crud.Update(dc);
                            }
                        }
                    }
                    // Each item is committed on its own, so items saved before a later failure are
                    // not undone by it.
                    _unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Only failures produce an entry, so an empty result means every item saved.
                    syncResult.Add(new SyncResult()
                    {
                        ERROR_MSG = string.Format(C.R("SkuManage_000728"), C.R("PACK_ID"), item.PACK_ID, ex.Message),
                        DATA_ID = item.PACK_ID,
                        IS_OK = "N"
                    });
                }
            }
            return syncResult;
        }

        /// <summary>
        /// 检测货主是否存在
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tips"></param>
        private void CheckOwnerExists(owner owner, string tips = "")
        {
            //检测主数据是否存在
            if (owner == null)
            {
                throw new BusinessException(C.R("货主" + tips + "不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// 检测货品是否存在
        /// </summary>
        /// <param name="sku"></param>
        private void CheckSkuExists(sku sku, string tips = "")
        {
            //检测主数据是否存在
            if (sku == null)
            {
                throw new BusinessException(C.R("货品" + tips + "不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// 检测包装ID
        /// </summary>
        /// <param name="packId"></param>
        private void CheckPackage(List<pack> packList, string packId)
        {
            // Null or empty IDs are rejected before the lookup, with their own message.
            if (string.IsNullOrEmpty(packId))
            {
                throw new BusinessException(C.R("包装ID为空,请检查!"));
            }
            // The pack must be in the list preloaded by the caller; a pack missing from that query
            // counts as not existing.
            var package = packList.FirstOrDefault(p => p.PACK_ID == packId);
            if (package == null)
            {
                throw new BusinessException(C.R("包装ID" + packId + "在系统中不存在,请检查!"));
            }
            //检测是否启用
            if ("Y" != package.IS_ACTIVE)
            {
                throw new BusinessException(C.R("包装ID" + packId + "未启用,请检查!"));
            }
        }

        /// <summary>
        /// 删除多个SkuPack
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteSkuPacks(List<SkuPackEditDTO> list)
        {
            var results = new List<SyncResult>();
            foreach (var item in list)
            {
                try
                {
                    // Each delete matches the composite key SKU, owner and pack, and runs inside
                    // its own try, so one failure does not stop the rest.
                    _baseDataEx.Delete<sku_pack>(b => item.SKU_ID == b.SKU_ID && item.OWNER_ID == b.OWNER_ID && item.PACK_ID == b.PACK_ID);
                }
                catch (Exception ex)
                {
                    // Unlike SaveEditSkuPacks, the failure entry has no DATA_ID; the pack ID
                    // appears only inside ERROR_MSG.
                    results.Add(new SyncResult()
                    {
                        ERROR_MSG = string.Format(C.R("SkuManage_000729"), C.R("PACK_ID"), item.PACK_ID, ex.Message),
                        IS_OK = "N"
                    });
                }
            }
            // As in SaveEditSkuPacks, only failures are returned.
            return results;
        }

        #endregion

        #region SkuReplenishment表的一些其它自定义方法 ☆ ☆
        /// <summary>
        /// 根据货品得到其所属的所有补货参数表
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        public List<SkuReplenishmentQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_replenishment, SkuReplenishmentQueryDTO>(seachParameters, "", null, "PC");

        }
        #endregion


    }
}
