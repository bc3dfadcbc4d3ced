/*
 * Manages quality-check categories (sku_qc_category rows) and their detail lines
 * (sku_qc_category_detail rows), which are linked by CATEGORY_ID rather than by the category's own
 * ID. Paged reads go through the repository and are mapped to DTOs with WmsAutoMapper. Writes are
 * staged on the repository and then persisted by calling unitofWork.Commit. The save methods
 * report success as an empty string and failure as the exception message. The sync methods report
 * through a SyncResult flagged "Y" or "N", and a synced category has all its detail lines replaced
 * by the ones sent.
 */
using AutoMapper;
using Dapper;
using FluentFTP;
using Quantum;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Constants;
using Quantum.Framework.Core.Ioc;
using Quantum.Framework.Exceptions;
using Quantum.Framework.Helpers;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.IdentityEx;
using Quantum.FrameWorkCore.Message;
using Quantum.FrameWorkCore.Types;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.SkuManage
{
    public class SkuQcCategoryService: BaseService, ISkuQcCategoryService
    {
        /// <summary>
        /// Every write method ends by calling Commit on this unit of work so that the repository's
        /// staged inserts, updates and deletes are stored.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> unitofWork;
        private readonly CrudRepositoryBase repository;
        public SkuQcCategoryService(UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase repository)
        {
            this.unitofWork = unitofWork;
            this.repository = repository;
        }

        /// <summary>
        /// 分页获取质检分类单据
        /// </summary>
        /// <param name="searchParameters">分页对象</param>
        /// <returns></returns>
        public List<SkuQcCategoryQueryDTO> GetQuerySkuQcCategoryList(SearchParameters searchParameters)
        {
            // Paging, filtering and sorting all come from searchParameters; the page is
            // materialised with ToList before mapping so the mapper works on loaded rows.
            var catalogs = repository.GetByPage<sku_qc_category>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sku_qc_category>, List<SkuQcCategoryQueryDTO>>(catalogs);
        }

        /// <summary>
        /// 删除质检分类单据
        /// </summary>
        /// <param name="ids">ID集合</param>
        public void DeleteSkuQcCategory(List<string> ids)
        {
            // The CATEGORY_ID values are read and materialised first because detail lines point at
            // CATEGORY_ID, not ID. They must be known before the category rows are deleted. An
            // empty ids list matches nothing, so both deletes remove nothing and Commit still
            // runs.
            var categoryIds = repository.GetQueryableByQuery<sku_qc_category>(c => ids.Contains(c.ID)).Select(c => c.CATEGORY_ID).ToList();
            //删除分类
            repository.BatchDelete<sku_qc_category>(s => ids.Contains(s.ID));
            //删除细表数据
            repository.BatchDelete<sku_qc_category_detail>(s => categoryIds.Contains(s.CATEGORY_ID));

            unitofWork.Commit();
        }

        /// <summary>
        /// 保存主表数据
        /// </summary>
        /// <param name="dto">DTO对象</param>
        public string SaveSkuQcCategory(SkuQcCategoryEditDTO dto)
        {
            // An empty string is the success value; any failure below replaces it with the
            // exception's message.
            string result = string.Empty;

            try
            {
                // A blank active flag is stored as "N", so a category saved without one is
                // inactive.
                if (System.String.IsNullOrWhiteSpace(dto.IS_ACTIVE))
                {
                    dto.IS_ACTIVE = "N";
                }

                // A blank ID selects insert, and any other value is treated as the key of an
                // existing row to edit.
                if (System.String.IsNullOrWhiteSpace(dto.ID)) //ID为空，执行新增操作
                {
                    //验证该分类是否已生成
                    if (repository.GetByQuery<sku_qc_category>(s => s.CATEGORY_ID == dto.CATEGORY_ID).Any())
                    {
                        // CATEGORY_ID must be unique on insert; the thrown message is caught below
                        // and returned rather than propagated.
                        throw new Exception(C.R("CATEGORY_ID") + "已存在");
                    }

                    var category = WmsAutoMapper.Mapper.Map<SkuQcCategoryEditDTO, sku_qc_category>(dto);
                    // A new dash-free GUID (format "N", 32 hex digits) is written to both the
                    // entity and the DTO, so the caller's DTO carries the new key afterwards.
                    dto.ID = category.ID = System.Guid.NewGuid().ToString("N");
                    AutoFillModelData(category);
                    // WH_ID is assigned after mapping and AutoFillModelData, so the DTO's
                    // warehouse is what gets stored whatever the earlier steps set.
                    category.WH_ID = dto.WH_ID;

                    repository.Insert<sku_qc_category>(category);
                    unitofWork.Commit();
                }
                else  //编辑操作
                {
                    var category = repository.GetByID<sku_qc_category>(dto.ID);
                    if (null == category)
                    {
                        throw new Exception(C.R("数据不存在"));
                    }

                    // Maps the DTO onto the loaded row in place, so fields the mapping covers are
                    // overwritten and the tracked entity is then updated.
                    WmsAutoMapper.Mapper.Map<SkuQcCategoryEditDTO, sku_qc_category>(dto, category);
                    AutoFillModelData(category);
                    category.WH_ID = dto.WH_ID;
                    repository.Update(category);
                    unitofWork.Commit();
                }
            }
            catch (Exception ex)
            {
                // Every exception, including one raised by Commit, ends up here and is turned into
                // the returned message; nothing is rethrown.
                result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取质检分类单据细表数据
        /// </summary>
        /// <param name="searchParameters">分页对象</param>
        /// <returns></returns>
        public List<SkuQcCategoryDetailQueryDTO> GetQuerySkuQcCategoryDetailList(SearchParameters searchParameters)
        {
            var catalogs = repository.GetByPage<sku_qc_category_detail>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sku_qc_category_detail>, List<SkuQcCategoryDetailQueryDTO>>(catalogs);
        }

        /// <summary>
        /// 保存细表数据: a blank ID inserts a new line (new ID, next LINE_ID of the category), any
        /// other ID edits that line. Like SaveSkuQcCategory, an empty string means success and a
        /// failure comes back as its message.
        /// </summary>
        public string SaveSkuQcCategoryDetail(SkuQcCategoryDetailEditDTO dto)
        {
            string result = string.Empty;
            try
            {
                if (System.String.IsNullOrWhiteSpace(dto.ID))
                {
                    var detail = WmsAutoMapper.Mapper.Map<SkuQcCategoryDetailEditDTO, sku_qc_category_detail>(dto);
                    dto.ID = detail.ID = System.Guid.NewGuid().ToString("N");
                    detail.LINE_ID = repository.GetQueryableByQuery<sku_qc_category_detail>(s => s.CATEGORY_ID == dto.CATEGORY_ID)
                        .Select(s => (decimal?)s.LINE_ID).Max().GetValueOrDefault() + 1;
                    AutoFillModelData(detail);
                    repository.Insert<sku_qc_category_detail>(detail);
                }
                else
                {
                    var detail = repository.GetByID<sku_qc_category_detail>(dto.ID);
                    if (null == detail)
                    {
                        throw new Exception(C.R("数据不存在"));
                    }
                    // LINE_ID is saved before mapping and restored after it, so an edit can never
                    // renumber a line even if the DTO carries a different value.
                    var lineId = detail.LINE_ID;
                    WmsAutoMapper.Mapper.Map<SkuQcCategoryDetailEditDTO, sku_qc_category_detail>(dto, detail);
                    detail.LINE_ID = lineId;
                    AutoFillModelData(detail);
                    repository.Update(detail);
                }
                // One Commit covers both the insert and the edit branch, and it is reached only if
                // no exception occurred.
                unitofWork.Commit();
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 删除质检分类单据细表
        /// </summary>
        /// <param name="ids">ID集合</param>
        public void DeleteSkuQcCategoryDetail(List<string> ids)
        {
            // A null or empty list returns early without deleting or committing.
            if (null == ids || ids.Count <= 0)
            {
                return;
            }

            repository.BatchDelete<sku_qc_category_detail>(s => ids.Contains(s.ID));
            unitofWork.Commit();
        }

        /// <summary>
        /// 根据分类ID删除质检分类单据细表
        /// </summary>
        /// <param name="categoryIds">分类ID集合</param>
        public void DeleteSkuQcCategoryDetailByCategoryId(List<string> categoryIds)
        {
            // A null or empty list returns early, the same as in DeleteSkuQcCategoryDetail.
            if (null == categoryIds || categoryIds.Count <= 0)
            {
                return;
            }

            repository.BatchDelete<sku_qc_category_detail>(s => categoryIds.Contains(s.CATEGORY_ID));
            unitofWork.Commit();
        }

        /// <summary>
        /// 同步删除质检分类单据
        /// </summary>
        /// <param name="ids">ID集合</param>
        public SyncResult SyncDeleteSkuQcCategory(List<string> ids)
        {
            // The result starts as success and is switched to "N" only if the delete throws.
            SyncResult result = new SyncResult()
            {
                IS_OK = "Y"
            };

            try
            {
                // Reuses DeleteSkuQcCategory, so the categories and every detail line under their
                // CATEGORY_IDs are removed together.
                DeleteSkuQcCategory(ids);
            }
            catch (Exception ex)
            {
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 保存质检分类，如果【CATEGORY_ID】的质检分类不存在，则增加，如果存在，则在原有的质检分类基础上修改
        /// </summary>
        /// <param name="data">同步数据对象集合</param>
        /// <returns>同步结果集合</returns>
        public List<SyncResult> SyncSkuQcCategory(List<SkuQcCategorySyncDTO> data)
        {
            // Each item goes through the single-item overload, so a failing item yields an "N"
            // result while the others are still processed; results line up with data by index.
            return data.Select(d => SyncSkuQcCategory(d)).ToList();
        }

        /// <summary>
        /// 保存质检分类，如果【CATEGORY_ID】的质检分类不存在，则增加，如果存在，则在原有的质检分类基础上修改
        /// </summary>
        /// <param name="data">同步数据对象</param>
        /// <returns>同步结果对象</returns>
        public SyncResult SyncSkuQcCategory(SkuQcCategorySyncDTO data)
        {
            // DATA_ID carries the CATEGORY_ID so the caller can match each result to the item it
            // sent, whether or not the sync succeeds.
            SyncResult result = new SyncResult
            {
                IS_OK = "Y",
                DATA_ID = data.CATEGORY_ID
            };

            // Each detail line gets a fresh ID. LINE_ID is not recomputed here, so it is whatever
            // the mapping takes from the DTO, unlike SaveSkuQcCategoryDetail, which numbers lines
            // itself.
            Func<SkuQcCategoryDetailEditDTO, sku_qc_category_detail> mapToModel = new Func<SkuQcCategoryDetailEditDTO, sku_qc_category_detail>(
            dto =>
            {
                var model = WmsAutoMapper.Mapper.Map<SkuQcCategoryDetailEditDTO, sku_qc_category_detail>(dto);
                model.ID = Guid.NewGuid().ToString("N");
                AutoFillModelData(model);
                return model;
            }
            );


            try
            {

                var masterDTO = data;
                var detailDTOs = data.Details;

                //质检分类
                var skuQcCategory = repository.Get<sku_qc_category>(s => s.CATEGORY_ID == masterDTO.CATEGORY_ID);

                //存在则修改
                if (skuQcCategory != null)
                {
                    // The existing ID is kept aside and restored after mapping, so the sync DTO
                    // cannot change the row's key.
                    var id = skuQcCategory.ID;

                    WmsAutoMapper.Mapper.Map(masterDTO, skuQcCategory);
                    skuQcCategory.ID = id;
                    AutoFillModelData(skuQcCategory);
                    skuQcCategory.WH_ID = masterDTO.WH_ID;
                    repository.Update(skuQcCategory);
                }
                else
                {
                    // A CATEGORY_ID with no matching row leads to a new category with a new ID.
                    skuQcCategory = WmsAutoMapper.Mapper.Map<sku_qc_category>(masterDTO);
                    skuQcCategory.ID = Guid.NewGuid().ToString("N");
                    AutoFillModelData(skuQcCategory);
                    skuQcCategory.WH_ID = masterDTO.WH_ID;
                    repository.Insert(skuQcCategory);
                }

                //删除细表已有数据
                repository.BatchDelete<sku_qc_category_detail>(s => masterDTO.CATEGORY_ID == s.CATEGORY_ID);

                //循环创建细表
                repository.BatchInsert<sku_qc_category_detail>(detailDTOs.Select(d => mapToModel(d)).ToArray());

                // The master save, the removal of old detail lines and the insert of the new ones
                // are committed by one call at the end.
                unitofWork.Commit();
            }
            catch (Exception ex)
            {
                // On failure the result keeps the CATEGORY_ID in DATA_ID and carries the exception
                // message.
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }
    }
}
