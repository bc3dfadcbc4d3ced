using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for barcode parsing rules, their details, filter conditions and regular
    /// expressions. Deleting rules takes one object array per rule. Detail lookup and deletion take
    /// query DTOs rather than a single ID. Regular expressions are deleted through one string
    /// parameter named guids, unlike the list used for rules. Every save and delete reports its
    /// outcome as a bool, so callers have to check the return value rather than treat a completed
    /// call as success. All list queries take SearchParameters.
    /// </summary>
    public interface IBarcodeRuleService
    {
        /// <summary>
        /// 删除条码解析规则
        /// </summary>
        /// <param name="BarcodeRuleIDs">条码解析规则ID</param>
        /// <returns>返回结果：成功/失败</returns>
        bool DeleteBarcodeRuleById(List<object[]> BarcodeRuleIDs);
        /// <summary>
        /// 删除条码解析规则明细
        /// </summary>
        /// <param name="query">条码解析规则明细</param>
        /// <returns>返回结果：成功/失败</returns>
        bool DeleteBarcodeRuleDetail(List<BarcodeRuleDetailQueryDTO> query);
        /// <summary>
        /// 获取一个条码解析规则实体
        /// </summary>
        /// <param name="BarcodeRuleId">条码解析规则ID</param>
        /// <returns>返回条码解析规则实体</returns>
        BarcodeRuleEditDTO GetBarcodeRuleEditDTOById(string BarcodeRuleId);
        /// <summary>
        /// 获取一个条码解析规则明细实体
        /// </summary>
        /// <param name="query">条码解析规则明细</param>
        /// <returns>返回条码解析规则明细实体</returns>
        BarcodeRuleDetailEditDTO GetBarcodeRuleDetailEditDTOById(BarcodeRuleDetailQueryDTO query);
        /// <summary>
        /// 获取所有条码解析规则
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回条码解析规则集合</returns>
        List<BarcodeRuleQueryDTO> GetBarcodeRuleAllDatas(SearchParameters seachParameters);
        /// <summary>
        /// 根据条码解析规则 前两个条件（动态查询/查询条件框）进行查询，返回查询集合
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回条码解析规则集合</returns>
        List<BarcodeRuleQueryDTO> GetBarcodeRuleQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 通过ID获取关联条码解析规则明细列表
        /// </summary>
        /// <param name="args">查询条件</param>
        /// <returns>返回条码解析规则明细集合</returns>
        List<BarcodeRuleDetailQueryDTO> GetBarcodeRuleDetailQueryDTOParam(SearchParameters args);
        /// <summary>
        /// 获取流程规则集合
        /// </summary>
        /// <param name="args">查询条件</param>
        /// <returns>返回流程规则条件集合</returns>
        List<BarcodeRuleFilterQueryDTO> GetBarcodeRuleFilterQueryDTOParam(SearchParameters args);
        /// <summary>
        /// 保存条码解析规则
        /// </summary>
        /// <param name="BarcodeRuleDto">条码解析规则</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBarcodeRule(BarcodeRuleEditDTO BarcodeRuleDto);
        /// <summary>
        /// 保存条码解析规则明细
        /// </summary>
        /// <param name="DetailDto">条码解析规则</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveBarcodeRuleDetail(BarcodeRuleDetailEditDTO DetailDto);
        /// <summary>
        /// 根据条码识别规则 前两个条件（动态查询/查询条件框）进行查询正则表达式，返回查询集合
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns>返回正则表达式集合</returns>
        List<RegularExpressionQueryDTO> GetRegularExpressionQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存正则表达式
        /// </summary>
        /// <param name="RegularExpressionDto">正则表达式</param>
        /// <returns>返回结果： 成功/失败</returns>
        bool SaveRegularExpression(RegularExpressionEditDTO RegularExpressionDto);
        /// <summary>
        /// 删除正则表达式
        /// </summary>
        /// <param name="guids">正则表达式ID</param>
        /// <returns>返回结果：成功/失败</returns>
        bool DeleteRegularExpression(string guids);
    }
}
