/*
 * Manages group support rules and their strategies as two linked record sets keyed by
 * GROUP_SUPPORT_RULE_ID, with each strategy row also identified by LINE_ID. Rule and strategy
 * create and edit work on an entity cached in a field, so callers first load it through a
 * SetGroupSupportRule or SetGroupSupportStrategy overload: edits need that entity present, and
 * creates need it absent. Creating a rule also inserts three system strategies for it, and
 * deleting rules removes their strategies too. Every write ends with a commit on the shared unit
 * of work.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.BaseModel.NLT;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Seach;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Common;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.ExLog;
using SCM.WMS7.DapperEx;
using Dapper;
namespace SCM.WMS7.Service.Setting
{
    public class GroupSupportRuleService: IGroupSupportRuleService
    {
        private IWmsWorkContext _unity;

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GroupSupportRuleService(IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
        }

        /// <summary>
        /// Rule loaded by a SetGroupSupportRule overload. Create requires it to be null and Edit
        /// requires it to be non-null. It stays set across later calls on the same instance.
        /// </summary>
        private group_support_rule _groupSupportRule;

        /// <summary>
        /// Strategy loaded by a SetGroupSupportStrategy overload. It gates CreateStrategy and
        /// EditStrategy the same way the rule field gates Create and Edit.
        /// </summary>
        private group_support_strategy _groupSupportStrategy;

        public string Create(GroupSupportRuleEditDTO editModel)
        {
            // This fails only if a rule was loaded beforehand. Without a prior SetGroupSupportRule
            // call the field is null and the check passes, and the new ID is not looked up here.
            CheckExist();
            _groupSupportRule = new group_support_rule();
            // The mapper fills the new entity and returns it, so the same object is inserted here
            // and then receives the audit data below before the commit.
            _crud.Insert(WmsAutoMapper.Mapper.Map(editModel, _groupSupportRule));

            CommonMethod.AutoFillModelData<group_support_rule>(_groupSupportRule, _unity);
            // This must follow the mapping, because the default strategies copy
            // GROUP_SUPPORT_RULE_ID from the mapped entity. They are written in the same commit as
            // the rule.
            InsertGroupSupportStrategy();
            _unitofWork.Commit(true);
            // The ID comes from the input DTO, not from the saved entity.
            return editModel.GROUP_SUPPORT_RULE_ID;
        }

        private void CheckNoExist()
        {
            if (_groupSupportRule == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }
        private void CheckExist()
        {
            if (_groupSupportRule != null)
            {
                throw new BusinessException(C.R("出库组托规则" + _groupSupportRule.GROUP_SUPPORT_RULE_ID + ",数据已经存在,不允许创建"));
            }
        }
        public void SetGroupSupportRule(string id)
        {
            _groupSupportRule = _crud.GetByID<group_support_rule>(id);
        }

        public void SetGroupSupportRule(group_support_rule groupSupportRule)
        {
            _groupSupportRule = groupSupportRule;
        }

        public void Delete(List<string> ids)
        {

            // Strategies are deleted first, so no strategy row is left for a deleted rule, and
            // both deletes share one commit. An empty list matches no rows.
            _crud.BatchDelete<group_support_strategy>(n => ids.Contains(n.GROUP_SUPPORT_RULE_ID));
            _crud.BatchDelete<group_support_rule>(n => ids.Contains(n.GROUP_SUPPORT_RULE_ID));
            _unitofWork.Commit(true);
        }

        public void Edit(GroupSupportRuleEditDTO editModel)
        {
            // This requires an earlier SetGroupSupportRule. The mapping writes onto that loaded
            // entity, and no separate update call is made before the commit.
            CheckNoExist();
            WmsAutoMapper.Mapper.Map(editModel, _groupSupportRule);

            CommonMethod.AutoFillModelData<group_support_rule>(_groupSupportRule, _unity);
            _unitofWork.Commit(true);


        }


        public List<group_support_rule> Search(SearchParameters searchParameters)
        {
            return _crud.GetByPage<group_support_rule>(searchParameters).ToList();
        }

        public group_support_rule GetRuleById(string id)
        {
            return _crud.GetByID<group_support_rule>(id);
        }



        /// <summary>
        /// This checks the loaded strategy, not the loaded rule. While a strategy is set, adding a
        /// strategy throws the strategy-exists error.
        /// </summary>
        public string CreateStrategy(GroupSupportStrategyEditDTO editStrategyModel)
        {
            CheckStrategyExist();
            _groupSupportStrategy = new group_support_strategy();
            _crud.Insert(WmsAutoMapper.Mapper.Map(editStrategyModel, _groupSupportStrategy));
            
            CommonMethod.AutoFillModelData<group_support_strategy>(_groupSupportStrategy, _unity);
            _unitofWork.Commit(true);

            return editStrategyModel.GROUP_SUPPORT_STRATEGY_ID;
        }

        public void DeleteStrategy(string id, List<int> lineIds)
        {
            _crud.BatchDelete<group_support_strategy>(n => id == n.GROUP_SUPPORT_RULE_ID && lineIds.Contains(n.LINE_ID));
            _unitofWork.Commit(true);
        }

        public void EditStrategy(GroupSupportStrategyEditDTO editStrategyModel)
        {
            CheckStrategyNoExist();
            // The mapping writes onto the strategy loaded by SetGroupSupportStrategy, and the
            // commit follows with no separate update call.
            WmsAutoMapper.Mapper.Map(editStrategyModel, _groupSupportStrategy);

            CommonMethod.AutoFillModelData<group_support_strategy>(_groupSupportStrategy, _unity);
            _unitofWork.Commit(true);

        }


        public List<group_support_strategy> SearchStrategy(SearchParameters searchParameters)
        {
            return _crud.GetByPage<group_support_strategy>(searchParameters).ToList();
        }

        /// <summary>
        /// A strategy's key is the rule ID together with LINE_ID.
        /// </summary>
        public group_support_strategy GetStrategyById(string id, int lineId)
        {
            return _crud.GetByID<group_support_strategy>(id, lineId);
        }





        private void CheckStrategyNoExist()
        {
            if (_groupSupportStrategy == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }
        private void CheckStrategyExist()
        {
            if (_groupSupportStrategy != null)
            {
                throw new BusinessException(C.R("出库组托规则" + _groupSupportStrategy.GROUP_SUPPORT_RULE_ID + ",策略" + _groupSupportStrategy.GROUP_SUPPORT_STRATEGY_NAME + ",数据已经存在,不允许创建"));
            }
        }
        public void SetGroupSupportStrategy(string ruleId, string strategyName)
        {
            // This looks up by rule ID and strategy name, the same pair that the strategy-exists
            // message in CheckStrategyExist reports.
            _groupSupportStrategy = _crud.Get<group_support_strategy>(n => n.GROUP_SUPPORT_RULE_ID == ruleId && n.GROUP_SUPPORT_STRATEGY_NAME == strategyName, false);
        }

        public void SetGroupSupportStrategy(group_support_strategy groupSupportStrategy)
        {
            _groupSupportStrategy = groupSupportStrategy;
        }

        public void SetGroupSupportStrategy(string id, int lineId)
        {
            _groupSupportStrategy = _crud.GetByID<group_support_strategy>(id, lineId);
        }



        /// <summary>
        /// Builds the three system-created strategies for the current rule, with LINE_ID 1 to 3 and
        /// strategy IDs S01 to S03, fills each with audit data and inserts them in one batch. It
        /// reads _groupSupportRule, so the rule must be mapped first, and it leaves the commit to
        /// its caller.
        /// </summary>
        private void InsertGroupSupportStrategy()
        {
            List<group_support_strategy> list = new List<group_support_strategy>();
            group_support_strategy strategy;

            strategy = new group_support_strategy
            {
                GROUP_SUPPORT_RULE_ID = _groupSupportRule.GROUP_SUPPORT_RULE_ID,
                LINE_ID = 1,
                IS_SYS_CREATED = "Y",
                GROUP_SUPPORT_STRATEGY_ID = "S01",
                GROUP_SUPPORT_STRATEGY_NAME = "单品尾箱组托策略"
            };

            CommonMethod.AutoFillModelData<group_support_strategy>(strategy, _unity);
            list.Add(strategy);


            strategy = new group_support_strategy
            {
                GROUP_SUPPORT_RULE_ID = _groupSupportRule.GROUP_SUPPORT_RULE_ID,
                LINE_ID = 2,
                IS_SYS_CREATED = "Y",
                GROUP_SUPPORT_STRATEGY_ID = "S02",
                GROUP_SUPPORT_STRATEGY_NAME = "多品尾箱组托策略"
            };

            CommonMethod.AutoFillModelData<group_support_strategy>(strategy, _unity);
            list.Add(strategy);


            strategy = new group_support_strategy
            {
                GROUP_SUPPORT_RULE_ID = _groupSupportRule.GROUP_SUPPORT_RULE_ID,
                LINE_ID = 3,
                IS_SYS_CREATED = "Y",
                GROUP_SUPPORT_STRATEGY_ID = "S03",
                GROUP_SUPPORT_STRATEGY_NAME = "剩余货品同托盘组托策略"
            };

            CommonMethod.AutoFillModelData<group_support_strategy>(strategy, _unity);
            list.Add(strategy);


            _crud.BatchInsert<group_support_strategy>(list.ToArray());
        }



    }
}
