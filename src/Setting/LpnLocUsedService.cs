/*
 * Maintains lpn_loc_used records. Search and Get read through the repository, while Create, Edit
 * and Delete validate, map the edit DTO onto the entity and commit through the unit-of-work
 * wrapper. Edit and Delete share state: Init stores the key and the loaded entity in fields, and
 * CheckExist then reads those fields, so Init must run before CheckExist. Create and Edit both
 * require LPN_TYPE_SC and a positive, whole LOC_USED_QTY, and set IS_ACTIVE to "N" when it is
 * empty.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 描述：库位/一维码(LOC_LOCATION/LPN_BAR_CODE)库位使用信息
    /// </summary>
    public partial class LpnLocUsedService : ILpnLocUsedService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public LpnLocUsedService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
        }
        /// <summary>
        /// Falls back to a new wrapper, created on first use, when the injected one is null.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        /// <summary>
        /// Created on first use and then reused by Create and Edit.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();
        private string guid;
        /// <summary>
        /// Set by Init and read by CheckExist, Edit and Delete, so these hold the key and the
        /// entity of the most recent Init.
        /// </summary>
        private lpn_loc_used order;

        ///<summary>
        /// 搜索符合条件的LpnLocUsed
        ///</summary>
        ///<returns></returns>
        public List<lpn_loc_used> Search(SearchParameters searchParameters)
        {
            // Passes an empty extra where string, so only searchParameters filter the rows.
            return repo.GetByPage<lpn_loc_used>(searchParameters, "", false).ToList();
        }

        /// <summary>
        ///  指定主键查询lpn_loc_used
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public lpn_loc_used Get(string guid)
        {
            return this.repo.GetByID<lpn_loc_used>(guid);
        }

        #region Add

        private void SetDefault(LpnLocUsedEditDTO order)
        {
            // Only IS_ACTIVE gets a default: "N" when it is null or empty, while a given value is
            // kept. ConvertNULL then runs over the whole DTO.
            if (string.IsNullOrEmpty(order.IS_ACTIVE))
            {
                order.IS_ACTIVE = "N";
            }
            CommonMethod.ConvertNULL(order, true);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="guid"></param>
        public void Init(string guid)
        {
            this.guid = guid;
            this.order = Get(guid);
        }
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="orderDTO"></param>
        public void Create(LpnLocUsedEditDTO orderDTO)
        {
            // 必输检查
            CheckReqired(orderDTO);
            // 校验卷绕数量数据类型
            CheckLocUsedQtyDigit(orderDTO);

            // 数据创建
            orderDTO.GUID = this.GenerateId();
            SetDefault(orderDTO);
            // A new entity is mapped from the DTO after the GUID and defaults are set, so both are
            // carried into the insert. A failed check above throws before anything is inserted.
            order = WmsAutoMapper.Mapper.Map<LpnLocUsedEditDTO, lpn_loc_used>(orderDTO);
            BaseService.AutoFillModelData((object)order);
            UnitofWorkWrap.Insert<lpn_loc_used>(order);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 生成GUID
        /// </summary>
        /// <returns></returns>
        private string GenerateId()
        {
            return CommonMethod.GenerateGUID();
        }
        #endregion

        #region Edit
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="orderDTO"></param>
        public void Edit(LpnLocUsedEditDTO orderDTO)
        {
            // 必输检查
            CheckReqired(orderDTO);
            // 校验卷绕数量数据类型
            CheckLocUsedQtyDigit(orderDTO);
            // 根据Key值查询实体
            this.Init(orderDTO.GUID);
            // 数据检查
            CheckExist();
            SetDefault(orderDTO);
            // Maps onto the entity loaded by Init rather than onto a new one, so the stored row
            // with the DTO's GUID is changed. CheckExist has already thrown if no row had that
            // GUID.
            WmsAutoMapper.Mapper.Map<LpnLocUsedEditDTO, lpn_loc_used>(orderDTO, order);
            BaseService.AutoFillModelData((object)order);
            // The change is handed to repo.Update, while the commit goes through UnitofWorkWrap.
            repo.Update<lpn_loc_used>(order);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region Delete
        /// <summary>
        /// 删除 
        /// </summary>
        /// <param name="guid"></param>
        public void Delete(string guid)
        {
            // 根据Key值查询实体
            this.Init(guid);
            // 数据检查
            CheckExist();
            // Deletes the entity loaded by Init; an unknown GUID has already thrown in CheckExist.
            UnitofWorkWrap.Delete(order);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region Private

        /// <summary>
        /// 必输验证
        /// </summary>
        /// <param name="orderDTO"></param>
        private void CheckReqired(LpnLocUsedEditDTO orderDTO)
        {
            // LPN类型
            if (string.IsNullOrEmpty(orderDTO.LPN_TYPE_SC))
            {
                // Both required-field messages use the same resource text, filled with the
                // localized name of the missing field.
                throw new BusinessException(C.R("CustomsDeclaration_000260").FormatStr(C.R("LPN_TYPE_SC")));
            }
            // 卷绕数量
            if (!orderDTO.LOC_USED_QTY.HasValue)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000260").FormatStr(C.R("LOC_USED_QTY")));
            }
        }
        /// <summary>
        /// 校验卷绕数量数据类型
        /// </summary>
        /// <param name="orderDTO"></param>
        private void CheckLocUsedQtyDigit(LpnLocUsedEditDTO orderDTO)
        {
            // 卷绕数量 有数值 且 大于0
            if (orderDTO.LOC_USED_QTY.Value <= 0)
            {
                // Thrown for a quantity of 0 or less. The check reads .Value without a null test
                // and relies on CheckReqired having run first.
                throw new BusinessException(C.R("LpnLocUsedService_00001").FormatStr(C.R("LOC_USED_QTY")));
            }
            // Only whole numbers pass: 2.5 floors to 2, which differs, so it throws, while 3
            // floors to 3 and passes.
            if (orderDTO.LOC_USED_QTY.Value != System.Math.Floor(orderDTO.LOC_USED_QTY.Value))
            {
                throw new BusinessException(C.R("LpnLocUsedService_00002").FormatStr(C.R("LOC_USED_QTY")));
            }
        }

        /// <summary>
        /// 校验数据存在
        /// </summary>
        private void CheckExist()
        {
            // When Init found no entity, this throws with the GUID in the message, which stops
            // Edit or Delete before any change.
            if (this.order == null)
                throw new BusinessException(C.R("MaintenanceOrderService_00003").FormatStr(C.R("GUID"), this.guid));
        }

        #endregion

    }
}
