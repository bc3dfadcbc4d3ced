using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Relay selection rule contract, with header and detail rules and drag-and-drop ordering of
    /// details.
    /// </summary>
    public interface IRelaySelectionService
    {
        /// <summary>
        /// 根据 Id获取实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        RelaySelectionRuleEditDTO GetRelaySelectionById(string id);

        /// <summary>
        /// 根据 Id获取实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        RelaySelectionRuleDetailEditDTO GetRelaySelectionDetailById(string id);

 
        /// <summary>
        /// 模式对应的数据列表
        /// </summary>
        /// <returns></returns>
        List<RelaySelectionRuleQueryDTO> GetQueryModeList(SearchParameters searchParameters);

        /// <summary>
        /// 单据明细对应的数据列表
        /// </summary>
        /// <returns></returns>
        List<RelaySelectionRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters searchParameters);

        /// <summary>
        /// 批量删除选择规则主表记录
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        bool Delete(List<string> ids);

        /// <summary>
        /// 批量删除选择规则子表记录
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        bool DeleteDetail(List<string> ids);

        /// <summary>
        /// 创建选择规则
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        RelaySelectionRuleEditDTO Create(RelaySelectionRuleEditDTO model);

        /// <summary>
        /// 编辑选择规则
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        RelaySelectionRuleEditDTO Update(RelaySelectionRuleEditDTO model);

        /// <summary>
        /// 创建选择子表规则
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
         RelaySelectionRuleDetailEditDTO CreateDetail(RelaySelectionRuleDetailEditDTO model);

        /// <summary>
        /// 编辑选择子表规则
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        RelaySelectionRuleDetailEditDTO UpdateDetail(RelaySelectionRuleDetailEditDTO model);

        /// <summary>
        /// 拖拽排序保存
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        bool DragSortSave(List<RelaySelectionRuleDetailQueryDTO> list);

        /// <summary>
        /// 重置拖拽排序
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool ResetDragSort(string id);
    }
}
