/*
 * Manages sku_extend records with create, edit, delete and batch operations over a repository and
 * a unit of work. Writes check that SKU_ID and OWNER_ID are present, fill defaults through
 * ConvertNULL and AutoFillModelData, and map the edit DTO onto the entity with WmsAutoMapper. They
 * then stage the change and call Commit once. Edit and Delete load their target into the shared
 * data field through Init, then CheckExist throws a BusinessException if that lookup gave null, so
 * Init must run before CheckExist.
 */
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;

namespace SCM.WMS7.Service.SkuManage
{
    public class SkuExtendService
    {
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private readonly CrudRepositoryBase repo;

        private readonly BaseService baseService;

        /// <summary>
        /// Set by Init and read by Edit and Delete after CheckExist; each of those calls overwrites
        /// it.
        /// </summary>
        private sku_extend data;

        public SkuExtendService(UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, BaseService service)
        {
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.baseService = service;
        }

        private void Init(string guId)
        {
            this.data = this.repo.GetByID<sku_extend>(new object[]
                {
                    guId
                });
        }

        public List<sku_extend> Search(SearchParameters search, bool isNoTracking = false)
        {
            return this.repo.GetByPage<sku_extend>(search, "", isNoTracking).ToList();
        }


        /// <summary>
        /// 根据sku查询SkuExtend
        /// </summary>
        /// <param name="skuId">sku</param>
        /// <returns >SKU扩展信息实体类</returns>
        public List<sku_extend> SearchSkuExtends(string skuId, string ownerId)
        {
            // Takes skuId before ownerId, the reverse of DeleteAll's parameter order; both keys
            // must match.
            return this.repo.GetByQuery<sku_extend>((sku_extend s) => s.SKU_ID == skuId && s.OWNER_ID == ownerId, true, false).ToList();
        }

        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="guId"></param>
        /// <returns></returns>
        public sku_extend Get(string guId)
        {
            return this.repo.GetByID<sku_extend>(new object[] { guId });
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="data"></param>
        public void Create(SkuExtendEditDTO data)
        {
            // Validation runs before defaults are filled, so a missing SKU_ID or OWNER_ID throws
            // before anything is mapped or staged.
            this.CheckRequire(data);
            this.SetDefault(data);
            var m = WmsAutoMapper.Mapper.Map<SkuExtendEditDTO, sku_extend>(data, new sku_extend());
            // The key is set after mapping, so any GUID on the DTO is replaced by a new
            // 32-character hex string with no hyphens ("N" format).
            m.GUID = System.Guid.NewGuid().ToString("N");
            unitOfWork.Insert(m);
            unitOfWork.Commit();
        }

        private void SetDefault(SkuExtendEditDTO data)
        {
            data.ConvertNULL();
            baseService.AutoFillModelData(data);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="data"></param>
        public void Edit(SkuExtendEditDTO data)
        {
            // The key is checked first so Init is never called with an empty GUID.
            this.CheckRequire(data.GUID, C.R("主键ID不能为空"));
            this.CheckRequire(data);
            this.Init(data.GUID);
            this.CheckExist();
            this.SetDefault(data);
            // Maps the DTO onto the instance loaded by Init instead of onto a new object, then
            // saves that instance.
            var m = WmsAutoMapper.Mapper.Map<SkuExtendEditDTO, sku_extend>(data, this.data);
            this.repo.Update<sku_extend>(m);
            this.unitOfWork.Commit();
        }

        private void CheckExist()
        {
            if (this.data == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guId"></param>
        public void Delete(string guId)
        {
            this.Init(guId);
            this.CheckExist();
            unitOfWork.Delete(this.data);
            unitOfWork.Commit();
        }

        public void DeleteAll(string ownerId, string skuId)
        {
            this.CheckRequire(ownerId, C.R("OWNER_ID不能为空"));
            this.CheckRequire(skuId, C.R("SKU_ID不能为空"));
            // Arguments are passed as skuId then ownerId to match SearchSkuExtends; when no rows
            // match, Commit still runs with nothing staged.
            SearchSkuExtends(skuId, ownerId).ForEach(f =>
                    unitOfWork.Delete(f));
            unitOfWork.Commit();
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="skuIdInfos"></param> 
        public void BatchDelete(List<SkuIdInfo> skuIdInfos)
        {
            // Builds the filter from the SkuIdInfo list; Commit runs only when at least one row
            // matched.
            var queryModel = skuIdInfos.BuildSkuIdInfoQueryModel();
            List<sku_extend> toDelete = repo.GetQueryableByQuery<sku_extend>().Where(queryModel).ToList();
            if (!toDelete.IsEmpty())
            {
                this.unitOfWork.Delete(toDelete);
                this.unitOfWork.Commit();
            }
        }

        public void BatchSave(List<SkuExtendEditDTO> datas)
        {
            // Every DTO is checked before any mapping, so one item with a missing key aborts the
            // whole batch and nothing is inserted.
            this.CheckRequire(datas);
            var models = WmsAutoMapper.Mapper.Map<List<SkuExtendEditDTO>, List<sku_extend>>(datas, new List<sku_extend>());
            models.ForEach(m =>
            {
                m.GUID = System.Guid.NewGuid().ToString("N");
                // Unlike Create, defaults are filled on the mapped entities, after mapping, rather
                // than on the DTOs.
                m.ConvertNULL();
                baseService.AutoFillModelData(m);
            });
            unitOfWork.Insert(models);
            unitOfWork.Commit();
        }

        private void CheckRequire(string val, string errMsg)
        {
            if (val.IsEmpty())
            {
                // A null message becomes an empty one, so the exception always carries a string.
                throw new BusinessException(errMsg ?? "");
            }
        }

        private void CheckRequire(SkuExtendEditDTO data)
        {
            string format = C.R("不能为空");
            // SKU_ID is checked before OWNER_ID, so when both are missing only SKU_ID is reported.
            if (data.SKU_ID.IsEmpty())
            {
                throw new BusinessException(C.R("SKU_ID") + ":" + format);
            }
            if (data.OWNER_ID.IsEmpty())
            {
                throw new BusinessException(C.R("OWNER_ID") + ":" + format);
            }
        }

        private void CheckRequire(List<SkuExtendEditDTO> datas)
        {
            string format = C.R("不能为空");
            // The list check tests OWNER_ID first, the reverse of the single-item check, and
            // reports only the first key missing from any item.
            if (datas.Any(x => x.OWNER_ID.IsEmpty()))
            {
                throw new BusinessException(C.R("OWNER_ID") + ":" + format);
            }
            if (datas.Any(x => x.SKU_ID.IsEmpty()))
            {
                throw new BusinessException(C.R("SKU_ID") + ":" + format);
            }
        }
    }
}
