/*
 * Creates, updates, deletes and looks up work group records, mapping edit DTOs to work_group
 * entities with AutoMapper and back again. Writes go through the repository or the unit-of-work
 * wrapper, and each public write method calls unitOfWorkWrap.Commit as its last step. Create and
 * update both default IS_ACTIVE to "N" before mapping, then call CommonMethod.AutoFillModelData
 * with the work context, so both paths fill the entity the same way.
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

namespace SCM.WMS7.Service.PersonDuty
{

    public class WorkGroupService : IWorkGroupService
    {
        /// <summary>
        /// Work context passed to CommonMethod.AutoFillModelData on both create and update.
        /// </summary>
        IWmsWorkContext unity;
        CrudRepositoryBase repo;

        /// <summary>
        /// Commit ends every write here, and batch deletes go through this wrapper rather than
        /// through repo.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public WorkGroupService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) => (this.unity, this.repo, this.unitOfWorkWrap) = (unity, repo, unitOfWorkWrap);


        public string Created(WorkGroupEditDTO eidtDto)
        {

            work_group workGroup = new work_group();
            // Defaulting runs before mapping so the entity gets "N" instead of null; it also
            // changes the caller's DTO.
            ProcessIsActive(eidtDto);

            Mapper.Map<WorkGroupEditDTO, work_group>(eidtDto, workGroup);
            // Runs after mapping, so any field it sets replaces the value copied from the DTO.
            CommonMethod.AutoFillModelData(workGroup, unity, true, true);


            repo.Insert(workGroup);
            unitOfWorkWrap.Commit();

            // The id is read after Commit from the same entity instance that was inserted.
            return workGroup.WORK_GROUP_ID;
        }

        /// <summary>
        /// 删除工作班组
        /// </summary>
        /// <param name="ids"></param>
        public void Delete(List<string> ids)
        {
            // One condition, WORK_GROUP_ID in the given ids, lets a single batch delete remove
            // every listed group before the one Commit.
            var dynamicSearch = new QueryModel();
            dynamicSearch.Items.Add(new ConditionItem("WORK_GROUP_ID", QueryMethod.In, ids));
            Delete(dynamicSearch);
            unitOfWorkWrap.Commit();
        }
        /// <summary>
        /// 根据条件删除工作班组
        /// </summary>
        /// <param name="condition"></param>
        void Delete(QueryModel condition)
        {
            unitOfWorkWrap.BatchDelete<work_group>(condition);
        }
        /// <summary>
        /// 获取编辑DTO
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public WorkGroupEditDTO GetEditDTO(string id)
        {
            var workGroup = repo.GetByID<work_group>(id);
            return Mapper.Map<work_group, WorkGroupEditDTO>(workGroup, new WorkGroupEditDTO());
        }
        /// <summary>
        /// 动态查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<WorkGroupQueryDTO> Search(SearchParameters search)
        {
            return Mapper.Map<List<work_group>, List<WorkGroupQueryDTO>>(SearchModel(search), new List<WorkGroupQueryDTO>());
        }

        /// <summary>
        /// 根据查询条件获取查询模型数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<work_group> SearchModel(SearchParameters search)
        {
            return repo.GetByPage<work_group>(search).ToList();
        }
        /// <summary>
        /// Turns a missing entity into a BusinessException whose message starts with the id that
        /// was looked up.
        /// </summary>
        void CheckIsExist(work_group workGroup, string id)
        {
            if (workGroup == null)
                throw new BusinessException(id + ",数据不存在或已删除");
        }
        /// <summary>
        /// 避免IS_ACTIVE插入空值
        /// </summary>
        /// <param name="eidtDto"></param>
        void ProcessIsActive(WorkGroupEditDTO eidtDto)
        {
            // Only null is replaced; an empty string is kept as given.
            eidtDto.IS_ACTIVE = eidtDto.IS_ACTIVE ?? "N";
        }

        /// <summary>
        /// 更新工作班组
        /// </summary>
        /// <param name="eidtDto"></param>
        public void Update(WorkGroupEditDTO eidtDto)
        {
            // Update loads the existing entity and maps the DTO onto it; unlike Created there is
            // no Insert, only the Commit at the end.
            var workGroup = repo.GetByID<work_group>(eidtDto.WORK_GROUP_ID);

            CheckIsExist(workGroup, eidtDto.WORK_GROUP_ID);

            ProcessIsActive(eidtDto);

            Mapper.Map<WorkGroupEditDTO, work_group>(eidtDto, workGroup);

            CommonMethod.AutoFillModelData(workGroup, unity, true, true);

            unitOfWorkWrap.Commit();
        }
    }
}
