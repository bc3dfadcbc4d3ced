using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// BOM扫描验证规则
    /// </summary>
    public interface IBomValidationRuleService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string id);

        #region BOM扫描验证规则实体
        /// <summary>
        /// 查询实体
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>验证规则列表</returns>
        List<bom_validation_rule> Search(SearchParameters searchParameters);


        /// <summary>
        /// 获取实体
        /// </summary>
        /// <param name="id">实体ID</param>
        /// <returns>规则</returns>
        bom_validation_rule Get(string id);

        /// <summary>
        /// 创建实体
        /// </summary>
        /// <param name="entity">实体</param>
        /// <returns>实体ID</returns>
        string Create(BomValidationRuleEditDTO entity);
        /// <summary>
        /// 编辑BOM扫描验证规则实体
        /// </summary>
        /// <param name="entity">实体</param>
        void Edit(BomValidationRuleEditDTO entity);

        /// <summary>
        /// 删除BOM扫描验证规则实体
        /// </summary>
        /// <param name="id">实体ID</param>
        void Delete(string id);
        #endregion

        #region BOM扫描验证规则明细实体

        /// <summary>
        /// 查询明细实体
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>验证规则明细列表</returns>
        List<bom_validation_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询明细列表
        /// </summary>
        /// <param name="id">主实体ID</param>
        /// <returns>明细列表</returns>
        List<bom_validation_rule_detail> GetDetails(string id);

        /// <summary>
        /// 查询明细实体
        /// </summary>
        /// <param name="guid">实体ID</param>
        /// <returns>实体</returns>
        bom_validation_rule_detail GetDetail(string guid);

        /// <summary>
        /// 创建实体
        /// </summary>
        /// <param name="detailEntity">实体</param>
        /// <returns>实体ID</returns>
        string CreateDetail(BomValidationRuleDetailEditDTO detailEntity);

        /// <summary>
        /// 编辑实体
        /// </summary>
        /// <param name="detailEntity">实体</param>
        void EditDetail(BomValidationRuleDetailEditDTO detailEntity);

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <param name="id">实体ID</param>
        void DeleteDetails(string id);

        /// <summary>
        /// 删除单条明细
        /// </summary>
        /// <param name="guid">实体ID</param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 生成明细LineId
        /// </summary>
        decimal GenerateDetailMaxLineId();

        #endregion
    }
}
