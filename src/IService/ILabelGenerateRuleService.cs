/*
 * Declares create, delete, edit, search and get-by-id for label generation rules.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// internal, so it is visible only inside this assembly.
    /// </summary>
    internal interface ILabelGenerateRuleService
    {
        void Create(LabelGenerateRuleEditDTO editDto);

        /// <summary>
        /// Deletes several rules by guid in one call.
        /// </summary>
        void Delete(List<string> guids);

        void Edit(LabelGenerateRuleEditDTO editDto);

        List<label_generate_rule> Search(SearchParameters searchParameters);

        label_generate_rule GetLableGenerateRuleById(string id);
    }
}
