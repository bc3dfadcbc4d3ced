/*
 * Lists, creates, reads and deletes period_setting records. Create validates EXEC_PERIOD and
 * EXEC_TIME, maps the DTO to a new entity, then inserts and commits through the unit-of-work
 * wrapper; Delete looks the record up first and does nothing when it is absent. Lookups and paged
 * searches go through the CRUD repository, while inserts and deletes go through the wrapper.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.Service;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 周期盘点计划指定服务
    /// </summary>
    public class PeriodSettingService : IPeriodSettingService
    {
        private Quantum.Framework.IWmsWorkContext unity;
        /// <summary>
        /// 直接使用EF的ORM方法
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// UnitOfWork的扩展包装类，使用Unit.Commit进行操作，事务支持
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PeriodSettingService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
        }
        /// <summary>
        /// 基础服务(例如GenneralError的添加、数据老化迁移等方法)
        /// </summary>
        private BaseService baseService;

        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public PeriodSettingService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, BaseService baseService)
            => (this.unity, this.repo, this.unitofWorkWrap, this.baseService) = (unity, repo, unitofWorkWrap, baseService);

        /// <summary>
        /// id and setting hold the record Delete is working on; setting also holds the entity built
        /// in Create.
        /// </summary>
        private string id;
        private decimal lineId;
        private period_setting setting;

        public List<period_setting> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<period_setting>(searchParameters).ToList();
        }

        public void Create(DTO.Edit.PeriodSettingEditDTO editDto)
        {
            CheckRequired(editDto);

            setting = WmsAutoMapper.Mapper.Map<DTO.Edit.PeriodSettingEditDTO, period_setting>(editDto);
            // Inserts through the wrapper itself rather than the repository and commits at once,
            // so each Create is saved on its own; no lookup for an existing record precedes the
            // insert.
            unitofWorkWrap.Insert(setting);
            unitofWorkWrap.Commit();
        }

        public void Delete(string periodSettingId)
        {
            id = periodSettingId;
            setting = Get(periodSettingId);
            // A missing id is not an error: Delete returns without deleting or committing
            // anything.
            if (setting != null)
            {
                unitofWorkWrap.Delete(setting);
                unitofWorkWrap.Commit();
            }
        }

        public period_setting Get(string periodSettingId)
        {
            return repo.GetByID<period_setting>(periodSettingId);
        }

        #region common
        private void CheckRequired(DTO.Edit.PeriodSettingEditDTO edit)
        {
            // Each check throws on the first empty value, EXEC_PERIOD before EXEC_TIME.
            if (string.IsNullOrEmpty(edit.EXEC_PERIOD)) { throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("EXEC_PERIOD"))); }
            if (string.IsNullOrEmpty(edit.EXEC_TIME)) { throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("EXEC_TIME"))); }
        }


        private void CheckExist()
        {
            if (setting == null) { throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("PERIOD_SETTING_ID"), id)); }
        }

        private void CheckAleadyExist()
        {
            if (setting != null) { throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("INV_COUNT_PLAN_ID"), id)); }
        }

        #endregion
    }
}
