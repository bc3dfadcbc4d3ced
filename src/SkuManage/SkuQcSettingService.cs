/*
 * Manages per-owner, per-SKU quality-check settings (sku_qc_setting rows) and their detail lines.
 * The detail lines are stored in the sku_qc_category_detail table and are linked to a setting
 * through the OWNER_ID and SKU_ID pair, not through the setting's ID. The repository's
 * asynchronous calls are blocked on with .Result or .Wait(), so every method runs synchronously.
 * Save sends a DTO to Create or Update depending on whether it has an ID. Detail lines are
 * numbered within an owner and SKU, and the batch save replaces lines by LINE_ID before inserting
 * fresh ones.
 */
using AutoMapper;
using FluentFTP;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebWork;
using Quantum.FrameWorkCore;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using MySqlConnector;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.SkuManage
{
    /// <summary>
    /// 货品质检设置服务
    /// </summary>
    public class SkuQcSettingService : BaseService, ISkuQcSettingService
    {
        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;

        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public SkuQcSettingService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase repo)
        {
            (_unity, _unitofWork, _repo) = (unity, unitofWork, repo);
        }

        /// <summary>
        /// 查询货品质检设置
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<SkuQcSettingQueryDTO> Search(SearchParameters searchParameters)
        {
            // Blocks on the async paged query and maps the loaded rows; paging and filters come
            // from searchParameters.
            return WmsAutoMapper.Mapper.Map<List<sku_qc_setting>, List<SkuQcSettingQueryDTO>>(_repo.GetByPageAsync<sku_qc_setting>(searchParameters).Result.ToList());
        }

        /// <summary>
        /// 获取货品质检设置
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SkuQcSettingEditDTO Get(string id)
        {
            // The key is passed as a one-element object array to GetByIDAsync.
            return WmsAutoMapper.Mapper.Map<sku_qc_setting, SkuQcSettingEditDTO>(_repo.GetByIDAsync<sku_qc_setting>(new object[] { id }).Result);
        }

        /// <summary>
        /// 保存货品质检设置
        /// </summary>
        /// <param name="skuQcSettingEditDTO"></param>
        /// <returns></returns>
        public SkuQcSettingEditDTO Save(SkuQcSettingEditDTO skuQcSettingEditDTO)
        {
            // Only a null or empty ID leads to Create; an ID of spaces goes to Update.
            if (string.IsNullOrEmpty(skuQcSettingEditDTO.ID))
            {
                return Create(skuQcSettingEditDTO);
            }
            return Update(skuQcSettingEditDTO);
        }
        /// <summary>
        /// 删除货品质检设置
        /// </summary>
        /// <param name="ids"></param>
        public void Delete(List<string> ids)
        {
            // OWNER_ID and SKU_ID values are read before the settings are deleted, because the detail
            // lines are linked by them and cannot be found once the settings are gone.
            var skuids = _repo.GetQueryableByQuery<sku_qc_setting>(x => ids.Contains(x.ID)).Select(x => new { x.OWNER_ID, x.SKU_ID }).ToList();
            // Detail lines are matched by both OWNER_ID and SKU_ID, so only the lines of the
            // deleted settings' owners are removed.
            foreach (var s in skuids)
            {
                _repo.BatchDelete<sku_qc_category_detail>(x => x.OWNER_ID == s.OWNER_ID && x.SKU_ID == s.SKU_ID);
            }
            // The settings are deleted after their detail lines, and one Commit stores both. An
            // empty ids list matches nothing, but Commit still runs.
            _repo.BatchDelete<sku_qc_setting>(x => ids.Contains(x.ID));
            _unitofWork.Commit();

        }

        private SkuQcSettingEditDTO Create(SkuQcSettingEditDTO input)
        {
            // A setting is unique per OWNER_ID and SKU_ID pair, so the same SKU may have a setting
            // under another owner. The BusinessException is not caught here and reaches the
            // caller.
            if (_repo.GetAsync<sku_qc_setting>(x => x.OWNER_ID == input.OWNER_ID && x.SKU_ID == input.SKU_ID).Result != null)
            {
                throw new BusinessException(C.R("货品"+ input.SKU_ID + "已存在在质检分类"));
            }


            sku_qc_setting model = WmsAutoMapper.Mapper.Map<SkuQcSettingEditDTO, sku_qc_setting>(input);
            // The new row gets a dash-free GUID key, which the returned DTO carries back to the
            // caller.
            model.ID = Guid.NewGuid().ToString("N");
            AutoFillModelData(model);
            Common.CommonMethod.ConvertNULL(model, true);
            (_repo.InsertAsync<sku_qc_setting>(model)).Wait();
            _unitofWork.Commit();
            
            return WmsAutoMapper.Mapper.Map<sku_qc_setting, SkuQcSettingEditDTO>(model);
        }

        /// <summary>
        /// 更新方法
        /// </summary>
        /// <param name="input"></param>
        private SkuQcSettingEditDTO Update(SkuQcSettingEditDTO input)
        {
            sku_qc_setting model = _repo.GetByIDAsync<sku_qc_setting>(new object[] { input.ID }).Result;
            // Maps the DTO onto the loaded row in place, so mapped fields are overwritten before
            // the row is updated and committed.
            WmsAutoMapper.Mapper.Map<SkuQcSettingEditDTO, sku_qc_setting>(input, model);
            AutoFillModelData(model);
            Common.CommonMethod.ConvertNULL(model, true);
            _repo.Update(model);
            _unitofWork.Commit();
            return WmsAutoMapper.Mapper.Map<sku_qc_setting, SkuQcSettingEditDTO>(model);
        }





        /// <summary>
        /// 查询货品质检设置明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<SkuQcSettingDetailQueryDTO> SearchDetail(SearchParameters searchParameters)
        {
            // These detail lines come from the same sku_qc_category_detail table that
            // SkuQcCategoryService edits per category.
            return WmsAutoMapper.Mapper.Map<List<sku_qc_category_detail>, List<SkuQcSettingDetailQueryDTO>>(_repo.GetByPageAsync<sku_qc_category_detail>(searchParameters).Result.ToList());
        }

        /// <summary>
        /// 获取货品质检设置明细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SkuQcSettingDetailEditDTO GetDetail(string id)
        {
            return WmsAutoMapper.Mapper.Map<sku_qc_category_detail, SkuQcSettingDetailEditDTO>(_repo.GetByIDAsync<sku_qc_category_detail>(new object[] { id }).Result);
        }

        /// <summary>
        /// 保存货品质检设置明细
        /// </summary>
        /// <param name="skuQcSettingDetailEditDTO"></param>
        /// <returns></returns>
        public SkuQcSettingDetailEditDTO SvaeDetail(SkuQcSettingDetailEditDTO skuQcSettingDetailEditDTO)
        {
            sku_qc_category_detail skuDetail = new sku_qc_category_detail();
            // q is an unexecuted query over the lines of this owner and SKU. The insert path runs
            // it for numbering and the edit path runs it to find the row, each with its own round
            // trip.
            var q = _repo.GetQueryableByQuery<sku_qc_category_detail>(x => x.OWNER_ID == skuQcSettingDetailEditDTO.OWNER_ID && x.SKU_ID == skuQcSettingDetailEditDTO.SKU_ID);
            if (string.IsNullOrEmpty(skuQcSettingDetailEditDTO.ID))
            {
                WmsAutoMapper.Mapper.Map(skuQcSettingDetailEditDTO, skuDetail);
                skuDetail.ID = Guid.NewGuid().ToString("N");
                skuDetail.LINE_ID = q.Count() > 0 ? q.Max(x => x.LINE_ID) + 1 : 1;
                AutoFillModelData(skuDetail);
                Common.CommonMethod.ConvertNULL(skuDetail, true);
                _repo.InsertAsync(skuDetail).Wait();
            }
            else
            {
                // The edited row must match the DTO's owner and SKU as well as its ID, because the
                // lookup runs inside q.
                skuDetail = q.FirstOrDefault(x => x.ID == skuQcSettingDetailEditDTO.ID);
                WmsAutoMapper.Mapper.Map(skuQcSettingDetailEditDTO, skuDetail);
                AutoFillModelData(skuDetail);
                Common.CommonMethod.ConvertNULL(skuDetail, true);
                _repo.Update(skuDetail);
            }

            _unitofWork.Commit();
            var skuQcSettingDetailEdit = WmsAutoMapper.Mapper.Map<sku_qc_category_detail, SkuQcSettingDetailEditDTO>(skuDetail);
            // The response's PARENT_ID is the one sent, if any. Otherwise it is the ID of the
            // setting with the same OWNER_ID and SKU_ID, which ties the returned line back to its
            // setting.
            if (!string.IsNullOrEmpty(skuQcSettingDetailEditDTO.PARENT_ID))
            {
                skuQcSettingDetailEdit.PARENT_ID = skuQcSettingDetailEditDTO.PARENT_ID;
            }
            else
            {
                var skuQcSetting = _repo.GetAsync<sku_qc_setting>(x => x.OWNER_ID == skuDetail.OWNER_ID && x.SKU_ID == skuDetail.SKU_ID).Result;
                skuQcSettingDetailEdit.PARENT_ID = skuQcSetting.ID;
            }
            return skuQcSettingDetailEdit;
        }

        /// <summary>
        /// 删除货品质检设置明细
        /// </summary>
        /// <param name="ids"></param>
        public void DetailDetail(List<string> ids)
        {
            // Removes detail lines by their own IDs only; the parent settings are left untouched.
            _repo.BatchDelete<sku_qc_category_detail>(x => ids.Contains(x.ID));
            _unitofWork.Commit();

        }

        /// <summary>
        /// 批量保存
        /// </summary>
        /// <param name="skuQcSettingDetails">skuQcSettingDetails</param>
        public void SaveDetails(List<SkuQcSettingDetailEditDTO> skuQcSettingDetails)
        {
            // The whole batch is treated as belonging to the first item's owner and SKU. An empty
            // list makes FirstOrDefault return null, so this line throws a NullReferenceException.
            var ownerId = skuQcSettingDetails.FirstOrDefault().OWNER_ID;
            var skuId = skuQcSettingDetails.FirstOrDefault().SKU_ID;
            var lineIds = skuQcSettingDetails.Select(x => x.LINE_ID).ToList();
            // Lines whose LINE_ID matches an incoming one are deleted and then re-added below
            // under new numbers. Committing here stores the deletion before the numbering query
            // runs.
            _repo.BatchDelete<sku_qc_category_detail>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId && lineIds.Contains(x.LINE_ID));
            _unitofWork.Commit();
            var q = _repo.GetQueryableByQuery<sku_qc_category_detail>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuId);
            var lineId = q.Count() > 0 ? q.Max(x => x.LINE_ID) + 1 : 1;
            var models = new List<sku_qc_category_detail>();
            foreach (var skuQcSettingDetailEditDTO in skuQcSettingDetails)
            {
                var skuDetail = new sku_qc_category_detail();
                WmsAutoMapper.Mapper.Map(skuQcSettingDetailEditDTO, skuDetail);
                skuDetail.ID = Guid.NewGuid().ToString("N");
                // The post-increment gives each incoming item the next number in list order.
                skuDetail.LINE_ID = lineId++;
                AutoFillModelData(skuDetail);
                Common.CommonMethod.ConvertNULL(skuDetail, true);
                models.Add(skuDetail);
            }
            // All new lines are inserted in one batch and stored by a second Commit, separate from
            // the deletion's.
            _repo.BatchInsert(models.ToArray());
            _unitofWork.Commit();
        }
    }
}
