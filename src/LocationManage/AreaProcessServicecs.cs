/*
 * Manages areas and their numbered detail lines: it searches and reads both, and it creates, edits
 * and deletes detail lines. Each write first calls Init, and sometimes InitDetail, which load the
 * area and the line into instance fields. CheckExist and CheckDetailExist then test those fields
 * and throw a BusinessException when a record is missing. Changes are queued on a lazily created
 * unit of work and written by one Commit at the end of each public write method. Because the
 * loaded records live in fields, the load steps must run before the checks, and before line
 * numbering, on every call.
 */
using SCM.WMS7.Service.Common.RelatedData;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Web.Controller;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Transaction;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Area;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.LocationManage
{
    public partial class AreaProcessServicecs : IAreaProcessServicecs
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Created on first use and then kept, so every write method on one service instance shares
        /// the same unit of work.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        MessageTool messageTool;
        InvCommonMethod invCommonMethods;
        IAbnormalWorkOrderDetailRepository detailRepository;
        IAbnormalWorkOrderRepository repository;
        /// <summary>
        /// These hold per-call state set by Init and InitDetail; later calls overwrite the values
        /// left by earlier ones.
        /// </summary>
        area area;
        string areaId;
        DTO_LOGIN_USER_INFO user;
        List<area> areas;
        area_detail detail;
        List<area_detail> details;
        public AreaProcessServicecs(IAbnormalWorkOrderDetailRepository detailRepository,
            IAbnormalWorkOrderRepository repository,
            IWmsWorkContext unity,
            CrudRepositoryBase repo)
        {
            this.detailRepository = detailRepository;
            this.repository = repository;
            this.user = UserContext.GetLoginUser();
            this.repo = repo;
            this.unity = unity;
        }
        public List<area> Search(SearchParameters searchParameters)
        {
            // Materializes the page into a list, so callers get loaded rows rather than a deferred
            // query.
            var entities = repo.GetByPage<area>(searchParameters, "", false);
            return entities.ToList();
        }
        public List<area_detail> SearchDetail(SearchParameters searchParameters)
        {
            var entities = repo.GetByPage<area_detail>(searchParameters, "", false);
            return entities.ToList();
        }
        public area Get(string areaId)
        {
            return repo.GetByID<area>(areaId);
        }
        public area_detail GetDetail(string areaId, decimal lineId)
        {
            return repo.GetByID<area_detail>(areaId, lineId);
        }
        public List<area_detail> GetDetails(string areaId)
        {
            return repo.GetByQuery<area_detail>(n => n.AREA_ID == areaId, true, false);
        }
        private decimal? GetDetailMaxLineId()
        {
            // Reads area.AREA_ID, so Init must have loaded an existing area first; with no lines
            // for the area the result is null.
            return repo.GetQueryableByQuery<area_detail>(n => n.AREA_ID == area.AREA_ID, false)
          .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID)
          .FirstOrDefault();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="areaId"></param>
        public void Init(string areaId)
        {
            // The requested id is stored even if no area is found, so CheckExist can name it in
            // its error message.
            this.areaId = areaId;
            area = Get(areaId);
        }
        /// <summary>
        /// 初始化区域明细
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="lineId"></param>
        private void InitDetail(string areaId, decimal lineId)
        {
            detail = GetDetail(areaId, lineId);
        }
        public void CreateDetail(AreaDetailEditDTO detail)
        {
            // The order matters: required fields are checked first, then the area is loaded and
            // confirmed, and only then is a line number generated, because that step needs the
            // loaded area.
            CheckReqired(detail);
            Init(detail.AREA_ID);
            CheckExist();
            // A LINE_ID of 0 means the caller wants one assigned: if the area's highest line is 3,
            // the new line gets 4; a caller-supplied number is kept as given.
            detail.LINE_ID = detail.LINE_ID == default ? GenerateDetailMaxLineId() : detail.LINE_ID;
            this.detail = WmsAutoMapper.Mapper.Map<AreaDetailEditDTO, area_detail>(detail);
            // Fills in standard model fields on the mapped entity before it is queued for insert.
            BaseService.AutoFillModelData(this.detail);
            UnitOfWork.Insert(this.detail, null);
            UnitOfWork.Commit();
        }
        private decimal GenerateDetailMaxLineId()
        {
            // Null becomes 0, so the first line of an empty area is numbered 1.
            return GetDetailMaxLineId().GetValueOrDefault() + 1;
        }
        public void EditDetail(AreaDetailEditDTO detail)
        {
            CheckReqired(detail);
            Init(detail.AREA_ID);
            CheckExist();
            InitDetail(detail.AREA_ID, detail.LINE_ID);
            CheckDetailExist();
            // Maps onto the loaded entity rather than creating a new one, so the update applies to
            // the stored row found by InitDetail.
            WmsAutoMapper.Mapper.Map<AreaDetailEditDTO, area_detail>(detail, this.detail);
            CommonMethod.ConvertNULL(this.detail, true);
            BaseService.AutoFillModelData(this.detail);
            repo.Update(this.detail);
            UnitOfWork.Commit();
        }
        /// <summary>
        /// 删除区域明细
        /// </summary>
        /// <param name="orderId"></param>
        public void DeleteDetails(string orderId)
        {
            // The orderId parameter is used as the area id.
            Init(orderId);
            CheckExist();
            var list = GetDetails(orderId);
            // Delete is queued only when lines exist; Commit still runs, so an area with no lines
            // succeeds without changes.
            if (list.Count > 0)
            {
                UnitOfWork.Delete(list);
            }
            UnitOfWork.Commit();
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="lineId"></param>
        public void DeleteDetail(string areaId, decimal lineId)
        {
            // The line is loaded first and its own AREA_ID is then used to load the area, so the
            // area checked is the one the line belongs to.
            InitDetail(areaId, lineId);
            CheckDetailExist();
            Init(detail.AREA_ID);
            CheckExist();
            UnitOfWork.Delete(detail);
            UnitOfWork.Commit();
        }
        #region 校验
        /// <summary>
        /// AREA_ID is checked before ZONE_ID, so when both are empty the error names only AREA_ID.
        /// </summary>
        private void CheckReqired(AreaDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.AREA_ID))
            {
                throw new BusinessException(string.Format(R("{0}不能为空"), R("AREA_ID")));
            }
            if (string.IsNullOrEmpty(detail.ZONE_ID))
            {
                throw new BusinessException(string.Format(R("{0}不能为空"), R("ZONE_ID")));
            }
        }
        private void CheckExist()
        {
            if (area == null)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]不存在或已删除"), R("AREA_ID"), areaId));
            }
        }
        private void CheckDetailExist()
        {
            // The message uses the areaId field, so it shows whatever id the last Init call
            // stored.
            if (detail == null)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]{2}不存在或已删除"), R("AREA_ID"), areaId, R("LINE_ID")));
            }
        }
        #endregion
    }
}
