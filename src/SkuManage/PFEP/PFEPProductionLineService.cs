/*
 * Validates, stores, edits and deletes pfep_production_line records, each linking a SKU_GID to a
 * PRODUCTION_LINE_ID. Create and Edit take a PFEPProductionLineEditDTO through the same chain: a
 * null check, required-field checks, a check that the production line exists, and common-field
 * filling by FillService. Create also rejects a repeated SKU_GID and line pair and assigns a new
 * GUID key. The DTO is then mapped onto an entity with WmsAutoMapper, written through unitOfWork
 * or repo, and followed by unitOfWork.Commit. Every check throws BusinessException before any
 * write, so a rejected request stores nothing.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;

namespace SCM.WMS7.Service.SkuManage.PFEP
{
    /// <summary>
    /// PFEPProductionLine服务类
    /// </summary>
    public class PFEPProductionLineService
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
        /// Created once per service instance; only SetDefault uses it, to fill the DTO's common
        /// fields before mapping.
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService FillService { get; } = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();

        /// <summary>
        /// 构造方法
        /// </summary>
        public PFEPProductionLineService(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWork, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo=repo;
        }   
        /// <summary>
        /// 通过ID获取PFEPProductionLine
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>PFEPProductionLine实体</returns>
        public pfep_production_line Get(string id)
        {
            // Edit relies on this lookup to load the row that it then overwrites.
            return repo.GetByID<pfep_production_line>(id);
        }

        /// <summary>
        /// 查询PFEPProductionLine
        /// </summary>
        /// <param name="search">检索条件</param>
        /// <returns>PFEPProductionLine实体列表</returns>
        public List<pfep_production_line> Search(SearchParameters search)
        {
            // ToList materializes the page that the repository selects from the search parameters,
            // so callers get a finished list rather than a deferred query.
            return repo.GetByPage<pfep_production_line>(search).ToList();
        }

         /// <summary>
        /// 创建PFEPProductionLine
        /// </summary>
        /// <param name="data">PFEPProductionLine实体</param>
        public void Create(PFEPProductionLineEditDTO data)
        {
            // Must stay first, because CheckRequire and CheckAlreadyExist read data's members; a
            // null DTO would otherwise fail with NullReferenceException instead of
            // BusinessException.
            CheckExist(data);    
            CheckRequire(data);  
            // Runs before the key is generated because it matches on SKU_GID and
            // PRODUCTION_LINE_ID, not on PFEP_PRODUCTION_LINE_ID; a second Create for the same
            // SKU_GID and line throws even though it would get a different key.
            CheckAlreadyExist(data);
            CheckProductionLineExist(data.PRODUCTION_LINE_ID);
            SetDefault(data);

            // The key is set on the DTO before mapping so that the new entity carries it, and any
            // key the caller put in the DTO is overwritten here.
            data.PFEP_PRODUCTION_LINE_ID = CommonMethod.GenerateGUID();//主键支持自定义
            var rec = WmsAutoMapper.Mapper.Map<PFEPProductionLineEditDTO, pfep_production_line>(data,new pfep_production_line());
            // Insert and Commit are reached only after every check has passed, so a thrown check
            // leaves the database untouched.
            unitOfWork.Insert<pfep_production_line>(rec);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 检查生产线是否存在
        /// </summary>
        /// <param name="productLineId"></param>
        private void CheckProductionLineExist(string productLineId)
        {
            var vendor = repo.GetByID<Model.Models.production_line>(productLineId);
            if (vendor == null)
            {
                throw new BusinessException($"生产线:{productLineId}不存在或已删除");
            }
        }

        /// <summary>
        /// 验证PFEP线边数据是否已经存在
        /// </summary>
        /// <param name="data"></param>
        private void CheckAlreadyExist(PFEPProductionLineEditDTO data)
        {
            // Any() stops at the first matching row; an existing row with the same SKU_GID and
            // PRODUCTION_LINE_ID makes Create throw.
            var exist = repo.GetQueryableByQuery<pfep_production_line>(a => a.SKU_GID == data.SKU_GID && a.PRODUCTION_LINE_ID == data.PRODUCTION_LINE_ID).Any();
            if (exist)
            {
                throw new BusinessException($"{C.R("生产线重复")}【{data.PRODUCTION_LINE_ID}】");
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="data"></param>
        private void SetDefault(PFEPProductionLineEditDTO data)
        {
            //自动填充公共字段:租户ID|所属公司ID|所属省ID|所属市ID|所属区县ID|所属地址
            FillService.AutoFillModelData(data);
        }

        /// <summary>
        /// 编辑PFEPProductionLine
        /// </summary>
        /// <param name="data">PFEPProductionLine实体</param>
        public void Edit(PFEPProductionLineEditDTO data)
        {
            CheckExist(data);    
            CheckRequire(data);  
            SetDefault(data);   
            // Here the line check follows SetDefault, while Create checks before filling; the
            // order only affects the DTO, since nothing is written until the checks pass.
            CheckProductionLineExist(data.PRODUCTION_LINE_ID);

            // Loads the row by PFEP_PRODUCTION_LINE_ID, then the two-argument Map writes the DTO's
            // values into that same rec instead of creating a new entity; no duplicate-pair check
            // runs on this path.
            var rec = Get(data.PFEP_PRODUCTION_LINE_ID);
            WmsAutoMapper.Mapper.Map(data,rec);

            repo.Update<pfep_production_line>(rec);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 删除PFEPProductionLine
        /// </summary>
        /// <param name="id">ID</param>
        public void Delete(string id)
        {
            // Wait blocks until the asynchronous delete finishes, so Commit never runs ahead of
            // it.
            repo.DeleteByIdAsync<pfep_production_line>(id).Wait();
            unitOfWork.Commit();
        }

        /// <summary>
        /// 按照货主货品删除
        /// </summary>
        /// <param name="skuGid"></param>
        public void DeleteBySkuGid(string skuGid)
        {
            // Removes every pfep_production_line row with this SKU_GID in one call, e.g. all lines
            // attached to one owner/SKU; if none match, no row is removed.
            repo.BatchDelete<pfep_production_line>(a => a.SKU_GID == skuGid);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 检查所传参数的完整性
        /// </summary>
        /// <param name="data"></param>
        private void CheckRequire(PFEPProductionLineEditDTO data)
        {
            // Fields are tested in this order and the first empty one throws, so with OWNER_ID and
            // SKU_ID both empty only OWNER_ID is reported; IsNullOrEmpty lets a whitespace-only
            // value through.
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
            if (string.IsNullOrEmpty(data.PRODUCTION_LINE_ID))
            {
                throw new BusinessException(C.R("PRODUCTION_LINE_ID") + ":" + C.R("不能为空"));
            }
        }

        /// <summary>
        /// 检查数据的合法性
        /// </summary>
        /// <param name="data"></param>
        private void CheckExist(PFEPProductionLineEditDTO data)
        {
            if (data == null)
            {
                throw new BusinessException($"{C.R("参数不能为空")}");
            }
        }

    }
}
