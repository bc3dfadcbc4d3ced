/*
 * Declares CRUD for label generation rules, internal to this assembly: create and edit from an
 * edit DTO, batch delete by guid list, search, and lookup by id returning label_generate_rule
 * entities.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 标签生成规则服务接口（不继承IBaseService）
    /// </summary>
    internal interface ILabelGenerateRuleService
    {
        void Create(LabelGenerateRuleEditDTO editDto);
        void Delete(List<string> guids);
        void Edit(LabelGenerateRuleEditDTO editDto);
        List<label_generate_rule> Search(SearchParameters searchParameters);
        label_generate_rule GetLableGenerateRuleById(string id);
    }
}
