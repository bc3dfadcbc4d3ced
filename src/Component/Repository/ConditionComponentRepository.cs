/*
 * Stores a condition component as one condition_component row plus an optional set of constraint
 * detail lines. The row points to those lines through CONSTRAINT_ID. Create, Delete and GetContent
 * all use the same content shape, a component and its constraints.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Component.Repository
{
    public class ConditionComponentRepository : IComponentRepository
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ConstraintService constraintService;
        private BaseService baseService;

        public ConditionComponentRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ConstraintService constraintService, BaseService baseService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.constraintService = constraintService;
            this.baseService = baseService;
        }

        /// <summary>
        /// Constraints are created first because that step sets CONSTRAINT_ID on the component, and
        /// the component row is inserted afterwards carrying that link.
        /// </summary>
        public string Create(string componentContent)
        {
            var content = JsonConvert.DeserializeObject<ConditionComponentContent>(componentContent);
            CreateContraint(content);
            CreateComponent(content);
            return content.Component.COMPONENT_ID;
        }

        /// <summary>
        /// A missing row is ignored. Otherwise the constraint lines are deleted by the
        /// CONSTRAINT_ID read from the row before it was deleted.
        /// </summary>
        public void Delete(string componentId)
        {
            var component = repo.GetByID<condition_component>(componentId);
            if (component != null)
            {
                repo.Delete(component);
                constraintService.DeleteDetails(component.CONSTRAINT_ID);
            }
        }

        public string GetContent(string componentId)
        {
            var component = repo.GetByID<condition_component>(componentId);
            // If the row is missing, the null-conditional passes a null id to the constraint
            // lookup.
            var constraints = constraintService.GetDetailsByIdNew(component?.CONSTRAINT_ID);
            var content = new ConditionComponentContent
            {
                Component = component,
                Constraints = constraints
            };
            return JsonConvert.SerializeObject(content);
        }

        /// <summary>
        /// Every line gets one new GUID as its CONSTRAINT_ID and a LINE_ID counting from 1, so
        /// three lines become 1, 2 and 3 under the same id. With no lines, the component keeps
        /// whatever CONSTRAINT_ID the incoming JSON gave it.
        /// </summary>
        private void CreateContraint(ConditionComponentContent content)
        {
            if (content.Constraints.IsEmpty()) { return; }

            var constraintId = CommonMethod.GenerateGUID();
            var index = 1;
            foreach (var constraint in content.Constraints)
            {
                constraint.CONSTRAINT_ID = constraintId;
                constraint.LINE_ID = index++;
            }
            constraintService.CreateDetails(content.Constraints);
            content.Component.CONSTRAINT_ID = constraintId;
        }

        /// <summary>
        /// The incoming COMPONENT_ID is always replaced by a new GUID before the insert.
        /// </summary>
        private void CreateComponent(ConditionComponentContent content)
        {
            content.Component.COMPONENT_ID = CommonMethod.GenerateGUID();
            baseService.AutoFillModelData(content.Component);
            unitOfWork.Insert(content.Component);
        }
    }

    public class ConditionComponentContent
    {
        /// <summary>
        /// 条件组件
        /// </summary>
        public condition_component Component { get; set; }
        /// <summary>
        /// 限制
        /// </summary>
        public List<ConstraintsDetailEditDTO> Constraints { get; set; }
    }
}
