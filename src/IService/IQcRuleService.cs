/*
 * Declares the QC rule contract. Rules and their detail rows are read for editing, saved and
 * deleted, with searches over rule, detail, detail filter and receipt filter views.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IQcRuleService
    {
        bool DeleteQcRuleById(List<object[]> QcRuleIDs);
        QcRuleEditDTO GetQcRuleEditDTOById(string QcRuleId);
        /// <summary>
        /// The detail key is passed as a params object array, so callers list the key parts
        /// directly.
        /// </summary>
        QcRuleDetailEditDTO GetQcRuleDetailEditDTOById(params object[] QcRuleId);
        List<QcRuleQueryDTO> GetQcRuleQueryDTOByParam(SearchParameters seachParameters);
        List<QcRuleDetailFilterQueryDTO> GetQcRuleDetailFilterQueryByParam(SearchParameters seachParameters);
        List<QcRuleReceiptFilterQueryDTO> GetQcRuleReceiptFilterQueryByParam(SearchParameters seachParameters);
        List<QcRuleDetailQueryDTO> GetQcRuleDetailQueryByParam(SearchParameters seachParameters);
        bool SaveQcRule(QcRuleEditDTO QcRuleDto);
        bool SaveQcRuleDetail(QcRuleDetailEditDTO QcRuleDetailDTO);
        bool DeleteQcRuleDetail(List<QcRuleDetailQueryDTO> dto);
        /// <summary>
        /// Returns detail entities rather than DTOs, for any number of rule ids.
        /// </summary>
        List<qc_rule_detail> GetRulDetails(IEnumerable<string> ruleIds);
    }
}
