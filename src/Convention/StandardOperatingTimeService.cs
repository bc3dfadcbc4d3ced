/*
 * Creates, edits, deletes and reads standard working-hour headers (standard_working_hours) and
 * their detail lines (standard_working_hours_detail). The methods share state: Init loads a header
 * by id into order, InitDetail loads a detail by guid into detail, and CheckExist and
 * CheckDetailExist then throw a BusinessException naming the missing id. Each public method
 * reloads that state before using it. A header needs a non-empty step and a step and type pair
 * unused by other headers. A new detail needs an existing header and positive hours, and it gets a
 * fresh GUID and the next line number under its header.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.Time;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Convention
{
    /// <summary>
    /// 标准作业工时设置 服务
    /// </summary>
    public class StandardOperatingTimeService : IStandardOperatingTimeService
    {
        IWmsWorkContext _unity;

        CrudRepositoryBase _repo;
        /// <summary>
        /// Header id last given to Init; the not-found messages quote it.
        /// </summary>
        string id;
        /// <summary>
        /// Header loaded by Init; CheckExist treats null as missing.
        /// </summary>
        standard_working_hours order;

        /// <summary>
        /// 标准作业工时设置 详情
        /// </summary>
        string guid;
        /// <summary>
        /// Detail loaded by InitDetail; CheckDetailExist treats null as missing.
        /// </summary>
        standard_working_hours_detail detail;

        UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        BaseService baseService;
        /// <summary>
        /// Built with new on first use, not resolved from the container.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public StandardOperatingTimeService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        /// <summary>
        /// Stores the id even when no header is found; callers follow with CheckExist.
        /// </summary>
        public void Init(string id)
        {
            this.id = id;
            order = Get(id);
        }
        private void InitDetail(string guid)
        {
            this.guid = guid;
            detail = GetDetail(guid);
        }

        /// <summary>
        /// Highest LINE_ID among the details of the loaded header, or null when it has none; order
        /// must already be loaded.
        /// </summary>
        decimal? GetDetailMaxLineId()
        {
            return _repo.GetQueryableByQuery<standard_working_hours_detail>(n => n.WSWH_ID == order.WSWH_ID).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }
        /// <summary>
        /// 生成指定标准作业工时设置下的详情的下一个行号
        /// </summary>
        decimal GenerateDetailMaxLineId()
        {
            return (GetDetailMaxLineId() ?? 0) + 1;
        }

        /// <summary>
        /// 创建新的 标准作业工时设置
        /// </summary>
        public string Create(StandardOperatingTimeEditDTO dto)
        {
            // Validation runs before mapping, so a rejected DTO leaves nothing inserted.
            CheckRequired(dto);
            CheckAleadyExist(dto);
            order = Mapper.Map<StandardOperatingTimeEditDTO, standard_working_hours>(dto);
            // A fresh id replaces any WSWH_ID the DTO carried.
            order.WSWH_ID = CommonMethod.GenerateGUID();
            BaseService.AutoFillModelData(order);
            _repo.Insert(order);

            return order.WSWH_ID;
        }

        /// <summary>
        /// 修改已有的 标准作业工时设置
        /// </summary>
        public void Edit(StandardOperatingTimeEditDTO dto)
        {
            CheckRequired(dto);
            // Rejects the edit when another header already has the same step and type.
            Init(dto.WSWH_ID);
            CheckExist();
            // Excludes the edited header itself, so keeping its own step and type is allowed.
            var duplicate = _repo.GetByQuery<standard_working_hours>(a => a.WSWH_STEP == dto.WSWH_STEP && a.WSWH_TYPE == dto.WSWH_TYPE && a.WSWH_ID != dto.WSWH_ID, true).FirstOrDefault();
            if (duplicate != null)
            {
                throw new BusinessException(string.Format(C.R(@"{0}[{1}]{2}[{3}]已存在"), C.R("WSWH_STEP"), dto.WSWH_STEP, C.R("WSWH_TYPE"), dto.WSWH_TYPE));
            }
            // Copies the DTO onto the loaded record so the update writes the existing row.
            Mapper.Map(dto, order);
            BaseService.AutoFillModelData(order);
            _repo.Update(order);
        }
        /// <summary>
        /// 删除 标准作业工时设置
        /// </summary>
        public void Delete(string id)
        {
            Init(id);
            CheckExist();
            // Removes only the header record; DeleteDetails removes its details.
            _unitofWorkWrap.Delete<standard_working_hours>(order);
        }

        /// <summary>
        /// 创建新的 标准作业工时设置详情
        /// </summary>
        public string CreateDetail(StandardWorkingHoursDetailEditDTO detailDto)
        {
            CheckReqired(detailDto);
            Init(detailDto.WSWH_ID);
            CheckExist();
            // The server assigns GUID and LINE_ID, overwriting any values sent in the DTO.
            detailDto.GUID = CommonMethod.GenerateGUID();
            detailDto.LINE_ID = GenerateDetailMaxLineId();
            detail = WmsAutoMapper.Mapper.Map<StandardWorkingHoursDetailEditDTO, standard_working_hours_detail>(detailDto);
            BaseService.AutoFillModelData(detail);
            // Inserted through the unit-of-work wrapper, whereas header inserts go through _repo.
            _unitofWorkWrap.Insert<standard_working_hours_detail>(detail);
            return detail.GUID;
        }

        /// <summary>
        /// 编辑标准作业工时设置详情
        /// </summary>
        public void EditDetail(StandardWorkingHoursDetailEditDTO detailDto)
        {
            CheckReqired(detailDto);
            Init(detailDto.WSWH_ID);
            CheckExist();
            // The detail is loaded by its own GUID after the header check.
            InitDetail(detailDto.GUID);
            CheckDetailExist();
            WmsAutoMapper.Mapper.Map(detailDto, detail);
            BaseService.AutoFillModelData(detail);
            _repo.Update(detail);
        }

        /// <summary>
        /// 删除标准作业工时设置下的所有详情
        /// </summary>
        /// <param name="id"></param>
        public void DeleteDetails(string id)
        {
            Init(id);
            CheckExist();
            var standardOperatingTimeDetailDtoList = GetDetails(id);
            // A header without details is a no-op here.
            if (standardOperatingTimeDetailDtoList.Count > 0)
            {
                _unitofWorkWrap.Delete<standard_working_hours_detail>(standardOperatingTimeDetailDtoList);
            } 
        }

        /// <summary>
        /// 删除标准作业工时设置详情
        /// </summary>
        public void DeleteDetail(string guid)
        {
            // Only the detail must exist; no header is loaded.
            InitDetail(guid);
            CheckDetailExist();
            _unitofWorkWrap.Delete<standard_working_hours_detail>(detail);
        }

        /// <summary>
        /// 获取 标准作业工时设置
        /// </summary>
        public standard_working_hours Get(string id)
        {
            return _repo.GetByID<standard_working_hours>(id);
        }
        /// <summary>
        /// 获取标准作业工时设置详情
        /// </summary>
        /// <param name="guid">标准作业工时设置详情的唯一标识</param>
        public standard_working_hours_detail GetDetail(string guid)
        {
            return _repo.GetByID<standard_working_hours_detail>(guid);
        }
        /// <summary>
        /// 获取标准作业工时设置的详情集合
        /// </summary>
        public List<standard_working_hours_detail> GetDetails(string id)
        {
            return _repo.GetByQuery<standard_working_hours_detail>(n => n.WSWH_ID==id,true);
        }

        /// <summary>
        /// 查询 标准作业工时设置
        /// </summary>
        public List<standard_working_hours> GetByIds(List<string> ids)
        {
            // Matches headers whose WSWH_ID is in the given list.
            return _repo.GetByIDs<standard_working_hours>(c => c.WSWH_ID, ids);
        }

        /// <summary>
        /// 查询 标准作业工时设置
        /// </summary>
        public List<standard_working_hours> Search(SearchParameters search)
        {
            return _repo.GetByPage<standard_working_hours>(search).ToList();
        }

        /// <summary>
        /// 查询标准作业工时设置的详情
        /// </summary>
        public List<standard_working_hours_detail> SearchDetail(SearchParameters searchParameters)
        {
            return _repo.GetByPage<standard_working_hours_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// Only WSWH_STEP is required; WSWH_TYPE may be empty.
        /// </summary>
        public void CheckRequired(StandardOperatingTimeEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.WSWH_STEP))
            {
                throw new BusinessException(C.R("WSWH_STEP") + C.R("不能为空"));
            }
        }

        void CheckReqired(StandardWorkingHoursDetailEditDTO detailDto)
        {
            if (string.IsNullOrEmpty(detailDto.WSWH_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("WSWH_ID")));
            }
            // Null hours count as 0, so null, 0 and -1 are rejected while 0.5 passes.
            if ((detailDto.WORKING_HOURS ?? 0) <= 0)
            {
                throw new BusinessException(C.R("作业工时必须大于0"));
            }
        }

        /// <summary>
        /// The message quotes the id from the last Init.
        /// </summary>
        void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WSWH_ID"), id));
            }
        }

        /// <summary>
        /// 标准作业工时类型+标准作业步骤在数据库中不能重复 进行校验
        /// </summary>
        void CheckAleadyExist(StandardOperatingTimeEditDTO dto)
        {
            // Used on create, where any header with the same step and type counts as a duplicate.
            var query = _repo.GetByQuery<standard_working_hours>(a => a.WSWH_STEP == dto.WSWH_STEP && a.WSWH_TYPE == dto.WSWH_TYPE, true);
            var has = query.FirstOrDefault();
            if (has != null)
            {
                throw new BusinessException(string.Format(C.R(@"{0}[{1}]{2}[{3}]已存在"), C.R("WSWH_STEP"), dto.WSWH_STEP, C.R("WSWH_TYPE"), dto.WSWH_TYPE));
            }
        }

        void CheckDetailExist()
        {
            if (detail == null)
            {
                // Quotes both the last header id and the detail guid.
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("WSWH_ID"), id, C.R("GUID"), guid));
            }
        }
    }
}
