using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// BOM验证规则服务接口
    /// </summary>
    public interface IBomValidationRuleService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        void Init(string id);
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<bom_validation_rule> Search(SearchParameters searchParameters);
        /// <summary>
        /// 搜索详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<bom_validation_rule_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bom_validation_rule Get(string id);
        /// <summary>
        /// 根据ID获取所有详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<bom_validation_rule_detail> GetDetails(string id);
        /// <summary>
        /// 根据guid获取详情
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        bom_validation_rule_detail GetDetail(string guid);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        string Create(BomValidationRuleEditDTO entity);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="entity"></param>
        void Edit(BomValidationRuleEditDTO entity);
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        void Delete(string id);

        /// <summary>
        /// 创建详情
        /// </summary>
        /// <param name="detailEntity"></param>
        /// <returns></returns>
        string CreateDetail(BomValidationRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 编辑详情
        /// </summary>
        /// <param name="detailEntity"></param>
        void EditDetail(BomValidationRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="id"></param>
        void DeleteDetails(string id);
        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);
        /// <summary>
        /// 获取行号
        /// </summary>
        /// <returns></returns>
        decimal GenerateDetailMaxLineId();
    }
}
