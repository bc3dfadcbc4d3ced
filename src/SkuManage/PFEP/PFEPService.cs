/*
 * Creates, edits, reads and deletes pfep header records keyed by SKU_GID. Create validates the
 * DTO, confirms through the CacheOwnerInfo cache that the owner's SKU exists, and fills defaults.
 * It then derives SKU_GID from OWNER_ID and SKU_ID and uses that value both for the duplicate
 * check and as the inserted record's key. Edit runs the same validation and defaults, loads the
 * existing record by the SKU_GID the caller supplies, and maps the DTO onto it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.SkuManage.PFEP;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.SkuManage.PFEP
{
    /// <summary>
    /// PFEP服务类
    /// </summary>
    public class PFEPService
    {
        /// <summary>
        /// 供上层调用的数据更新接口 
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// 供上层调用的数据查询接口
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 当前登录用户
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// 静态数据缓存处理
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Instance-level BaseService whose AutoFillModelData fills the DTO's common fields inside
        /// SetDefault.
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService FillService { get; } = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();

        /// <summary>
        /// 构造方法
        /// </summary>
        public PFEPService(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo, CacheOwnerInfo ownerInfo)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.ownerInfo = ownerInfo;
        }

        /// <summary>
        /// 通过ID获取PFEP
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>PFEP实体</returns>
        public pfep Get(string id)
        {
            // Create and Edit both pass SKU_GID here, so SKU_GID serves as the key for pfep rows.
            return repo.GetByID<pfep>(id);
        }

        /// <summary>
        /// 查询PFEP
        /// </summary>
        /// <param name="search">检索条件</param>
        /// <returns>PFEP实体列表</returns>
        public List<pfep> Search(SearchParameters search)
        {
            return repo.GetByPage<pfep>(search).ToList();
        }

        /// <summary>
        /// 创建PFEP
        /// </summary>
        /// <param name="data">PFEP实体</param>
        public void Create(PFEPEditDTO data)
        {
            CheckExist(data);
            CheckRequire(data);
            // Must precede SetDefault, which dereferences the cached SKU; a missing SKU throws
            // BusinessException here instead of NullReferenceException there.
            CheckSkuExist(data.OWNER_ID, data.SKU_ID);
            SetDefault(data);
            // Derived from OWNER_ID and SKU_ID after CheckRequire has ensured both are non-empty,
            // and it must be set before CheckAlreadyExist, which looks this key up.
            data.SKU_GID = CommonMethod.GenerateUniqueKey<PFEPEditDTO>(data, new string[] { "OWNER_ID", "SKU_ID" });
            CheckAlreadyExist(data);//已经存在不允许重复新增

            // Mapping follows the setting of SKU_GID, SKU_NAME and the flags, so the new entity
            // receives those values.
            var rec = WmsAutoMapper.Mapper.Map<PFEPEditDTO, pfep>(data, new pfep());
            unitOfWork.Insert<pfep>(rec);
            unitOfWork.Commit();
        }   

        /// <summary>
        /// 验证SKU是否存在
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        private void CheckSkuExist(string ownerId, string skuId)
        {
            // Existence is judged by what the owner cache returns, not by a direct database query.
            if (ownerInfo.GetSku(ownerId, skuId) == null)
            {
                throw new BusinessException($"货主:{ownerId},货品{skuId}不存在或已删除");
            }
        }


        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="data"></param>
        private void SetDefault(PFEPEditDTO data)
        {
            // Non-null at this point because both callers run CheckSkuExist first with the same
            // OWNER_ID and SKU_ID.
            var sku = ownerInfo.GetSku(data.OWNER_ID, data.SKU_ID);
            //货品名称为空如果给默认从货品里面面获取
            if (string.IsNullOrEmpty(data.SKU_NAME))
            {
                // Only an empty or null name is replaced; e.g. "" becomes the cached SKU's
                // SKU_NAME, while a supplied "Bolt" stays "Bolt".
                data.SKU_NAME = sku.SKU_NAME;
            }

            // Both outsourcing flags pass through StringHelper.ToEmptyConvert before mapping, so
            // the stored values are what that helper returns for each input.
            data.IS_OUTSOURCING = StringHelper.ToEmptyConvert(data.IS_OUTSOURCING);
            data.IS_OUTSOURCING_TRANSFER = StringHelper.ToEmptyConvert(data.IS_OUTSOURCING_TRANSFER);


            //自动填充公共字段:租户ID|所属公司ID|所属省ID|所属市ID|所属区县ID|所属地址
            FillService.AutoFillModelData(data);
        }

        /// <summary>
        /// 检查数据的合法性
        /// </summary>
        /// <param name="data"></param>
        private void CheckExist(PFEPEditDTO data)
        {
            if (data == null)
            {
                throw new BusinessException($"{C.R("参数不能为空")}");
            }
        }

        /// <summary>
        /// 验证数据是否已经存在
        /// </summary>
        /// <param name="data"></param>
        private void CheckAlreadyExist(PFEPEditDTO data)
        {
            // A null lookup means the key is free and Create continues; any found record makes it
            // throw.
            if (Get(data.SKU_GID) == null)
            {
                return;
            }
            throw new BusinessException($"【{C.R("货主|货品")}】：{data.SKU_GID}{C.R("已存在不能再次新建")}");
        }

        /// <summary>
        /// 编辑PFEP
        /// </summary>
        /// <param name="data">PFEP实体</param>
        public void Edit(PFEPEditDTO data)
        {
            CheckExist(data);
            CheckRequire(data);
            // As in Create, this checks that the SKU exists before SetDefault reads it.
            CheckSkuExist(data.OWNER_ID, data.SKU_ID);
            SetDefault(data);

            // Edit does not regenerate SKU_GID, so the caller must supply the key of the existing
            // record; the two-argument Map then writes the DTO's values into the loaded entity.
            var rec = Get(data.SKU_GID);
            WmsAutoMapper.Mapper.Map(data, rec);

            repo.Update<pfep>(rec);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除PFEP
        /// </summary>
        /// <param name="id">ID</param>
        public void Delete(string id)
        {
            // Wait blocks on the delete task so that Commit follows the completed delete.
            repo.DeleteByIdAsync<pfep>(id).Wait();
            unitOfWork.Commit();
        }


        /// <summary>
        /// 检查所传参数的完整性
        /// </summary>
        /// <param name="data"></param>
        private void CheckRequire(PFEPEditDTO data)
        {
            // Only OWNER_ID and SKU_ID are required here; they are tested in order and the first
            // empty one throws.
            if (string.IsNullOrEmpty(data.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + ":" + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new BusinessException(C.R("SKU_ID") + ":" + C.R("不能为空"));
            }
        }
    }
}
