/*
 * Holds the SKU write operations of the service, plus a few lookups: import checks, bulk clearing
 * and upserting of sku_udf rows, sku_rule group and base-info edits, UDF edits, barcode upserts,
 * SKU-to-vendor link import, and SKU id lookups by order. Most writes load rows through _crud,
 * change or create models, and then call _unitofWork.Commit; ModifySkuUdf commits through
 * unitofWorkWrap instead. CheckSkuOwnerRepeat hands each group of rows sharing a SKU_ID to
 * CheckOwner and then removes the flagged rows from the caller's list. UpdateUdf spreads per-owner
 * work over a ten-thread handler, and the vendor import commits each row on its own.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SystemBase;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class SkuService : BaseService, IService.ISkuService
    {
        #region 基础数据操作权限验证
        /// <summary>
        /// 检查导入商品清单里面是否有重复的货主商品数据
        /// </summary>
        private List<SyncResult> CheckSkuOwnerRepeat(List<DTO.Edit.SkuEditDTO> skus)
        {
            // Rows are grouped by SKU_ID alone, and only groups with more than one row are kept;
            // for example (O1,S1), (O12,S1), (O2,S2) yields a single group S1 holding two rows.
            var skuRepeats = skus.GroupBy(g => g.SKU_ID)
                .Where(s => s.Count() > 1)
                .ToDictionary(k => k.Key, v => v.ToList());

            // Maps each rejected row to the row of another owner whose owner id it contains; the
            // key is the rejected row.
            var skuOwnerRepeat = new Dictionary<DTO.Edit.SkuEditDTO, DTO.Edit.SkuEditDTO>();

            foreach (var skuRepeat in skuRepeats)
            {
                // Each SKU group is checked on its own, so owner ids are compared only between
                // rows of the same SKU.
                var repeats = CheckOwner(skuRepeat.Value);
                foreach (var kv in repeats)
                {
                    skuOwnerRepeat.Add(kv.Key, kv.Value);
                }
            }

            // 直接移除重复的数据
            if (skuOwnerRepeat.Any())
            {
                // Rejected rows are removed from the caller's list in place, so the caller goes on
                // with the surviving rows only.
                foreach (var item in skuOwnerRepeat) skus.Remove(item.Key);

                // The message uses the owner and SKU of the partner row that stayed, while DATA_ID
                // names the removed row as "OWNER_ID|SKU_ID".
                return skuOwnerRepeat.Select(s => new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("SkuManage_000757"), s.Value.OWNER_ID, s.Value.SKU_ID),
                    DATA_ID = string.Format("{0}|{1}", s.Key.OWNER_ID, s.Key.SKU_ID)
                }).ToList();
            }
            // With no conflicts an empty list is returned and the input list is left unchanged.
            return new List<SyncResult>();
        }


        /// <summary>
        /// 检查同一货品是否存在货主编号相互包含的重复数据
        /// </summary>
        private Dictionary<DTO.Edit.SkuEditDTO, DTO.Edit.SkuEditDTO> CheckOwner(List<DTO.Edit.SkuEditDTO> skus)
        {
            // For each row, the loop compares it with rows of a different owner id and flags it
            // with the first owner id it contains as a substring. For example, owners "A01" and
            // "A0" for one SKU: "A01".Contains("A0") is true, so the A01 row is flagged and the A0
            // row stays.
            Dictionary<DTO.Edit.SkuEditDTO, DTO.Edit.SkuEditDTO> repearSku = new Dictionary<DTO.Edit.SkuEditDTO, DTO.Edit.SkuEditDTO>();
            foreach (var skuItem in skus)
            {
                // Rows with an identical OWNER_ID are filtered out here, so exact owner duplicates
                // are not flagged by this check.
                var sameSku = skus.Where(w => w.OWNER_ID != skuItem.OWNER_ID).ToList();
                foreach (var item in sameSku)
                {
                    // string.Contains with a string argument does an ordinal, case-sensitive
                    // match.
                    if (skuItem.OWNER_ID.Contains(item.OWNER_ID))
                    {
                        if (!repearSku.ContainsKey(skuItem))
                        {
                            repearSku.Add(skuItem, item);
                            break;
                        }
                    }
                }
            }
            return repearSku;
        }
        #endregion
        /// <summary>
        /// 清空指定货主id下的指定字段
        /// </summary>
        /// <param name="ownerids">要清空的货主集合</param>
        /// <param name="fields">要清空的SKU_UDF字段数组</param>
        private void Clear(List<string> ownerids, List<string> fields)
        {
            // An empty owner list runs no SQL and does no commit.
            if (ownerids.Any())
            {
                // Field names go into the SQL text as given, so they must be SKU_UDF column names.
                var fieldInBatch = fields.Select(s => $"{s}=NULL").ToArray();
                // Builds "{0}", "{1}" … placeholders, which ExecuteSqlRaw turns into parameters
                // for the owner ids. For example, owners ["A","B"] and fields
                // ["SKU_UDF1","SKU_UDF2"] give "UPDATE SKU_UDF SET SKU_UDF1=NULL,SKU_UDF2=NULL
                // WHERE OWNER_ID IN ({0},{1})".
                var ownerParams = ownerids.Select((s, i) => $"{{{i}}}").ToArray();

                _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SKU_UDF SET {string.Join(",", fieldInBatch)} WHERE OWNER_ID IN ({string.Join(",", ownerParams)})", ownerids.Cast<object>().ToArray());
                // The raw UPDATE runs straight away, and the unit of work is committed right after
                // it.
                _unitofWork.Commit();
            }
        }
        /// <summary>
        /// 更新自定义信息
        /// </summary>
        private List<SyncResult> UpdateUdf(List<Model.Models.sku_udf> skuUdfs, List<string> fields, List<DTO.Edit.SkuEditDTO> skus, List<Model.Models.sku> skuMians)
        {
            // 输出自定义栏目的字段-仅作为属性判断使用，存入List
            var props = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfosFromCache(typeof(DTO.Edit.SkuEditDTO)).Where(p => !p.Name.Equals(nameof(DTO.Edit.SkuEditDTO.SKU_ID)) &&
                                                                                                                                                       !p.Name.Equals(nameof(DTO.Edit.SkuEditDTO.OWNER_ID)) &&
                                                                                                                                                       !p.Name.StartsWith(C.R("sku_udf")) &&
                                                                                                                                                       fields.Contains(p.Name)
                                                                                                                                                       ).ToList();


            // props holds only the requested fields, minus SKU_ID, OWNER_ID and names starting
            // with the C.R("sku_udf") text. These are the properties later copied onto each
            // sku_udf row.
            var multiThreadMultiDataHandler = new Common.MultiDataHandler.MultiThreadMultiDataHandler(_unity);
            ((Common.MultiDataHandler.IMultiDataHandler)multiThreadMultiDataHandler).SetThreadCount(10);

            // Rows are grouped by owner so that each owner id becomes one work item for the
            // handler threads.
            var groups = skus.GroupBy(s => s.OWNER_ID).ToDictionary(k => k.Key, v => v.ToList());

            // The handler's List<SyncResult> is returned as is; the delegate itself only writes
            // rows and builds no results.
            return ((Common.MultiDataHandler.IMultiDataHandler)multiThreadMultiDataHandler).Handler<string>(groups.Keys, (ownerId) =>
            {
                foreach (var skuItem in groups[ownerId])
                {

                    // The existing row is found in the preloaded skuUdfs list by SKU and owner, so
                    // no query runs per row. When none is found, a new row gets a fresh GUID
                    // string plus the row's owner and SKU ids.
                    Model.Models.sku_udf skuUdf = skuUdfs.FirstOrDefault(f => f.SKU_ID == skuItem.SKU_ID && f.OWNER_ID == skuItem.OWNER_ID);
                    if (skuUdf == null)
                    {
                        skuUdf = new Model.Models.sku_udf()
                        {
                            IdGuid = Guid.NewGuid().ToString(),
                            OWNER_ID = skuItem.OWNER_ID,
                            SKU_ID = skuItem.SKU_ID
                        };
                    }

                    // MapModel copies only the props properties from the DTO. The row is then
                    // passed to InsertOrUpdate together with the matching sku main row from
                    // skuMians and the "SKU_TYPE" list.
                    skuUdf = skuItem.MapModel(skuUdf, props);

                    // 设置默认值
                    _crud.InsertOrUpdate(skuUdf, skuMians.Find(f => f.OWNER_ID == skuItem.OWNER_ID && f.SKU_ID == skuItem.SKU_ID), new List<string>() { "SKU_TYPE" }, true);
                }

            }, null);
        }
        #region 资料修改
        /// <summary>
        /// With isEmptyOverrid true, all five groups are overwritten, even with null or empty
        /// values. With false, an empty incoming group leaves the stored one alone; for example,
        /// SkuGroup1 "" keeps the current SKU_GROUP1.
        /// </summary>
        public void UpdateGroup(string ownerId, string skuId, DTO.Api.SkuGroupInfo skuGroup, bool isEmptyOverrid = true)
        {
            if (skuGroup == null)
                throw new ArgumentNullException(nameof(skuGroup));

            // The rule is looked up by owner and SKU, and a missing rule raises a
            // BusinessException built from localized texts.
            var rule = _crud.Get<Model.Models.sku_rule>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId);
            if (rule == null)
                throw new BusinessException(string.Format(C.R("SkuManage_000747"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));

            if (isEmptyOverrid || !string.IsNullOrEmpty(skuGroup.SkuGroup1))
                rule.SKU_GROUP1 = skuGroup.SkuGroup1;
            if (isEmptyOverrid || !string.IsNullOrEmpty(skuGroup.SkuGroup2))
                rule.SKU_GROUP2 = skuGroup.SkuGroup2;
            if (isEmptyOverrid || !string.IsNullOrEmpty(skuGroup.SkuGroup3))
                rule.SKU_GROUP3 = skuGroup.SkuGroup3;
            if (isEmptyOverrid || !string.IsNullOrEmpty(skuGroup.SkuGroup4))
                rule.SKU_GROUP4 = skuGroup.SkuGroup4;
            if (isEmptyOverrid || !string.IsNullOrEmpty(skuGroup.SkuGroup5))
                rule.SKU_GROUP5 = skuGroup.SkuGroup5;

            // Model fields are auto-filled before Update, so they are part of the same commit.
            AutoFillModelData<Model.Models.sku_rule>(rule);

            _crud.Update(rule);
            _unitofWork.Commit();
        }
        /// <summary>
        /// 修改货品基本信息
        /// </summary>
        /// <param name="rule"></param>
        public void UpdateSkuRule(DTO.Edit.SkuRuleEditDTO rule)
        {
            if (rule == null) throw new BusinessException(C.R("SkuManage_000760"));
            // The rule is loaded by its owner and SKU key, and a missing rule or a null DTO raises
            // a BusinessException.
            var modifyDto = _crud.GetByID<Model.Models.sku_rule>(rule.OWNER_ID, rule.SKU_ID);
            if (modifyDto == null) throw new BusinessException(C.R("SkuManage_000759"));

            // Copies the DTO onto the tracked model, which is then updated and committed.
            DTO.AutoMapper.Extend<Model.Models.sku_rule, DTO.Edit.SkuRuleEditDTO>(modifyDto, rule);
            _crud.Update(modifyDto);
            _unitofWork.Commit();
        }

        /// <summary>
        /// 更新自定义信息
        /// </summary>
        /// <param name="udf"></param>
        public void UpdateSkuUdf(DTO.Api.UDFSettingDTO udf)
        {
            // CheckSkuExists runs before the null check on udf. The row is then read for the
            // _ownerId and _skuId fields, not for values in the DTO.
            CheckSkuExists();
            if (udf == null) return;
            var skuUdf = _ownerInfo.GetSkuUdf(_ownerId, _skuId);
            // A null DTO or a missing UDF row returns silently, with no update and no commit.
            if (skuUdf == null) return;

            // Uses the same Extend call and "SKU_" argument as ModifySkuUdf, then auto-fills model
            // data before the update.
            DTO.AutoMapper.Extend<Model.Models.sku_udf, DTO.Api.UDFSettingDTO>(skuUdf, udf, "SKU_");
            AutoFillModelData(skuUdf);
            _crud.Update(skuUdf);
            _unitofWork.Commit();
        }
        #endregion

        #region 导出Excel接口
        public List<DTO.Query.SkuQueryDTO> GetSkuByClassIds(List<string> skuClassIds)
        {
            // The Contains over skuClassIds filters SKUs by class id inside the query; the results
            // are then mapped into SkuQueryDTO items.
            var skuList = _crud.GetByQuery<Model.Models.sku>(n => skuClassIds.Contains(n.SKU_CLASS_ID));
            List<DTO.Query.SkuQueryDTO> querySkuList = new List<DTO.Query.SkuQueryDTO>();
            querySkuList = WmsAutoMapper.Mapper.Map(skuList, querySkuList);
            return querySkuList;

        }
        #endregion
        #region 货品条码
        public void CreateSkuBarcode(List<DTO.Query.SkuBarcodeListQueryDTO> barcodeDtoList)
        {
            // A null or empty list returns without touching the database.
            if (barcodeDtoList == null || !barcodeDtoList.Any())
            {
                return;
            }
            var skuIds = barcodeDtoList.Select(x => x.SKU_ID).ToList();
            // Existing barcodes are loaded only by SKU_ID, so the match on owner, SKU and barcode
            // is done in memory below.
            var barcodeList = _crud.GetByIDs<Model.Models.sku_barcode_list>(x => x.SKU_ID, skuIds);
            foreach (var item in barcodeDtoList)
            {
                var old = barcodeList.Find(x => x.OWNER_ID == item.OWNER_ID && x.SKU_ID == item.SKU_ID && x.BARCODE == item.BARCODE);

                if (old != null)
                {
                    // The GUID is saved before mapping and put back after it, so mapping the DTO
                    // cannot change the stored row's key.
                    var guid = old.GUID;
                    old = WmsAutoMapper.Mapper.Map(item, old);
                    old.GUID = guid;
                    CommonMethod.AutoFillModelData(old, _unity);
                    _crud.Update(old);
                }
                else
                {
                    var newBarcode = WmsAutoMapper.Mapper.Map<DTO.Query.SkuBarcodeListQueryDTO, Model.Models.sku_barcode_list>(item);
                    // New rows get a 32-character hex GUID ("N" format).
                    newBarcode.GUID = Guid.NewGuid().ToString("N");
                    CommonMethod.AutoFillModelData(newBarcode, _unity);
                    _crud.Insert(newBarcode);

                }
            }
            // All inserts and updates are committed together, once, after the loop.
            _unitofWork.Commit();
        }
        #endregion
        #region 货品关联供应商信息
        public List<Object> SaveImportSkuRelatedVendorNew(List<DTO.Edit.SkuRelatedVendorEditNewDTO> skuVendors)
        {
            // Holds one [input row, error message] pair for each failed row; the list stays empty
            // when every row is saved.
            List<Object> errors = new List<Object>();
            var vendorIds = skuVendors.Select(s => s.VENDOR_ID).ToList();
            var skuIds = skuVendors.Select(s => s.SKU_ID).ToList();
            var ownerIds = skuVendors.Select(s => s.OWNER_ID).ToList();
            // Vendors, existing links, SKUs and owners are each loaded once, with Contains filters
            // over the input ids, before any row is checked.
            var vendors = _crud.GetByQuery<Model.Models.vendor>(p => vendorIds.Contains(p.VENDOR_ID));
            var skuRelatedVendors = _crud.GetByQuery<Model.Models.sku_related_vendor>(p => skuIds.Contains(p.SKU_ID));
            var skus = _crud.GetByQuery<Model.Models.sku>(p => skuIds.Contains(p.SKU_ID));
            var owner = _crud.GetByQuery<Model.Models.owner>(p => ownerIds.Contains(p.OWNER_ID));
            foreach (var vendor in skuVendors)
            {
                try
                {
                    // The rules are: UDF1 and UDF2 may not both be empty; UDF1 must be empty or
                    // exactly "排除"; and a non-empty UDF2 must be an existing sku_class id. For
                    // example, UDF1 "" with UDF2 "C01" passes only if sku_class C01 exists.
                    if (string.IsNullOrEmpty(vendor.SRV_UDF1) && string.IsNullOrEmpty(vendor.SRV_UDF2))
                    {
                        throw new Exception(C.R("【自定义1】、【自定义2】不能同时为空！"));
                    }
                    if (!string.IsNullOrEmpty(vendor.SRV_UDF1) && !vendor.SRV_UDF1.Equals("排除"))
                    {
                        throw new Exception(C.R("自定义1的值只能为空或者“排除”"));
                    }
                    if (!string.IsNullOrEmpty(vendor.SRV_UDF2))
                    {
                        // This lookup queries the database once for each row that has a UDF2
                        // value.
                        var productClass = _crud.GetByID<Model.Models.sku_class>(vendor.SRV_UDF2);
                        if (productClass == null)
                        {
                            throw new Exception(C.R("自定义2的值只能为空或者必须为基础资料-货品管理-产品类型-产品类型代码的其中之一"));
                        }
                    }

                    // The vendor, then the SKU (matched by SKU and owner), then the owner must
                    // exist; the first one missing raises the error saved for this row.
                    var vendorModel = vendors?.FirstOrDefault(p => p.VENDOR_ID == vendor.VENDOR_ID);
                    if (vendorModel == null)
                        throw new Exception(string.Format(C.R("SkuManage_000753"), C.R("VENDOR_ID"), vendor.VENDOR_ID));

                    // 货品不存在
                    var sku = skus?.FirstOrDefault(p => p.SKU_ID == vendor.SKU_ID && p.OWNER_ID == vendor.OWNER_ID);
                    if (sku == null)
                        throw new Exception(string.Format(C.R("SkuManage_000754"), C.R("SKU_ID"), vendor.SKU_ID, C.R("OWNER_ID"), vendor.OWNER_ID));

                    // 货主账户不存在
                    var ownerModel = owner?.FirstOrDefault(p => p.OWNER_ID == vendor.OWNER_ID);
                    if (ownerModel == null)
                        throw new Exception(string.Format(C.R("SkuManage_000755"), C.R("OWNER_ID"), vendor.OWNER_ID));

                    // An empty IS_ACTIVE defaults to "Y".
                    if (string.IsNullOrEmpty(vendor.IS_ACTIVE))
                        vendor.IS_ACTIVE = "Y";
                    // Names are copied from the loaded models onto the input row, so the mapping
                    // below stores them in the link.
                    vendor.SKU_NAME = sku.SKU_NAME;
                    vendor.SKU_NAME2 = sku.SKU_NAME2;
                    vendor.VENDOR_NAME = vendorModel.VENDOR_NAME;
                    vendor.OWNER_NAME = ownerModel.OWNER_NAME;
                    // An existing link is matched by SKU, owner and vendor; if one is found it is
                    // updated, otherwise a new link is inserted with IS_GLOBAL "N".
                    var skuRelatedVendor = skuRelatedVendors.FirstOrDefault(p => p.SKU_ID == vendor.SKU_ID && p.OWNER_ID == vendor.OWNER_ID && p.VENDOR_ID == vendor.VENDOR_ID);
                    if (skuRelatedVendor != null)
                    {
                        skuRelatedVendor = WmsAutoMapper.Mapper.Map(vendor, skuRelatedVendor);
                        CommonMethod.AutoFillModelData(skuRelatedVendor, _unity);
                        _crud.Update(skuRelatedVendor);
                    }
                    else
                    {
                        skuRelatedVendor = new Model.Models.sku_related_vendor();
                        skuRelatedVendor = WmsAutoMapper.Mapper.Map(vendor, skuRelatedVendor);
                        skuRelatedVendor.IS_GLOBAL = "N";
                        CommonMethod.AutoFillModelData(skuRelatedVendor, _unity);
                        _crud.Insert(skuRelatedVendor);
                    }
                    // Each row is committed on its own, so rows saved before a later failure stay
                    // saved.
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception from the checks or the save is recorded against this row, and
                    // the loop goes on to the next one.
                    errors.Add(new List<object>() { vendor, ex.Message });
                }
            }
            return errors;
        }
        #endregion
        #region 只修改自定义信息
        /// <summary>
        /// 只修改自定义信息
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="udf"></param>
        public void ModifySkuUdf(string skuId, string ownerId, DTO.Api.UDFSettingDTO udf)
        {
            // A missing UDF row returns silently. This path does not call AutoFillModelData, and
            // it commits through unitofWorkWrap.
            var skuUdf = _crud.Get<Model.Models.sku_udf>(a => a.SKU_ID == skuId && a.OWNER_ID == ownerId);
            if (skuUdf == null)
            {
                return;
            }
            DTO.AutoMapper.Extend<Model.Models.sku_udf, DTO.Api.UDFSettingDTO>(skuUdf, udf, "SKU_");
            _crud.Update(skuUdf);
            unitofWorkWrap.Commit();
        }
        #endregion
        /// <summary>
        /// 检查货品自定义信息是否存在
        /// </summary>
        /// <param name="skuUdf"></param>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <exception cref="BusinessException"></exception>
        public void CheckSkuUdfExist(Model.Models.sku_udf skuUdf, string skuId, string ownerId)
        {
            // Throws only when the row is null; the message combines the localized owner and SKU
            // labels with the given ids.
            if (skuUdf == null)
                throw new BusinessException(C.R("OWNER_ID") + ":" + ownerId + "，" + C.R("SKU_ID") + "：" + skuId + " 未查询到货品自定义信息");
        }
        #region 货主转移单据调用
        /// <summary>
        /// 获取货主转移单货品ids
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<string> GetShippingDetailSkuIds(List<string> ids)
        {
            // Returns the distinct SKU ids found in the details of the given shipping orders, with
            // the filter and Distinct built into a single query.
            return _crud.GetQueryableByQuery<Model.Models.shipping_order_detail>(a => ids.Contains(a.SHIPPING_ORDER_ID))
                    .Select(s => s.SKU_ID).Distinct().ToList();
        }
        /// <summary>
        /// 货主转移调用
        /// </summary>
        /// <param name="ordertype"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<string> GetSkuIdsByOrder(string ordertype, List<string> ids)
        {
            // The delegate is picked from orderGetSkuMethods by order type; a type with no entry
            // gives an empty list.
            if (orderGetSkuMethods.TryGetValue(ordertype, out var func))
            {
                return func(ids);
            }
            else
            {
                return new List<string>();
            }
        }
        #endregion
    }
}
