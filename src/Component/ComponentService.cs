/*
 * Saves, loads and deletes a tree of typed rule components that belongs to one rule. Init has to
 * run first, because it sets the rule key and resets the id map. Create checks the input, then
 * walks the relation tree depth-first. For each node it sends that node's content entry to the
 * repository for its type and swaps the node's client id for the id the repository returns. It
 * then stores the rewritten tree as JSON in one component_relation row. GetComponent reads that
 * row back and rebuilds the content list, and Delete removes each node through its repository and
 * then removes the row.
 */
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.DTO.Enum.Component;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Component.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Component
{
    public partial class ComponentService : IComponentService
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private IComponentRepositoryFactory repositoryFactory;
        private ComponentRuleDTO componentRule;
        /// <summary>
        /// Content entries matched to tree nodes by Id. Create sets this list from its input, and
        /// GetComponent replaces it with a fresh list. CreateComponent, CheckHasContent and
        /// FillContents all read it, so it only holds data from the latest of those two calls.
        /// </summary>
        private List<ComponentContentDTO> contents;
        /// <summary>
        /// 防止循环引用导致的重复代码和死循环
        /// </summary>
        private Dictionary<string, string> componentGuids;

        public ComponentService(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, IComponentRepositoryFactory repositoryFactory)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.repositoryFactory = repositoryFactory;
        }

        /// <summary>
        /// Replacing the id map here means ids created by an earlier Create are not reused.
        /// GetRelation reads componentRule, so Create, Delete and GetComponent depend on this call.
        /// </summary>
        public void Init(ComponentRuleDTO componentRule)
        {
            this.componentRule = componentRule;
            componentGuids = new Dictionary<string, string>();
        }

        /// <summary>
        /// Components must be created before the relation row. CreateComponent overwrites each
        /// node's Id in place, and CreateRelation serializes the tree afterwards, so the stored
        /// JSON carries the repository ids rather than the client ids.
        /// </summary>
        public void Create(ComponentDTO component)
        {
            CheckRequired(component);
            contents = component.Contents;
            CreateComponent(component.Relation);
            CreateRelation(component.Relation);
        }

        public void Delete()
        {
            var relation = GetRelation();
            // A rule with no stored relation has nothing to delete.
            if (relation == null) { return; }
            var component = Newtonsoft.Json.JsonConvert.DeserializeObject<ComponentRelationDTO>(relation.RELATION);
            // Each node is removed through its own repository before the relation row that records
            // the tree goes.
            DeleteComponent(component);
            repo.Delete(relation);
        }

        public ComponentDTO GetComponent()
        {
            var relation = GetRelation();
            // A rule with no relation gets a new ComponentDTO with no relation or contents set
            // here.
            if (relation == null) { return new ComponentDTO(); }
            // Starting a new list stops FillContents from appending to contents left over from an
            // earlier Create or GetComponent.
            contents = new List<ComponentContentDTO>();

            var component = Newtonsoft.Json.JsonConvert.DeserializeObject<ComponentRelationDTO>(relation.RELATION);
            FillContents(component);

            return new ComponentDTO
            {
                Relation = component,
                Contents = contents
            };
        }

        /// <summary>
        /// The checks run against the client id, before it is replaced. For example, if two parents
        /// both list a child with Id "a", the first visit creates the record, returns X and maps
        /// "a" to X. The second visit only sets that node's Id to X, so a shared node becomes one
        /// record.
        /// </summary>
        private void CreateComponent(ComponentRelationDTO component)
        {
            CheckRequired(component);
            CheckHasContent(component);

            // Kept because component.Id is overwritten below, and the map is keyed by the client
            // id.
            var oldId = component.Id;
            if (componentGuids.ContainsKey(oldId))
            {
                // Already created: point this node at the existing id; children are still walked
                // so their ids are mapped too.
                component.Id = componentGuids[oldId];
                if (component.ChildComponents != null)
                {
                    foreach (var child in component.ChildComponents)
                    {
                        CreateComponent(child);
                    }
                }
                return;
            }

            // The content is found by the client id, which CheckHasContent has just confirmed is
            // present. If several entries share the Id, Find takes the first.
            var mainContent = contents.Find(x => x.Id == component.Id).Content;
            var repository = GetRepository(component.Type);
            component.Id = repository.Create(mainContent);
            // The mapping is added only after the repository returns, so a failing Create leaves
            // no entry for this node.
            componentGuids.Add(oldId, component.Id);

            if (component.ChildComponents != null)
            {
                foreach (var child in component.ChildComponents)
                {
                    CreateComponent(child);
                }
            }
        }

        private void CreateRelation(ComponentRelationDTO component)
        {
            // RULE_TYPE and RULE_ID are written in the same form that GetRelation queries with, so
            // GetComponent and Delete can find this row again.
            var model = new component_relation
            {
                GUID = CommonMethod.GenerateGUID(),
                RULE_TYPE = componentRule.RuleType.OrdinalCode(),
                RULE_ID = componentRule.RuleId,
                RELATION = Newtonsoft.Json.JsonConvert.SerializeObject(component)
            };
            unitOfWork.Insert(model);
        }

        private void DeleteComponent(ComponentRelationDTO component)
        {
            // Runs parent first, then children. A node that appears under two parents is visited
            // once for each appearance.
            var repository = GetRepository(component.Type);
            repository.Delete(component.Id);

            if (component.ChildComponents != null)
            {
                foreach (var child in component.ChildComponents)
                {
                    DeleteComponent(child);
                }
            }
        }

        /// <summary>
        /// The relation row of the rule set by Init, or null when the rule has none.
        /// </summary>
        private component_relation GetRelation()
        {
            var ruleType = componentRule.RuleType.OrdinalCode();
            return repo.Get<component_relation>(x => x.RULE_TYPE == ruleType && x.RULE_ID == componentRule.RuleId);
        }

        private IComponentRepository GetRepository(string type)
        {
            // The type string is converted to a nullable ComponentType, and any string that does
            // not match a member becomes a BusinessException.
            var componentType = type.ToEnum<ComponentType>();
            if (!componentType.HasValue) { throw new BusinessException("组件类型" + type + "没有匹配的ComponentType"); }
            return repositoryFactory.Create(componentType.Value);
        }
        /// <summary>
        /// 填充组件数据: 组件内容, 子组件内容
        /// </summary>
        private void FillContents(ComponentRelationDTO component)
        {
            // 内容
            var repository = GetRepository(component.Type);
            // Stores whatever the repository returns. For a Start node that is null, and for an
            // InvFilter node whose row is missing it is an empty string.
            var mainContent = repository.GetContent(component.Id);
            contents.Add(new ComponentContentDTO()
            {
                Id = component.Id,
                Content = mainContent
            });

            // 子级内容
            if (component.ChildComponents != null)
            {
                // Children are appended after their parent, so contents ends up in the same
                // pre-order that CreateComponent walks.
                foreach (var child in component.ChildComponents)
                {
                    FillContents(child);
                }
            }
        }

        private void CheckRequired(ComponentDTO component)
        {
            if (component == null) { throw new BusinessException("组件不能为空"); }
            if (component.Relation == null) { throw new BusinessException("组件关系不能为空"); }
            // Only the root has to have children. Nested nodes may leave ChildComponents null,
            // which the recursive walks skip.
            if (component.Relation.ChildComponents.IsEmpty()) { throw new BusinessException("子组件不能为空"); }
            if (component.Contents.IsEmpty()) { throw new BusinessException("组件内容不能为空"); }
        }

        private void CheckRequired(ComponentRelationDTO component)
        {
            // Applies to every node, shared ones included, because CreateComponent calls it before
            // checking the id map.
            if (component.Type.IsEmpty()) { throw new BusinessException("组件类型不能为空"); }
            if (component.Id.IsEmpty()) { throw new BusinessException("组件代码不能为空"); }
        }

        private void CheckHasContent(ComponentRelationDTO component)
        {
            // Rejects any node whose Id has no matching entry in contents, so the Find in
            // CreateComponent cannot come back null.
            if (!contents.Any(x => x.Id == component.Id)) { throw new BusinessException("组件代码" + component.Id + "，组件内容不能为空"); }
        }
    }
}
