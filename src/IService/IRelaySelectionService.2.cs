using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService.ICommonService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 中转选择规则(设置) 对于标签的格式不一样
    /// </summary>
    public interface IRelaySelectionService
    {
        /// <summary>
        /// 通过Id获取编辑DTo
        /// </summary>
        /// <param name="id"></param>
        RelaySelectionRuleEditDTO GetRelaySelectionById(string id);

        /// <summary>
        /// 通过Id获取编辑DTo
        /// </summary>
        /// <param name="id"></param>
        RelaySelectionRuleDetailEditDTO GetRelaySelectionDetailById(string id);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        List<RelaySelectionRuleQueryDTO> GetQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        List<RelaySelectionRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters searchParameters);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        bool Delete(List<string> ids);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        bool DeleteDetail(List<string> ids);

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="model"></param>
        RelaySelectionRuleEditDTO Create(RelaySelectionRuleEditDTO model);

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="model"></param>
        RelaySelectionRuleEditDTO Update(RelaySelectionRuleEditDTO model);

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="model"></param>
        RelaySelectionRuleDetailEditDTO CreateDetail(RelaySelectionRuleDetailEditDTO model);

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="model"></param>
        RelaySelectionRuleDetailEditDTO UpdateDetail(RelaySelectionRuleDetailEditDTO model);

        /// <summary>
        /// 拖拽排序保存
        /// </summary>
        /// <param name="list"></param>
        bool DragSortSave(List<RelaySelectionRuleDetailQueryDTO> list);

        /// <summary>
        /// 重置
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool ResetDragSort(string id);
    }
}
