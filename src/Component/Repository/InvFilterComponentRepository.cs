/*
 * Stores an inventory filter component as one inv_filter_component row plus optional constraint
 * lines and rotation_rule_group rows. The component links to them through CONSTRAINT_ID and
 * ROTATION_RULE_ID. Create writes the child sets first so their new ids can be stamped on the
 * component, and Delete and GetContent follow those two links.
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
    public class InvFilterComponentRepository : IComponentRepository
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ConstraintService constraintService;
        private BaseService baseService;

        public InvFilterComponentRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ConstraintService constraintService, BaseService baseService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.constraintService = constraintService;
            this.baseService = baseService;
        }

        /// <summary>
        /// Both child sets have to be created before CreateComponent, because each one sets a link
        /// field on the component before it is inserted.
        /// </summary>
        public string Create(string componentContent)
        {
            var content = JsonConvert.DeserializeObject<InvFilterComponentContent>(componentContent);
            CreateContraint(content);
            CreateGroup(content);
            CreateComponent(content);
            return content.Component.COMPONENT_ID;
        }

        /// <summary>
        /// A missing row is ignored. Otherwise groups and constraint lines are removed by the link
        /// ids held on the row that was just deleted.
        /// </summary>
        public void Delete(string componentId)
        {
            var component = repo.GetByID<inv_filter_component>(componentId);
            if (component != null)
            {
                repo.Delete(component);
                repo.Delete<rotation_rule_group>(x => x.ROTATION_RULE_ID == component.ROTATION_RULE_ID);
                constraintService.DeleteDetails(component.CONSTRAINT_ID);
            }
        }

        public string GetContent(string componentId)
        {
            var component = repo.GetByID<inv_filter_component>(componentId);
            // Unlike the condition and sort repositories, a missing row returns an empty string
            // rather than JSON with null members.
            if (component == null) { return string.Empty; }
            var content = new InvFilterComponentContent
            {
                Component = component,
                Constraints = constraintService.GetDetailsByIdNew(component.CONSTRAINT_ID),
                Groups = repo.GetByQuery<rotation_rule_group>(x => x.ROTATION_RULE_ID == component.ROTATION_RULE_ID, true, false)
            };
            return JsonConvert.SerializeObject(content);
        }

        /// <summary>
        /// Works like the condition repository: one shared new GUID for all lines, LINE_ID counting
        /// from 1, and the component's CONSTRAINT_ID is left alone when there are no lines.
        /// </summary>
        private void CreateContraint(InvFilterComponentContent content)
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

        private void CreateComponent(InvFilterComponentContent content)
        {
            content.Component.COMPONENT_ID = CommonMethod.GenerateGUID();
            baseService.AutoFillModelData(content.Component);
            unitOfWork.Insert(content.Component);
        }

        /// <summary>
        /// All groups share one new GUID as ROTATION_RULE_ID. For example, two groups get LINE_ID 1
        /// and 2, and each is inserted on its own, with IS_ACTIVE passed through ToEmptyConvert.
        /// With no groups, the component keeps its incoming ROTATION_RULE_ID.
        /// </summary>
        private void CreateGroup(InvFilterComponentContent content)
        {
            if (content.Groups.IsEmpty()) { return; }

            var groupId = CommonMethod.GenerateGUID();
            var index = 1;
            foreach (var group in content.Groups)
            {
                group.ROTATION_RULE_ID = groupId;
                group.LINE_ID = index;
                group.IS_ACTIVE = group.IS_ACTIVE.ToEmptyConvert();
                unitOfWork.Insert(group);
                index++;
            }
            content.Component.ROTATION_RULE_ID = groupId;
        }
    }

    public class InvFilterComponentContent
    {
        public inv_filter_component Component { get; set; }
        public List<rotation_rule_group> Groups { get; set; }
        public List<ConstraintsDetailEditDTO> Constraints { get; set; }  // 约束
    }
}
