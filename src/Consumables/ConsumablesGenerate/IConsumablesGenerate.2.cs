/*
 * Declares consumables generation, chosen per ConsumableModule. SetRule takes the setting and a
 * rule detail. SearchDetails returns an IList for a query, ConstraintFilter takes and returns an
 * IList, and Generate turns an IList into consumables_history records.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    public interface IConsumablesGenerate
    {
        void SetRule(consumables_match_rule_setting setting, consumables_match_rule_detail ruleDetail);

        IList SearchDetails(QueryModel search);

        IList ConstraintFilter(IList datas);

        List<consumables_history> Generate(IList datas);
    }

    public interface IConsumablesGenerateFactory
    {
        IConsumablesGenerate Create(ConsumableModule module);
    }
}
