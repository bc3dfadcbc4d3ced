/*
 * Provides the SKU service operations for linking SKUs to vendors, comparing two models field by
 * field, and batch-editing SKU user-defined fields. The two vendor methods load their lookup data
 * in bulk first, then handle input rows one at a time inside try/catch, committing after each row
 * and collecting per-row outcomes instead of throwing. BatchEditSku first checks the input, and
 * removes rows that have neither UDF value from the caller's list. It then works out which UDF
 * columns are present and resolves owners against the database before handing the rows to
 * UpdateUdf. CompareDiffFields is a reflection-based differ that returns (name, old, new) tuples
 * for changed scalar properties.
 */
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7.IService;
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using System;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Extensions.EF;
using Quantum.Framework.WmsSharding.Respository;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.Extension;
using SCM.WMS7.DTO.WebApi.Request;
using System.Runtime.CompilerServices;
using Quantum.FrameWorkCore.Reflection;
using System.Reflection;
using SCM.WMS7.Model.Shards;
using System.Xml.Linq;
using Quantum.Framework.Infrastructure.ClassLibrary.Common;
using Quantum.Extensions.Common;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 商品档案 service
    /// </summary>
    public partial class SkuService : BaseService, SCM.WMS7.Service.IService.ISkuService
    {
        #region 供应商管理

        /// <summary>
        /// 批量添加货品供应商（自动生成供应商编码）
        /// </summary>
        /// <param name="srchDto"></param>
        /// <returns></returns>
        public List<SyncResult> SaveBatchAddSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto)
        {
            // Holds one entry per vendor id that was inserted or failed; vendor ids already linked
            // to the SKU add no entry.
            List<SyncResult> result = new List<SyncResult>();
            // VENDOR_ID arrives as a comma-separated list, and empty segments are dropped, so
            // "V1,,V2" yields V1 and V2.
            List<string> vendorIds = srchDto.VENDOR_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            List<vendor> vendors = _crud.GetByQuery<vendor>(p => vendorIds.Contains(p.VENDOR_ID));
            // When none of the ids match a vendor, a failure keyed by the SKU id is recorded, but
            // the method goes on into the loop below.
            if (vendors == null || !vendors.Any())
            {
                result.Add(new SyncResult { DATA_ID = srchDto.SKU_ID, IS_OK = "N", ERROR_MSG = C.R("SkuManage_000751") });
            }
            // Existing links for this SKU and owner are read once, before any inserts, and the
            // duplicate check in the loop uses this snapshot.
            List<sku_related_vendor> skuVendors = _crud.GetByQuery<sku_related_vendor>(p => p.SKU_ID == srchDto.SKU_ID && p.OWNER_ID == srchDto.OWNER_ID).ToList();
            // The SKU row supplies the name and owner fields copied onto each new link.
            sku sku = _crud.Get<sku>(p => p.OWNER_ID == srchDto.OWNER_ID && p.SKU_ID == srchDto.SKU_ID);

            #region 保存主供应商
            //将之前的供应商都改成备用供应商
            SaveExistsFirstChoiceVendor(srchDto.OWNER_ID, srchDto.SKU_ID);
            #endregion

            #region 保存备用供应商
            // Each vendor id is handled in its own try block, so one bad id only produces an "N"
            // entry and the loop continues with the next.
            foreach (string vendorId in vendorIds)
            {
                try
                {
                    vendor vendor = vendors.Find(p => p.VENDOR_ID == vendorId);
                    // A vendor already linked to this SKU and owner is skipped without adding
                    // anything to the result.
                    sku_related_vendor flag = skuVendors.Find(p => p.SKU_ID == srchDto.SKU_ID && p.OWNER_ID == srchDto.OWNER_ID && p.VENDOR_ID == vendorId);
                    if (flag != null)
                    {
                        continue;
                    }
                    // New links are created active and not global; their names are copied from the
                    // SKU and vendor rows so that they are stored on the link itself.
                    sku_related_vendor skuvendor = new sku_related_vendor()
                    {
                        SKU_ID = sku.SKU_ID,
                        SKU_NAME = sku.SKU_NAME,
                        SKU_NAME2 = sku.SKU_NAME2,
                        OWNER_ID = sku.OWNER_ID,
                        OWNER_NAME = sku.OWNER_NAME,
                        VENDOR_ID = vendor.VENDOR_ID,
                        VENDOR_NAME = vendor.VENDOR_NAME,
                        IS_ACTIVE = "Y",
                        IS_GLOBAL = "N"
                    };
                    // Fills in the audit or default columns that AutoFillModelData manages,
                    // treating the row as newly created.
                    CommonMethod.AutoFillModelData(skuvendor, _unity, autoCreated: true);
                    _crud.Insert(skuvendor);
                    // Commits after every insert, so each row is written on its own and not as one
                    // batch at the end.
                    _unitofWork.Commit(forceCommit: true);
                    result.Add(new SyncResult { DATA_ID = vendorId, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The exception message becomes the row's error text, keyed by the vendor id
                    // that failed.
                    result.Add(new SyncResult { DATA_ID = vendorId, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            #endregion
            return result;
        }

        /// <summary>
        /// 导入供应商匹配
        /// </summary>
        /// <param name="skuVendors"></param>
        /// <returns></returns>
        public List<object> SaveImportSkuRelatedVendor(List<SkuRelatedVendorEditDTO> skuVendors)
        {
            // Only failed rows are added, each as a two-item list of the input DTO and the error
            // message; an empty result means every row was saved.
            List<object> result = new List<object>();
            List<string> vendorIds = skuVendors.Select(s => s.VENDOR_ID).ToList();
            List<string> skuIds = skuVendors.Select(s => s.SKU_ID).ToList();
            List<string> ownerIds = skuVendors.Select(s => s.OWNER_ID).ToList();
            // The lookup lists are loaded in bulk from the ids across all input rows, so the loop
            // matches in memory and makes no query per row.
            List<vendor> vendors = _crud.GetByQuery<vendor>(p => vendorIds.Contains(p.VENDOR_ID));
            // Existing links are filtered only by SKU id here; owner and vendor are matched inside
            // the loop.
            List<sku_related_vendor> skuVendorLists = _crud.GetByQuery<sku_related_vendor>(p => skuIds.Contains(p.SKU_ID));
            List<sku> skus = _crud.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID));
            List<owner> owners = _crud.GetByQuery<owner>(p => ownerIds.Contains(p.OWNER_ID));
            foreach (SkuRelatedVendorEditDTO vendor in skuVendors)
            {
                try
                {
                    // Each check below throws a localized message naming the missing key, and the
                    // catch turns it into a row failure.
                    var venderInfo = vendors == null ? null : vendors.FirstOrDefault(p => p.VENDOR_ID == vendor.VENDOR_ID);
                    if (venderInfo == null)
                    {
                        throw new Exception(string.Format(C.R("SkuManage_000753"), C.R("VENDOR_ID"), vendor.VENDOR_ID));
                    }
                    // A SKU counts as found only when both SKU id and owner id match, because the
                    // same SKU id can exist under several owners.
                    sku skuInfo = skus == null ? null : skus.FirstOrDefault(p => p.SKU_ID == vendor.SKU_ID && p.OWNER_ID == vendor.OWNER_ID);
                    if (skuInfo == null)
                    {
                        throw new Exception(string.Format(C.R("SkuManage_000754"), C.R("SKU_ID"), vendor.SKU_ID, C.R("OWNER_ID"), vendor.OWNER_ID));
                    }
                    owner ownerInfo = owners == null ? null : owners.FirstOrDefault(p => p.OWNER_ID == vendor.OWNER_ID);
                    if (ownerInfo == null)
                    {
                        throw new Exception(string.Format(C.R("SkuManage_000755"), C.R("OWNER_ID"), vendor.OWNER_ID));
                    }
                    // An empty IS_ACTIVE defaults to "Y", and a supplied value is kept.
                    if (string.IsNullOrEmpty(vendor.IS_ACTIVE))
                    {
                        vendor.IS_ACTIVE = "Y";
                    }
                    // Names are written onto the DTO before mapping, so the mapped entity gets the
                    // names from the lookups and not from the import input.
                    vendor.SKU_NAME = skuInfo.SKU_NAME;
                    vendor.SKU_NAME2 = skuInfo.SKU_NAME2;
                    vendor.VENDOR_NAME = venderInfo.VENDOR_NAME;
                    vendor.OWNER_NAME = ownerInfo.OWNER_NAME;
                    sku_related_vendor skuVendor = skuVendorLists.FirstOrDefault(p => p.SKU_ID == vendor.SKU_ID && p.OWNER_ID == vendor.OWNER_ID && p.VENDOR_ID == vendor.VENDOR_ID);
                    // An existing link is overwritten with the mapped DTO values; otherwise a new
                    // link is created with IS_GLOBAL forced to "N".
                    if (skuVendor != null)
                    {
                        skuVendor = WmsAutoMapper.Mapper.Map(vendor, skuVendor);
                        CommonMethod.AutoFillModelData(skuVendor, _unity, autoCreated: true);
                        _crud.Update(skuVendor);
                    }
                    else
                    {
                        skuVendor = new sku_related_vendor();
                        skuVendor = WmsAutoMapper.Mapper.Map(vendor, skuVendor);
                        skuVendor.IS_GLOBAL = "N";
                        CommonMethod.AutoFillModelData(skuVendor, _unity, autoCreated: true);
                        _crud.Insert(skuVendor);
                    }
                    // Commits per row, so a failure on a later row does not stop earlier rows from
                    // being committed.
                    _unitofWork.Commit(forceCommit: true);
                }
                catch (Exception ex)
                {
                    result.Add(new List<object> {
                        vendor,ex.Message
                    });
                    continue;
                }
            }
            return result;
        }
        #endregion

        #region 通用方法

        /// <summary>
        /// 比对更改的列
        /// </summary>
        /// <typeparam name="TOld"></typeparam>
        /// <typeparam name="TNew"></typeparam>
        /// <param name="oldModel">旧数据</param>
        /// <param name="newModel">新数据</param>
        /// <param name="compareFields">比较列 为空时全量列比较</param>
        /// <returns></returns>
        private List<Tuple<string, string, string>> CompareDiffFields<TOld, TNew>(TOld oldModel, TNew newModel, params string[] compareFields)
        {
            // Each tuple is (property name, old value, new value), with both values in string
            // form.
            List<Tuple<string, string, string>> compareRes = new List<Tuple<string, string, string>>();
            PropertyInfo[] propertyInfos = ReflectionTool.GetPropertyInfosFromCache(typeof(TNew));
            PropertyInfo[] prototypeInfos = ReflectionTool.GetPropertyInfosFromCache(typeof(TOld));
            string newValue = string.Empty;
            string oldValue = string.Empty;
            // Goes through the old type's properties; a property that exists only on the new type
            // is never compared.
            foreach (var oldItem in prototypeInfos)
            {
                // Only these scalar types take part; other types, such as collections or nested
                // objects, are ignored.
                if (oldItem.PropertyType == typeof(string) ||
                        oldItem.PropertyType == typeof(decimal?) ||
                        oldItem.PropertyType == typeof(decimal) ||
                        oldItem.PropertyType == typeof(int?) ||
                        oldItem.PropertyType == typeof(int) ||
                        oldItem.PropertyType == typeof(DateTime?) ||
                        oldItem.PropertyType == typeof(DateTime) ||
                        oldItem.PropertyType == typeof(bool))
                {
                    // A null or empty compareFields means all eligible properties are compared;
                    // otherwise only the listed names are compared.
                    if (!(compareFields == null || compareFields.Length == 0))
                    {
                        if (!compareFields.Contains(oldItem.Name))
                        {
                            continue;
                        }
                    }
                    // The property must also exist by name on the new type, so TOld and TNew can
                    // be different classes that share column names.
                    if (!propertyInfos.Select(p => p.Name).ToList().Contains(oldItem.Name))
                    {
                        continue;
                    }
                    PropertyInfo propertyInfo = propertyInfos.FirstOrDefault(p => p.Name == oldItem.Name);
                    if (propertyInfo != null)
                    {
                        // Both sides are read as strings through GetPropertyFormatValue, and the
                        // branches below parse or compare those strings.
                        newValue = ReflectionTool.GetPropertyFormatValue(propertyInfo, newModel);
                        oldValue = ReflectionTool.GetPropertyFormatValue(oldItem, oldModel);
                        // When both sides are empty the property is taken as unchanged and
                        // skipped.
                        if (!string.IsNullOrEmpty(newValue) || !string.IsNullOrEmpty(oldValue))
                        {
                            if (oldItem.PropertyType == typeof(decimal?) ||
                                oldItem.PropertyType == typeof(decimal))
                            {
                                if (propertyInfo.PropertyType == typeof(decimal?) ||
                                    propertyInfo.PropertyType == typeof(decimal))
                                {
                                    // Decimals compare by value, with empty taken as 0, so old
                                    // "1.50" and new "1.5" are equal, and an empty old value
                                    // against new "0" reports nothing.
                                    decimal newVal = string.IsNullOrEmpty(newValue) ? 0 : Convert.ToDecimal(newValue);
                                    decimal oldVal = string.IsNullOrEmpty(oldValue) ? 0 : Convert.ToDecimal(oldValue);
                                    if (newVal != oldVal)
                                    {
                                        compareRes.Add(new Tuple<string, string, string>(oldItem.Name, oldVal.ToString(), newVal.ToString()));
                                    }
                                    continue;
                                }
                            }
                            // Ints take the same numeric path and are parsed as decimal; this
                            // applies only when both sides are int or int?.
                            if (oldItem.PropertyType == typeof(int?) ||
                                oldItem.PropertyType == typeof(int))
                            {
                                if (propertyInfo.PropertyType == typeof(int?) ||
                                    propertyInfo.PropertyType == typeof(int))
                                {
                                    decimal newVal = string.IsNullOrEmpty(newValue) ? 0 : Convert.ToDecimal(newValue);
                                    decimal oldVal = string.IsNullOrEmpty(oldValue) ? 0 : Convert.ToDecimal(oldValue);
                                    if (newVal != oldVal)
                                    {
                                        compareRes.Add(new Tuple<string, string, string>(oldItem.Name, oldVal.ToString(), newVal.ToString()));
                                    }
                                    continue;
                                }
                            }
                            // Dates compare as their formatted strings, so two values that format
                            // the same count as equal.
                            if (oldItem.PropertyType == typeof(DateTime?) ||
                                oldItem.PropertyType == typeof(DateTime))
                            {
                                if (propertyInfo.PropertyType == typeof(DateTime?) ||
                                    propertyInfo.PropertyType == typeof(DateTime))
                                {
                                    string newVal = string.IsNullOrEmpty(newValue) ? string.Empty : newValue.ToString();
                                    string oldVal = string.IsNullOrEmpty(oldValue) ? string.Empty : oldValue.ToString();
                                    if (newVal != oldVal)
                                    {
                                        compareRes.Add(new Tuple<string, string, string>(oldItem.Name, oldVal.ToString(), newVal.ToString()));
                                    }
                                    continue;
                                }
                            }
                            // A string property is compared as text; bool properties pass the type
                            // filter but reach no branch here, so they never produce an entry.
                            if (oldItem.PropertyType == typeof(string))
                            {
                                string newVal = string.IsNullOrEmpty(newValue) ? string.Empty : newValue.ToString();
                                string oldVal = string.IsNullOrEmpty(oldValue) ? string.Empty : oldValue.ToString();
                                if (newVal != oldVal)
                                {
                                    compareRes.Add(new Tuple<string, string, string>(oldItem.Name, oldVal.ToString(), newVal.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            return compareRes;
        }
        #endregion

        /// <summary>
        /// 修改商品档案
        /// </summary>
        /// <param name="skus"></param>
        /// <returns></returns>
        public List<WebApiResult> BatchEditSku(List<SkuEditDTO> skus)
        {
            // Collects the UDF column names that appear in at least one input row, and UpdateUdf
            // receives this list.
            List<string> headers = new List<string>();
            // CheckUdfNull removes rows that have neither UDF set from skus itself, so the checks
            // and queries below only see the rows that are left.
            List<SyncResult> result = CheckUdfNull(skus);
            result.AddRange(CheckSkuOwnerRepeat(skus));
            // When no rows are left after the checks, only the failures collected so far are
            // returned.
            if (!skus.Any())
            {
                return result.Where(w => w.IS_OK == "N").Select(s => new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = s.ERROR_MSG, ID = s.DATA_ID }).ToList();
            }
            // For example, if one row sets only SKU_UDF1 and another sets only SKU_UDF2, both
            // headers are added, always in the order UDF1 then UDF2.
            if (skus.Any(a => !string.IsNullOrEmpty(a.SKU_UDF1)))
            {
                if (skus.Any(a => !string.IsNullOrEmpty(a.SKU_UDF2)))
                {
                    headers.Add("SKU_UDF1");
                    headers.Add("SKU_UDF2");
                }
                else
                {
                    headers.Add("SKU_UDF1");
                }
            }
            else
            {
                if (skus.Any(a => !string.IsNullOrEmpty(a.SKU_UDF2)))
                {
                    headers.Add("SKU_UDF2");
                }
            }
            #region 修改SKU UDF
            // All owners are loaded untracked and matched in memory against the distinct owner ids
            // from the input.
            var owners = _unitofWork.DataContext.owners.AsNoTracking().ToList();
            List<string> newownerids = new List<string>();
            // The union keeps newownerids free of duplicates, and any input owner with no stored
            // owner is left out of it.
            skus.Select(s => s.OWNER_ID).Distinct().ToList().ForEach(f =>
            {
                // Owners are matched by exact id, so an input owner "A1" picks up only the stored
                // owner "A1".
                newownerids = newownerids.Union(owners.Where(w => w.OWNER_ID == f).Select(s => s.OWNER_ID).Distinct().ToList()).ToList();
            });
            // Clear runs with the resolved owners and headers before the UDF and SKU rows are
            // read.
            Clear(newownerids, headers);
            // The UDF rows and SKU rows of those owners are read untracked and given to UpdateUdf
            // as its reference data.
            var dbudf = _unitofWork.DataContext.sku_udf.AsNoTracking().Where(w => newownerids.Contains(w.OWNER_ID)).ToList();
            var skuNames = _unitofWork.DataContext.skus.AsNoTracking().Where(w => newownerids.Contains(w.OWNER_ID)).ToList();
            result.AddRange(UpdateUdf(dbudf, headers, skus, skuNames));
            #endregion

            // Successful rows are left out, so the caller gets a list of failures only, each with
            // EXEC_RESULT "N".
            return result.Where(w => w.IS_OK == "N").Select(s => new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = s.ERROR_MSG, ID = s.DATA_ID }).ToList();
        }
        /// <summary>
        /// Removes every row where both SKU_UDF1 and SKU_UDF2 are null or empty from the caller's
        /// list and returns one failure for each removed row. Each failure's DATA_ID is
        /// "owner|sku", for example "O1|S9", and the method returns an empty list when every row
        /// has at least one UDF set.
        /// </summary>
        private List<SyncResult> CheckUdfNull(List<SkuEditDTO> skus)
        {
            var errorData = skus.Where(w => string.IsNullOrEmpty(w.SKU_UDF1) && string.IsNullOrEmpty(w.SKU_UDF2)).ToList();
            if (errorData.Any())
            {
                foreach (var d in errorData)
                {
                    skus.Remove(d);
                }
                return errorData.Select(s => new SyncResult { IS_OK = "N", ERROR_MSG = C.R("SkuManage_000756"), DATA_ID = string.Format("{0}|{1}", s.OWNER_ID, s.SKU_ID) }).ToList();
            }
            return new List<SyncResult>();
        }
    }
}
