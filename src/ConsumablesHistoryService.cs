/*
 * Reads and writes consumables history rows through a repository and a unit of work, both taken
 * from the work context at construction. Search returns one page of the table. QuerySearchV
 * filters the view with a QueryModel and QuerySearch filters the table the same way. Get reads one
 * row by id. Create maps a DTO to a new row and commits at once. Edit loads the row through Get,
 * maps the DTO onto it and commits.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 耗材历史服务: searches, reads, creates and edits consumables usage history rows.
    /// </summary>
    public class ConsumablesHistoryService : IConsumablesHistoryService
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ConsumablesHistoryService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public List<consumables_history> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<consumables_history>(searchParameters).ToList();
        }

        public List<v_consumables_history> QuerySearchV(QueryModel search)
        {
            return repo.GetQueryableByQuery<v_consumables_history>().Where(search).ToList();
        }

        /// <summary>
        /// The rows stay tracked, so callers can change them and commit (ReverseMarking does).
        /// </summary>
        public List<consumables_history> QuerySearch(QueryModel search)
        {
            return repo.GetQueryableByQuery<consumables_history>().Where(search).ToList();
        }

        public consumables_history Get(string id)
        {
            return repo.GetByID<consumables_history>(id);
        }

        public string Create(ConsumablesHistoryEditDTO entity)
        {
            var history = WmsAutoMapper.Mapper.Map<ConsumablesHistoryEditDTO, consumables_history>(entity);
            // A new GUID is set before AutoFillModelData runs, and it is the value that Create
            // returns.
            history.GUID = CommonMethod.GenerateGUID();
            CommonMethod.AutoFillModelData(history, unity);
            unitOfWorkWrap.Insert(history);
            // Committed here, so the GUID handed back already names a saved row.
            unitOfWorkWrap.Commit();
            return history.GUID;
        }

        public void Edit(ConsumablesHistoryEditDTO entity)
        {
            var history = Get(entity.GUID);
            if (history == null)
            {
                // An unknown or deleted GUID fails here, before any mapping is done.
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), entity.GUID));
            }
            // The DTO is mapped onto the loaded row rather than a new one, so columns the DTO does
            // not map keep their stored values.
            WmsAutoMapper.Mapper.Map(entity, history);
            // Called with autoCreated false, while Create uses the default value of that argument.
            CommonMethod.AutoFillModelData(history, unity, autoCreated: false);
            repo.Update(history);
            unitOfWorkWrap.Commit();
        }
    }
}
