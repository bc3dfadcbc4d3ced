/*
 * Decides whether a stored constraint, made of constraints_detail rows, holds for the table data
 * an ITableDataProvide supplies. Each path loads the rows by id and treats an id with no rows as a
 * match. The one-argument IsMatch uses the provider set by Init, so Init must run first. It builds
 * one object holding only the referenced fields and runs the rule set through
 * QueryableSearcherNew. The two-argument IsMatch copies every property of each referenced table,
 * groups the rows by GROUP, and requires every group to pass through ConditionProcessor.
 */
using Quantum;
using Quantum.Business;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class ConstraintMatchData : IConstraintMatchData
    {
        private IWmsWorkContext Unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ConstraintMatchData(IWmsWorkContext unity, CrudRepositoryBase repo, IConstraintService constraintService)
        {
            this.Unity = unity;
            this.repo = repo;
            this.constraintService = constraintService;
        }
        private IConstraintService constraintService;
        private ITableDataProvide dataRegister;
        public void Init(ITableDataProvide dataRegister)
        {
            this.dataRegister = dataRegister;
        }

        public bool IsMatch(string constraintId)
        {
            // Init stores the provider this overload reads; without an earlier Init call, every
            // call fails here.
            if (dataRegister == null)
            {
                throw new ArgumentNullException("dataRegister");
            }
            List<constraints_detail> constraintsDetail = constraintService.GetDetailsById(constraintId);
            // A constraint with no detail rows sets no condition, so it counts as met.
            if (constraintsDetail.IsEmpty())
            {
                return true;
            }

            List<object> objs = GetNewConstraintDatas(dataRegister, constraintsDetail);

            try
            {
                // The rule set is searched against a one-element list, so Any() is true only when
                // that single object passes the rules.
                return new QueryableSearcherNew<object>(objs, constraintsDetail
                        .ToRuleSetValue(false)
                        .ToSearchQuery()
                        .Items)
                    .Search().Any();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                // Any failure while building or running the search is logged and raised again as a
                // BusinessException that names the constraint id.
                throw new BusinessException("约束[" + constraintId + "]设置有误");
            }
        }

        public bool IsMatch(string id, ITableDataProvide dataRegister)
        {
            // A null or empty id means the setting has no constraint, so it always matches.
            if (string.IsNullOrEmpty(id))
            {
                return true;
            }
            List<constraints_detail> constraintsDetail = constraintService.GetDetailsById(id);
            if (constraintsDetail.IsEmpty())
            {
                return true;
            }
            List<object> objs = GetConstraintDatas(dataRegister, constraintsDetail);
            // Rows are grouped by GROUP and the groups are combined with AND. For example, with
            // groups "1" and "2", a failure in "1" returns false at once and group "2" is never
            // evaluated.
            Dictionary<string, List<constraints_detail>> groups =
                                (from g in constraintsDetail group g by g.GROUP into t select t)
                                .ToDictionary(v => v.Key, v => v.ToList());
            foreach (KeyValuePair<string, List<constraints_detail>> group in groups)
            {
                if (!IsMatch(group.Value, objs))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one ExpandoObject with one entry per referenced field, named by the resolved
        /// property. A null data object or an unknown field throws when GetType or pinfo.Name is
        /// reached.
        /// </summary>
        private List<object> GetNewConstraintDatas(ITableDataProvide dataRegister, List<constraints_detail> constraintsDetail)
        {
            List<object> objs = new List<object>();
            dynamic searchDto = new ExpandoObject();
            IDictionary<string, object> searchDic = searchDto;
            foreach (var item in constraintsDetail)
            {
                object data = dataRegister.GetData(item.TABLE_NAME_SC, item.TABLE_FIELD);
                PropertyInfo pinfo = ReflectionTool.GetPropertyInfoFromCache(data.GetType(), item.TABLE_FIELD);
                // When two rows resolve to the same property name, even from different tables,
                // only the first row's value is kept.
                if (!searchDic.ContainsKey(pinfo.Name))
                {
                    searchDic.Add(pinfo.Name, pinfo.GetValue(data));
                }
            }
            objs.Add(searchDto);
            return objs;
        }
        /// <summary>
        /// Copies every public property of each referenced table object into one dictionary. When
        /// two tables share a property name, the table met first in the detail order supplies the
        /// value.
        /// </summary>
        private List<object> GetConstraintDatas(ITableDataProvide dataRegister, List<constraints_detail> constraintsDetail)
        {
            List<object> objs = new List<object>();
            Dictionary<string, object> searchDic = new Dictionary<string, object>();
            foreach (var item in constraintsDetail)
            {
                object data = dataRegister.GetData(item.TABLE_NAME_SC, item.TABLE_FIELD);
                IEnumerable<PropertyInfo> pinfos = ReflectionTool.GetPropertyInfosFromCache(data.GetType());
                foreach (PropertyInfo pinfo in pinfos)
                {
                    if (!searchDic.ContainsKey(pinfo.Name))
                    {
                        searchDic.Add(pinfo.Name, pinfo.GetValue(data));
                    }
                }
            }
            objs.Add(searchDic);
            return objs;
        }

        /// <summary>
        /// Turns the rows into ConditionSetting items, using LINE_ID converted to int as the sort
        /// key. Both Group and Logic are taken from CONDITIONS. Data is set on the processor before
        /// Init receives the conditions, and IsSatisfyCondition then evaluates them with
        /// IsDirectDTO set.
        /// </summary>
        public bool IsMatch(List<constraints_detail> constraints, List<object> objs)
        {
            List<ConditionSetting> conditions =
                constraints.Select(n => new ConditionSetting
                {
                    SortId = Convert.ToInt32(n.LINE_ID),
                    Table = n.TABLE_NAME_SC,
                    Field = n.TABLE_FIELD,
                    Op = n.OPERATOR,
                    Val = n.VALUE,
                    Group = n.CONDITIONS,
                    Logic = n.CONDITIONS
                }).ToList();
            ConditionProcessor<object> proc = new ConditionProcessor<object>(Unity) { IsDirectDTO = true };
            proc.SetData(objs);
            proc.Init(conditions);
            return proc.IsSatisfyCondition();
        }
    }
}
