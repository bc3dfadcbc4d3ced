/*
 * Manages quality-inspection headers and their detail lines: paged searches, lookups by id, and
 * create and edit operations for both. The write methods share instance state. Init stores the id
 * and loads the header into the quality field, and the existence checks and line-number lookup
 * read those fields, so Init must run before them. Each write validates the DTO, maps it onto an
 * entity with WmsAutoMapper, fills model data through BaseService, stages the change, and commits
 * through the lazily resolved unit of work. Failed checks throw BusinessException before anything
 * is staged.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
   public partial class DALBEDEXQualityService : IYLYNQualityService
    {
        /// <summary>
        /// Resolves the unit of work and the number generator on demand.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Serves every read, Update in both edit paths, and Insert of detail lines; header inserts
        /// go through UnitOfWork instead.
        /// </summary>
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        // The request's own wrap, so a caller that holds its commits back (ProhibitCommit) holds these too.
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        private BaseService baseService;
        /// <summary>
        /// Created on first use, so the constructor never builds it.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Header loaded by Init, or null when no row has that id; Create then replaces it with the
        /// newly mapped entity.
        /// </summary>
        tt_dalbedex_quality quality;
        /// <summary>
        /// Id last passed to Init, kept so error messages can show it even when the header was not
        /// found.
        /// </summary>
        private string id;
        List<tt_dalbedex_quality> qualitys;
        /// <summary>
        /// Detail loaded by InitDetail in EditDetail, or built from the DTO in CreateDetail.
        /// </summary>
        tt_dalbedex_quality_detail detail;
        List<tt_dalbedex_quality_detail> details;


        /// <summary>
        /// Stores only repo and unity; the unit of work and BaseService are obtained later, on
        /// first access.
        /// </summary>
        public DALBEDEXQualityService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <returns></returns>
        public List<tt_dalbedex_quality> Search(SearchParameters searchParameters)
        {
            // Materializes the requested page into a list.
            return repo.GetByPage<tt_dalbedex_quality>(searchParameters).ToList();
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <returns></returns>
        public List<tt_dalbedex_quality_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_dalbedex_quality_detail>(searchParameters).ToList();
        }
        /// <summary>
        /// 取值
        /// </summary>
        /// <returns></returns>
        public tt_dalbedex_quality Get(string id)
        {
            return repo.GetByID<tt_dalbedex_quality>(id);
        }
        /// <summary>
        /// 取值
        /// </summary>
        /// <returns></returns>
        public List<tt_dalbedex_quality_detail> GetDetails(string id)
        {
            // Matches all lines whose QUALITY_ID equals id; returns an empty list when the header
            // has none.
            return repo.GetByQuery<tt_dalbedex_quality_detail>(n => n.QUALITY_ID == id, true).ToList();
        }
        /// <summary>
        /// 取值
        /// </summary>
        /// <returns></returns>
        public tt_dalbedex_quality_detail GetDetail(string guid)
        {
            return repo.GetByID<tt_dalbedex_quality_detail>(guid);
        }
        private decimal? GetDetailMaxLineId()
        {
            // Reads QUALITY_ID from the quality field, so Init must have loaded the header. When
            // the header has no lines, FirstOrDefault yields null.
            return repo.GetQueryableByQuery<tt_dalbedex_quality_detail>(n => n.QUALITY_ID == quality.QUALITY_ID).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }
        /// <summary>
        /// 参数默认赋值
        /// </summary>
        /// <param name="quality"></param>
        private void SetDefault(DTO.Edit.QualityEditDTO quality)
        {
            // Only a null or empty status is replaced; a supplied value is kept.
            if (string.IsNullOrEmpty(quality.ORDER_STATUS_SC))
            {
                quality.ORDER_STATUS_SC = "10";
            }
        }
        /// <summary>
        /// 参数默认赋值
        /// </summary>
        /// <param name="qualityDetail"></param>
        private void SetDefault(DTO.Edit.QualityDetailEditDTO qualityDetail)
        {
            if (string.IsNullOrEmpty(qualityDetail.ORDER_STATUS_SC))
            {
                qualityDetail.ORDER_STATUS_SC = "10";
            }
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        public void Init(string id)
        {
            this.id = id;
            // Null here is not an error by itself; Create and Edit decide by calling
            // CheckAleadyExist or CheckExist.
            this.quality = Get(id);
        }
        private void InitDetail(string guid)
        {
            this.detail = GetDetail(guid);
        }
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="quality"></param>
        public void Create(DTO.Edit.QualityEditDTO quality)
        {
            // The id must be generated before CheckReqired, otherwise a blank QUALITY_ID would be
            // rejected instead of numbered.
            quality = GenerateOrderId(quality);
            CheckReqired(quality);
            Init(quality.QUALITY_ID);
            // Init has just looked the id up, so a non-null header means the id is already taken.
            CheckAleadyExist();
            SetDefault(quality);
            // Builds a fresh entity from the DTO and overwrites the quality field, which was null
            // after the duplicate check.
            this.quality = WmsAutoMapper.Mapper.Map<DTO.Edit.QualityEditDTO, tt_dalbedex_quality>(quality);
            CommonMethod.ConvertNULL(this.quality);
            BaseService.AutoFillModelData(this.quality);
            UnitOfWork.Insert(this.quality);
            // Insert only stages the row; Commit writes it.
            UnitOfWork.Commit();
        }
        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="quality"></param>
        public void Edit(DTO.Edit.QualityEditDTO quality)
        {
            CheckReqired(quality);
            Init(quality.QUALITY_ID);
            // Edit requires an existing header, the reverse of Create.
            CheckExist();
            SetDefault(quality);
            // The overload with a destination maps into the entity Init loaded, so repo.Update
            // receives that same instance.
            WmsAutoMapper.Mapper.Map<DTO.Edit.QualityEditDTO, tt_dalbedex_quality>(quality, this.quality);
            CommonMethod.ConvertNULL(this.quality);
            BaseService.AutoFillModelData(this.quality);
            repo.Update(this.quality);
            UnitOfWork.Commit();
        }
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="qualityDetail"></param>
        public string CreateDetail(DTO.Edit.QualityDetailEditDTO qualityDetail)
        {
            CheckReqired(qualityDetail);
            // Loads the header so GetDetailMaxLineId can read its QUALITY_ID.
            Init(qualityDetail.QUALITY_ID);
            SetDefault(qualityDetail);
            qualityDetail.LINE_ID = qualityDetail.LINE_ID == null ? GenerateDetailMaxLineId() : qualityDetail.LINE_ID;
            // Each new line gets a fresh GUID, which becomes its key and is returned to the
            // caller.
            qualityDetail.GUID = CommonMethod.GenerateGUID();
            this.detail = WmsAutoMapper.Mapper.Map<DTO.Edit.QualityDetailEditDTO, tt_dalbedex_quality_detail>(qualityDetail);
            BaseService.AutoFillModelData(this.detail);
            repo.Insert(this.detail);
            UnitOfWork.Commit();
            return this.detail.GUID;
        }
        private decimal GenerateDetailMaxLineId()
        {
            // No lines means a null max, which becomes 0, so the first line is numbered 1.
            return GetDetailMaxLineId().GetValueOrDefault() + 1;
        }
        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="qualityDetail"></param>
        public void EditDetail(DTO.Edit.QualityDetailEditDTO qualityDetail)
        {
            CheckReqired(qualityDetail);
            Init(qualityDetail.QUALITY_ID);
            // Confirms the header exists before the detail is looked up by its GUID.
            CheckExist();
            InitDetail(qualityDetail.GUID);
            CheckDetailExist();
            SetDefault(qualityDetail);
            // Maps into the loaded detail entity rather than creating a new one.
            WmsAutoMapper.Mapper.Map<DTO.Edit.QualityDetailEditDTO, tt_dalbedex_quality_detail>(qualityDetail, this.detail);
            BaseService.AutoFillModelData(this.detail);
            repo.Update(this.detail);
            UnitOfWork.Commit();
        }
        /// <summary>
        /// 参数验证
        /// </summary>
        /// <param name="quality"></param>
        private void CheckReqired(DTO.Edit.QualityEditDTO quality)
        {
            // Fields are checked in order, and the first empty one throws; all seven must be
            // present for a header.
            if (string.IsNullOrEmpty(quality.QUALITY_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.QUALITY_ID))));
            }
            if (string.IsNullOrEmpty(quality.ORDER_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.ORDER_TYPE))));
            }
            if (string.IsNullOrEmpty(quality.FACTORY))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.FACTORY))));
            }
            if (string.IsNullOrEmpty(quality.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.ORDER_STATUS_SC))));
            }
            if (string.IsNullOrEmpty(quality.QUALITY_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.QUALITY_STATUS_SC))));
            }
            // NOTICE_DATE is tested for null only, since it is not a string.
            if (quality.NOTICE_DATE == null)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.NOTICE_DATE))));
            }
            if (string.IsNullOrEmpty(quality.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(quality.SKU_ID))));
            }
        }
        /// <summary>
        /// 参数验证
        /// </summary>
        /// <param name="qualityDetail"></param>
        private void CheckReqired(DTO.Edit.QualityDetailEditDTO qualityDetail)
        {
            // A detail line needs only its header id; the other detail fields are optional here.
            if (string.IsNullOrEmpty(qualityDetail.QUALITY_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R(nameof(qualityDetail.QUALITY_ID))));
            }
        }
        /// <summary>
        /// 检查创建对象是否已经存在
        /// </summary>
        private void CheckAleadyExist()
        {
            // A non-null header after Init means the id is already stored.
            if (quality != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("QUALITY_ID"), id));
            }
        }
        /// <summary>
        /// 检查对象是否已经不存在
        /// </summary>
        private void CheckExist()
        {
            // Both Edit and EditDetail depend on this check before touching the loaded header.
            if (quality == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("QUALITY_ID"), id));
            }
        }
        /// <summary>
        /// 检查对象是否已经不存在
        /// </summary>
        private void CheckDetailExist()
        {
            // Runs after InitDetail; null means no detail row has the supplied GUID.
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("QUALITY_ID"), id, C.R("GUID")));
            }
        }

        /// <summary>
        /// 没有质检单号时生成
        /// </summary>
        private DTO.Edit.QualityEditDTO GenerateOrderId(DTO.Edit.QualityEditDTO quality)
        {
            // Only a blank id is generated; a supplied id is kept and later checked for
            // duplicates.
            if (string.IsNullOrEmpty(quality.QUALITY_ID))
            {
                // The next number comes from the "QUALITY" sequence combined with the current
                // warehouse configuration.
                quality.QUALITY_ID = unity.Resolve<NextNumGenService>().GenNextNumStr("QUALITY", CommonMethod.GetCurrentWhConfig(unity));
            }
            // Returns the same DTO instance it modified, so the caller sees the new id.
            return quality;
        }
    }
}
