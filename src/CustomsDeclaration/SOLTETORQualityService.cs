/*
 * Manages quality inspection orders and their detail lines. Searches and single lookups go
 * straight to the repository. Create, Edit, CreateDetail and EditDetail each follow the same
 * sequence: validate the DTO, load the stored records into instance fields, check whether they
 * exist, default the status, map the DTO onto an entity, auto-fill it and commit. Init stores the
 * header id and the loaded header, and later steps read them, including the existence checks and
 * the line number lookup. These fields are kept between calls, so an instance holds whatever its
 * last operation loaded.
 */
using FENLARIA.WMS7.Model.Models;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 柔性生产质量检验单service
    /// </summary>
    public partial class SOLTETORQualityService:IYLLYQualityService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;
        private BaseService baseService;
        /// <summary>
        /// Resolved from the work context the first time it is read. Later reads reuse the same
        /// unit of work, and every write path commits through it.
        /// </summary>
        private UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWork => unitOfWork ??= unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
        /// <summary>
        /// Created on first use and then reused for each AutoFillModelData call.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();
        #region 临时参数
        /// <summary>
        /// Set by Init, InitDetail and the create methods, then read by the Check methods and
        /// GetDetailMaxLineId. They are overwritten on every operation.
        /// </summary>
        private tt_soltetor_quality quality;
        private string id;
        private List<tt_soltetor_quality> qualitys;
        private tt_soltetor_quality_detail detail;
        private List<tt_soltetor_quality_detail> details;
        #endregion
        /// <summary>
        /// Only the repository and the work context are stored. The unit of work and the base
        /// service are created lazily, when first needed.
        /// </summary>
        public SOLTETORQualityService(IWmsWorkContext unity, CrudRepositoryBase repo,
            CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }


        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>实体集合</returns>
        public List<tt_soltetor_quality> Search(SearchParameters searchParameters)
        {
            // Returns the single page that searchParameters selects, materialised as a list.
            return repo.GetByPage<tt_soltetor_quality>(searchParameters).ToList();
        }

        public List<tt_soltetor_quality_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_soltetor_quality_detail>(searchParameters).ToList();
        }


        /// <summary>
        /// 获取指定条件的记录
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>记录实体</returns>
        public tt_soltetor_quality Get(string id)
        {
            return repo.GetByID<tt_soltetor_quality>(id);
        }

        public List<tt_soltetor_quality_detail> GetDetails(string id)
        {
            // Matches detail rows on their header QUALITY_ID, not on their own GUID.
            return repo.GetByQuery<tt_soltetor_quality_detail>(n => n.QUALITY_ID == id);
        }

        public tt_soltetor_quality_detail GetDetail(string guid)
        {
            return repo.GetByID<tt_soltetor_quality_detail>(guid);
        }

        #region Create and Edit


        /// <summary>
        /// 获取最大行Id
        /// for create and edit
        /// </summary>
        /// <returns>实体信息</returns>
        private Decimal? GetDetailMaxLineId()
        {
            // Reads the id field, so Init must run first. It sorts this order's details by LINE_ID
            // descending and takes the first value, giving null when the order has no details.
            return repo.GetQueryableByQuery<tt_soltetor_quality_detail>(n => n.QUALITY_ID == id)
                .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }
        private void SetDefault(LYQualityEditDTO quality)
        {
            if (string.IsNullOrEmpty(quality.ORDER_STATUS_SC))
            {
                quality.ORDER_STATUS_SC = "10";
            }
        }
        private void SetDefault(LYQualityDetailEditDTO qualityDetail)
        {
            if (string.IsNullOrEmpty(qualityDetail.ORDER_STATUS_SC))
            {
                // The detail required-check only covers QUALITY_ID, so an empty status here is
                // replaced by "10".
                qualityDetail.ORDER_STATUS_SC = "10";
            }
        }

        /// <summary>
        /// for create and edit
        /// </summary>
        /// <param name="id">检验单ID</param>
        public void Init(string id)
        {
            this.id = id;
            
            // Get yields null when no header has this id. CheckExist and CheckAleadyExist rely on
            // that null.
            this.quality = this.Get(this.id);
        }

        private void InitDetail(string guid)
        {
            this.detail = this.GetDetail(guid);
        }

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="quality">检验单实体</param>
        public void Create(LYQualityEditDTO quality)
        {
            // The id is generated before CheckReqired, because the required-check would otherwise
            // reject a DTO with an empty QUALITY_ID.
            quality = GenerateOrderId(quality);
            this.CheckReqired(quality);
            this.Init(quality.QUALITY_ID);
            // Init has just loaded any header with this id, so a duplicate id throws here before
            // anything is inserted.
            this.CheckAleadyExist();
            SetDefault(quality);

            // Replaces the null loaded header with a new entity built from the DTO.
            this.quality = WmsAutoMapper.Mapper.Map<LYQualityEditDTO, tt_soltetor_quality>(quality);
            this.quality.ConvertNULL(true);
            this.BaseService.AutoFillModelData(this.quality);
            this.UnitOfWork.Insert(this.quality, null);
            this.UnitOfWork.Commit();
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="quality">检验单实体</param>
        public void Edit(LYQualityEditDTO quality)
        {
            this.CheckReqired(quality);//校验必填项
            this.Init(quality.QUALITY_ID);
            this.CheckExist();
            SetDefault(quality);

            // Maps onto the loaded entity instead of a new one, so the DTO's values overwrite the
            // stored record before it is updated and committed.
            WmsAutoMapper.Mapper.Map<LYQualityEditDTO, tt_soltetor_quality>(quality, this.quality);
            this.quality.ConvertNULL(true);
            this.BaseService.AutoFillModelData(this.quality);
            this.repo.Update(this.quality);
            this.UnitOfWork.Commit();
        }


       

        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="qualityDetail">检验明细实体</param>
        public string CreateDetail(LYQualityDetailEditDTO qualityDetail)
        {
            this.CheckReqired(qualityDetail);
            this.Init(qualityDetail.QUALITY_ID);
            SetDefault(qualityDetail);
            // A LINE_ID supplied by the caller is kept. Otherwise the next number after the
            // order's highest line is used.
            qualityDetail.LINE_ID = qualityDetail.LINE_ID ?? this.GenerateDetailMaxLineId();
            // A new GUID is always assigned, replacing any GUID in the DTO. It is returned so the
            // caller can address the new line.
            qualityDetail.GUID = CommonMethod.GenerateGUID();
            this.detail = WmsAutoMapper.Mapper.Map<LYQualityDetailEditDTO, tt_soltetor_quality_detail>(qualityDetail);
            this.BaseService.AutoFillModelData(this.detail);
            this.repo.Insert(this.detail);
            this.UnitOfWork.Commit();
            return detail.GUID;
        }
        private decimal GenerateDetailMaxLineId()
        {
            // For example, if existing lines are 1, 2 and 5, the max is 5 and the new line is 6.
            // An order with no lines gets null, treated as 0, so the first line is 1.
            return (GetDetailMaxLineId() ?? 0) + 1;
        }

        public void EditDetail(LYQualityDetailEditDTO qualityDetail)
        {
            this.CheckReqired(qualityDetail);
            this.Init(qualityDetail.QUALITY_ID);
            // The header must exist before the detail is loaded by GUID. Each failed check throws
            // before any mapping or write.
            this.CheckExist();
            this.InitDetail(qualityDetail.GUID);
            this.CheckDetailExist();
            SetDefault(qualityDetail);

            // As in Edit, the DTO is mapped onto the tracked detail entity, and then it is updated
            // and committed.
            WmsAutoMapper.Mapper.Map<LYQualityDetailEditDTO, tt_soltetor_quality_detail>(qualityDetail, this.detail);
            this.BaseService.AutoFillModelData(this.detail);
            this.repo.Update(this.detail);
            this.UnitOfWork.Commit();
        }
        #endregion
        #region Check
        /// <summary>
        /// 检验是否填写了必填项
        /// </summary>
        /// <param name="quality">检验实体</param>
        private void CheckReqired(LYQualityEditDTO quality)
        {
            // Fields are checked in a fixed order, and the method throws on the first missing one.
            // Only that field is named in the message.
            if (string.IsNullOrEmpty(quality.QUALITY_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("QUALITY_ID")));
            }
            if (string.IsNullOrEmpty(quality.ORDER_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ORDER_TYPE")));
            }
            if (string.IsNullOrEmpty(quality.FACTORY))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("FACTORY")));
            }
            if (string.IsNullOrEmpty(quality.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ORDER_STATUS_SC")));
            }
            if (string.IsNullOrEmpty(quality.QUALITY_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("QUALITY_STATUS_SC")));
            }
            // NOTICE_DATE is nullable, so it is checked for a value rather than for an empty
            // string.
            if (!quality.NOTICE_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("NOTICE_DATE")));
            }
            if (string.IsNullOrEmpty(quality.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SKU_ID")));
            }

        }
        /// <summary>
        /// 检验是否填写了必填项
        /// </summary>
        private void CheckReqired(LYQualityDetailEditDTO qualityDetail)
        {
            if (string.IsNullOrEmpty(qualityDetail.QUALITY_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("QUALITY_ID")));
            }
        }

        /// <summary>
        /// 检验单已经存在
        /// </summary>
        private void CheckAleadyExist()
        {
            // Works only after Init, which sets quality to the stored header or to null.
            if (this.quality != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("QUALITY_ID"), this.id));
            }
        }

        /// <summary>
        /// 检验单不存在
        /// </summary>
        private void CheckExist()
        {
            if (this.quality == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("QUALITY_ID"), this.id));
            }
        }
        /// <summary>
        /// 检验单明细不存在
        /// </summary>
        private void CheckDetailExist()
        {
            if (this.detail == null)
            {
                // The message shows the header id, not the detail GUID that was looked up.
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("QUALITY_ID"), this.id, C.R("GUID")));
            }
        }
        #endregion

        /// <summary>
        /// 没有检验单号时生成
        /// </summary>
        private LYQualityEditDTO GenerateOrderId(LYQualityEditDTO quality)
        {
            // A number is generated only when the caller left QUALITY_ID empty. NextNumGenService
            // is asked for the next "QUALITY" number using the current warehouse config.
            if (string.IsNullOrEmpty(quality.QUALITY_ID))
            {
                quality.QUALITY_ID = unity.Resolve<SCM.WMS7.Service.NextNumGenService>().GenNextNumStr("QUALITY", CommonMethod.GetCurrentWhConfig(unity));
            }
            // The same DTO instance is modified and returned.
            return quality;
        }
    }
}
