/*
 * Creates, updates, deletes and looks up work shift records, validating them before each write.
 * Created and Update use the same order: required-field check, time format check, Init to load the
 * shift with the DTO's id into the orderId and workShift fields, an existence check on that field,
 * a name uniqueness check, IS_ACTIVE defaulting, mapping, AutoFillModelData and Commit. The
 * existence checks read the fields that Init sets, so Init must run before them, and each call
 * replaces whatever the previous call left there. Validation failures are thrown as
 * BusinessException, with labels and message templates passed through C.R.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;
using System.Linq;

using AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.IPersonDuty;
using System;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.PersonDuty
{

    public partial class WorkShiftService : IWorkShiftService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public WorkShiftService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) => (this.unity, this.repo, this.unitOfWorkWrap) = (unity, repo, unitOfWorkWrap);

        /// <summary>
        /// Id and entity from the latest Init; a null workShift means no shift with that id was
        /// found.
        /// </summary>
        string orderId;
        work_shift workShift;
        public void Init(string orderId)
        {
            this.orderId = orderId;
            workShift = Get(orderId);
        }
        public string Created(WorkShiftEditDTO eidtDto)
        {
            // The required check runs first so an empty time gives the "cannot be empty" message
            // rather than the format message from CheckTime.
            CheckReqired(eidtDto);
            CheckTime(eidtDto);

            Init(eidtDto.WORK_SHIFT_ID);

            // On create, finding an entity with the new id means the id is already taken; this is
            // the reverse of CheckExist used by Update.
            CheckAleadyExist();

            CheckNameAleadyExist(eidtDto);

            ProcessIsActive(eidtDto);
            // Builds a new entity through WmsAutoMapper instead of mapping into one, replacing the
            // null that workShift held after CheckAleadyExist passed.
            workShift = WmsAutoMapper.Mapper.Map<WorkShiftEditDTO, work_shift>(eidtDto);

            CommonMethod.AutoFillModelData(workShift, unity, true, true);

            repo.Insert(workShift);
            unitOfWorkWrap.Commit();

            return workShift.WORK_SHIFT_ID;
        }

        public void Update(WorkShiftEditDTO eidtDto)
        {
            CheckReqired(eidtDto);
            CheckTime(eidtDto);
            Init(eidtDto.WORK_SHIFT_ID);

            // Update requires the shift to exist, then maps onto that loaded entity; there is no
            // Insert before the Commit.
            CheckExist();

            CheckNameAleadyExist(eidtDto);

            ProcessIsActive(eidtDto);

            Mapper.Map<WorkShiftEditDTO, work_shift>(eidtDto, workShift);

            CommonMethod.AutoFillModelData(workShift, unity, true, true);

            unitOfWorkWrap.Commit();
        }
        private void CheckTime(WorkShiftEditDTO workShift)
        {
            // A failed TryParse leaves dt at DateTime.MinValue, so comparing with MinValue is the
            // failure test. For example, "08:30" parses to today at 08:30 and passes, while
            // "25:00" fails and throws. Only the format is checked; start and end are not compared
            // with each other.
            DateTime.TryParse(workShift.WORK_SHIFT_START_TIME, out DateTime dt);
            if (dt == DateTime.MinValue)
            {
                throw new BusinessException($"{Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_START_TIME")}格式不正确");
            }
            DateTime.TryParse(workShift.WORK_SHIFT_END_TIME, out dt);
            if (dt == DateTime.MinValue)
            {
                throw new BusinessException($"{Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_END_TIME")}格式不正确");
            }
        }

        /// <summary>
        /// 删除工作班次
        /// </summary>
        /// <param name="ids"></param>
        public void Delete(List<string> ids)
        {
            // One condition, WORK_SHIFT_ID in the given ids, lets a single batch delete remove
            // every listed shift before the Commit.
            var dynamicSearch = new QueryModel();
            dynamicSearch.Items.Add(new ConditionItem("WORK_SHIFT_ID", QueryMethod.In, ids));
            Delete(dynamicSearch);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 根据条件删除工作班次
        /// </summary>
        /// <param name="condition"></param>
        void Delete(QueryModel condition)
        {
            unitOfWorkWrap.BatchDelete<work_shift>(condition);
        }

        /// <summary>
        /// 获取编辑DTO
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public WorkShiftEditDTO GetEditDTO(string id)
        {
            var workShift = repo.GetByID<work_shift>(id);
            return Mapper.Map<work_shift, WorkShiftEditDTO>(workShift, new WorkShiftEditDTO());
        }

        /// <summary>
        /// 动态查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<WorkShiftQueryDTO> Search(SearchParameters search)
        {
            return Mapper.Map<List<work_shift>, List<WorkShiftQueryDTO>>(SearchModel(search), new List<WorkShiftQueryDTO>());
        }
        /// <summary>
        /// 根据条件查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<work_shift> SearchModel(SearchParameters search)
        {
            return repo.GetByPage<work_shift>(search).ToList();
        }
        /// <summary>
        /// Init uses this primary-id lookup, so a null result is what the existence checks test
        /// for.
        /// </summary>
        public work_shift Get(string orderId)
        {
            return repo.GetByID<work_shift>(orderId);
        }
        public work_shift GetByName(string name)
        {
            // Used only by the name uniqueness check; it matches the exact WORK_SHIFT_NAME.
            return repo.Get<work_shift>(shift => shift.WORK_SHIFT_NAME == name);
        }
        void CheckIsExist(work_shift workShift, string id)
        {
            if (workShift == null)
                throw new BusinessException(id + ",数据不存在或已删除");
        }
        /// <summary>
        /// 避免IS_ACTIVE插入空值
        /// </summary>
        /// <param name="eidtDto"></param>
        void ProcessIsActive(WorkShiftEditDTO eidtDto)
        {
            eidtDto.IS_ACTIVE = eidtDto.IS_ACTIVE ?? "N";
        }
        void CheckAleadyExist()
        {
            // The message names the WORK_SHIFT_ID label and the duplicate id taken from orderId.
            if (workShift != null)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已存在"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_ID"), orderId));
        }

        /// <summary>
        /// Another shift (a different WORK_SHIFT_ID) may not have the same name.
        /// </summary>
        void CheckNameAleadyExist(WorkShiftEditDTO eidtDto)
        {
            // A match with the same id is the shift being edited, so it is allowed. For example,
            // updating shift A1 while keeping the name "Day" finds A1 and passes, but creating B2
            // named "Day" while A1 has that name throws.
            var sameName = GetByName(eidtDto.WORK_SHIFT_NAME);
            if (sameName != null && sameName.WORK_SHIFT_ID != eidtDto.WORK_SHIFT_ID)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已存在"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_NAME"), eidtDto.WORK_SHIFT_NAME));
        }

        /// <summary>
        /// Checks id, name, start time and end time in that order and throws on the first null or
        /// empty one, so only one missing field is reported per call.
        /// </summary>
        void CheckReqired(WorkShiftEditDTO order)
        {
            if (string.IsNullOrEmpty(order.WORK_SHIFT_ID))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_ID")));

            if (string.IsNullOrEmpty(order.WORK_SHIFT_NAME))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_NAME")));

            if (string.IsNullOrEmpty(order.WORK_SHIFT_START_TIME))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_START_TIME")));

            if (string.IsNullOrEmpty(order.WORK_SHIFT_END_TIME))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_END_TIME")));

        }
        void CheckExist()
        {
            // Uses orderId from Init, which is the DTO's WORK_SHIFT_ID, in the "does not exist or
            // was deleted" message.
            if (workShift == null)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在或已删除"), Quantum.FrameWorkCore.WebUI.C.R("WORK_SHIFT_ID"), orderId));
        }
    }

}
