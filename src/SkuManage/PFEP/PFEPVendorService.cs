/*
 * Manages pfep_vendor records that attach a VENDOR_ID to a SKU_GID. Create and Edit validate the
 * DTO, fill defaults and confirm the vendor through the CacheParterData cache. Create also rejects
 * a SKU_GID and VENDOR_ID pair that is already stored, and it assigns a fresh GUID key before
 * mapping and inserting. Edit loads the record by PFEP_VENDOR_ID and maps the DTO onto it. Deletes
 * go either by single key or by SKU_GID, and each write ends with unitOfWork.Commit.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;

namespace SCM.WMS7.Service.SkuManage.PFEP
{
    /// <summary>
    /// PFEPVendor服务类
    /// </summary>
    public class PFEPVendorService
    {
        /// <summary>
        /// 供上层调用的数据更新接口 
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// 供上层调用的操作2
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 当前登录用户
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Created per service instance; SetDefault uses it to fill the DTO's common fields.
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService FillService { get; } = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();
        /// <summary>
        /// 合作伙伴缓存处理类
        /// </summary>
        private CacheParterData cacheParterData;

        /// <summary>
        /// 构造方法
        /// </summary>
        public PFEPVendorService(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo=repo;
            this.cacheParterData = cacheParterData;
        }   
        /// <summary>
        /// 通过ID获取PFEPVendor
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>PFEPVendor实体</returns>
        public pfep_vendor Get(string id)
        {
            // Edit uses this lookup to load the row that it updates.
            return repo.GetByID<pfep_vendor>(id);
        }

        /// <summary>
        /// 查询PFEPVendor
        /// </summary>
        /// <param name="search">检索条件</param>
        /// <returns>PFEPVendor实体列表</returns>
        public List<pfep_vendor> Search(SearchParameters search)
        {
            // ToList materializes the selected page, so the caller receives a finished list.
            return repo.GetByPage<pfep_vendor>(search).ToList();
        }

         /// <summary>
        /// 创建PFEPVendor
        /// </summary>
        /// <param name="data">PFEPVendor实体</param>
        public void Create(PFEPVendorEditDTO data)
        {
            // Must come first, because every later step reads members of data.
            CheckExist(data);    
            CheckRequire(data);  
            // Here SetDefault runs before the vendor and duplicate checks; it only changes the
            // DTO, and nothing is written unless the later checks pass.
            SetDefault(data);
            CheckVendorExitst(data.VENDOR_ID);
            // Matches on SKU_GID and VENDOR_ID rather than on the key, so a vendor can be linked
            // once per SKU_GID and still appear under other SKU_GIDs.
            CheckAlreadyExist(data);
            CheckVendorExitst(data.VENDOR_ID);

            // Any PFEP_VENDOR_ID the caller supplied is replaced before mapping, so the new entity
            // carries the generated key.
            data.PFEP_VENDOR_ID = CommonMethod.GenerateGUID();//主键支持自定义
            var rec = WmsAutoMapper.Mapper.Map<PFEPVendorEditDTO, pfep_vendor>(data,new pfep_vendor());
            // Reached only after all checks have passed, so a rejected DTO inserts nothing.
            unitOfWork.Insert<pfep_vendor>(rec);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 检查供应商是否存在
        /// </summary>
        /// <param name="vendorId"></param>
        private void CheckVendorExitst(string vendorId)
        {
            // Existence is judged from the partner cache, not from a direct database query.
            if (cacheParterData.GetVendor(vendorId)==null)
            {
                throw new BusinessException($"供应商:{vendorId}不存在或已删除");
            }
        }

        /// <summary>
        /// 验证PFEP供应商数据是否已经存在
        /// </summary>
        /// <param name="data"></param>
        private void CheckAlreadyExist(PFEPVendorEditDTO data)
        {
            // Any() stops at the first match; e.g. with SKU_GID "G1" already linked to vendor
            // "V1", a second G1/V1 Create throws, while G1/V2 passes.
            var exist = repo.GetQueryableByQuery<pfep_vendor>(a => a.SKU_GID == data.SKU_GID && a.VENDOR_ID == data.VENDOR_ID).Any();
            if (exist)
            {
                throw new BusinessException($"{C.R("供应商重复")}【{data.VENDOR_ID}】");
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="data"></param>
        private void SetDefault(PFEPVendorEditDTO data)
        {
            // The three flags go through StringHelper.ToEmptyConvert, so the entity gets the
            // helper's result for each flag rather than the raw input.
            data.IS_ACTIVE = StringHelper.ToEmptyConvert(data.IS_ACTIVE);
            data.IS_GLOBAL = StringHelper.ToEmptyConvert(data.IS_GLOBAL);
            data.IS_SKIP_QC = StringHelper.ToEmptyConvert(data.IS_SKIP_QC);
            //自动填充公共字段:租户ID|所属公司ID|所属省ID|所属市ID|所属区县ID|所属地址
            FillService.AutoFillModelData(data);
        }

        /// <summary>
        /// 编辑PFEPVendor
        /// </summary>
        /// <param name="data">PFEPVendor实体</param>
        public void Edit(PFEPVendorEditDTO data)
        {
            CheckExist(data);   
            CheckRequire(data);
            SetDefault(data);   
            CheckVendorExitst(data.VENDOR_ID);

            // Loads the row by PFEP_VENDOR_ID, so the DTO must carry the existing key; no
            // duplicate-pair check runs here, and the two-argument Map writes the DTO's values
            // into the loaded entity.
            var rec = Get(data.PFEP_VENDOR_ID);
            WmsAutoMapper.Mapper.Map(data,rec);

            repo.Update<pfep_vendor>(rec);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除PFEPVendor
        /// </summary>
        /// <param name="id">ID</param>
        public void Delete(string id)
        {
            // Wait blocks until the delete task completes, so Commit follows it.
            repo.DeleteByIdAsync<pfep_vendor>(id).Wait();
            unitOfWork.Commit();
        }

        /// <summary>
        /// 按照货主货品删除
        /// </summary>
        /// <param name="skuGid"></param>
        public void DeleteBySkuGid(string skuGid)
        {
            // Removes every row sharing this SKU_GID in one call; if none match, no row is
            // removed.
            repo.BatchDelete<pfep_vendor>(a => a.SKU_GID == skuGid);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 检查所传参数的完整性
        /// </summary>
        /// <param name="data"></param>
        private void CheckRequire(PFEPVendorEditDTO data)
        {
            // Four fields are required and tested in this order, and the first empty one throws; a
            // whitespace-only value passes IsNullOrEmpty.
            if (string.IsNullOrEmpty(data.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + ":" + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new BusinessException(C.R("SKU_ID") + ":" + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(data.SKU_GID))
            {
                throw new BusinessException(C.R("SKU_GID") + ":" + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(data.VENDOR_ID))
            {
                throw new BusinessException(C.R("VENDOR_ID") + ":" + C.R("不能为空"));
            }
        }

        /// <summary>
        /// 检查数据的合法性
        /// </summary>
        /// <param name="data"></param>
        private void CheckExist(PFEPVendorEditDTO data)
        {
            if (data == null)
            {
                throw new BusinessException($"{C.R("参数不能为空")}");
            }
        }

    }
}
