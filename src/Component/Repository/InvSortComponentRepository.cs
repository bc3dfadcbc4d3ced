/*
 * Stores an inventory sort component as one inv_sort_component row plus optional rotation rule
 * detail lines, which the component links to through ROTATION_RULE_ID. The detail lines are
 * written, deleted and read through the rotation rule service. GetContent maps them back to the
 * edit DTOs that Create reads.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.RotationRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Component.Repository
{
    public class InvSortComponentRepository : IComponentRepository
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private BaseService baseService;
        private IRotationRuleServiceNew rotationRuleService;

        public InvSortComponentRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService baseService, IRotationRuleServiceNew rotationRuleService)
        {
            this.baseService = baseService;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.rotationRuleService = rotationRuleService;
        }

        /// <summary>
        /// The rotation details have to be created first, because that step sets ROTATION_RULE_ID
        /// on the component before it is inserted.
        /// </summary>
        public string Create(string componentContent)
        {
            var content = JsonConvert.DeserializeObject<InvSortComponentContent>(componentContent);
            CreateRotations(content);
            CreateComponent(content);
            return content.Component.COMPONENT_ID;
        }

        /// <summary>
        /// A missing row is ignored. Otherwise the rotation details are deleted by the
        /// ROTATION_RULE_ID from the row.
        /// </summary>
        public void Delete(string componentId)
        {
            var component = repo.GetByID<inv_sort_component>(componentId);
            if (component != null)
            {
                repo.Delete(component);
                rotationRuleService.DeleteDetail(component.ROTATION_RULE_ID);
            }
        }

        public string GetContent(string componentId)
        {
            var component = repo.GetByID<inv_sort_component>(componentId);
            // If the row is missing, the null-conditional passes a null id to the detail lookup.
            var rotationDetails = rotationRuleService.GetDetails(component?.ROTATION_RULE_ID);
            var content = new InvSortComponentContent
            {
                Component = component,
                Rotations = WmsAutoMapper.Mapper.Map<List<RotationRuleDetailEditDTO>>(rotationDetails)
            };
            return JsonConvert.SerializeObject(content);
        }

        /// <summary>
        /// All details share one new GUID, and LINE_ID and EXECUTE_SEQ_NO both take the position
        /// counting from 1, so the second detail gets 2 for both. Each detail is created on its own
        /// through the rotation rule service.
        /// </summary>
        private void CreateRotations(InvSortComponentContent content)
        {
            if (content.Rotations.IsEmpty()) { return; }

            var rotationId = CommonMethod.GenerateGUID();
            var index = 1;
            foreach (var rotation in content.Rotations)
            {
                rotation.ROTATION_RULE_ID = rotationId;
                rotation.LINE_ID = index;
                rotation.EXECUTE_SEQ_NO = index;
                rotationRuleService.OnlyCreateDetail(rotation);
                index++;
            }
            content.Component.ROTATION_RULE_ID = rotationId;
        }

        private void CreateComponent(InvSortComponentContent content)
        {
            content.Component.COMPONENT_ID = CommonMethod.GenerateGUID();
            this.baseService.AutoFillModelData(content.Component);
            unitOfWork.Insert(content.Component);
        }
    }

    public class InvSortComponentContent
    {
        public inv_sort_component Component { get; set; }
        public List<RotationRuleDetailEditDTO> Rotations { get; set; }
    }
}
