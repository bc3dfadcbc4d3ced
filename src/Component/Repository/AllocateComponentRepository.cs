/*
 * Stores an allocate component as one allocate_component row. The content is JSON with a single
 * Component property, and GetContent produces the same shape, so its output can be fed back to
 * Create.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Component.Repository
{
    public class AllocateComponentRepository : IComponentRepository
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private BaseService baseService;

        public AllocateComponentRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService baseService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.baseService = baseService;
        }

        /// <summary>
        /// A new GUID replaces any COMPONENT_ID in the incoming JSON. AutoFillModelData runs before
        /// the insert, and the returned id is what ComponentService writes into the tree.
        /// </summary>
        public string Create(string componentContent)
        {
            var content = JsonConvert.DeserializeObject<AllocateComponentContent>(componentContent);
            content.Component.COMPONENT_ID = CommonMethod.GenerateGUID();
            this.baseService.AutoFillModelData(content.Component);
            unitOfWork.Insert(content.Component);
            return content.Component.COMPONENT_ID;
        }

        public void Delete(string componentId)
        {
            repo.Delete<allocate_component>(componentId);
        }

        /// <summary>
        /// If the row does not exist, the JSON still comes back, with Component null.
        /// </summary>
        public string GetContent(string componentId)
        {
            var result = new AllocateComponentContent
            {
                Component = repo.GetByID<allocate_component>(componentId)
            };
            return JsonConvert.SerializeObject(result);
        }
    }

    public class AllocateComponentContent
    {
        public allocate_component Component { get; set; }
    }
}
