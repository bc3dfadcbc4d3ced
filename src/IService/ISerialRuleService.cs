/*
 * Declares the serial rule service contract. It covers rule headers, the receipt, shipping and
 * inventory-transfer document-type lines of a rule, collection ratios, detail lines, and syncing a
 * rule to other warehouses. Line-level methods address a line by the rule id together with a line
 * id. Each group follows the same query, get, delete and save pattern.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Every save, delete, copy and sync method returns a bool, except SaveSerialRatto, which
    /// returns the edit DTO, and SetParam, which returns nothing.
    /// </summary>
    public interface ISerialRuleService
    {
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="SerialRuleIDs"></param>
        /// <returns></returns>
        bool DeleteSerialRuleById(List<object[]> SerialRuleIDs);

        /// <summary>
        /// 根据ID获取SerialRuleEditDTO
        /// </summary>
        /// <param name="SerialRuleId"></param>
        /// <returns></returns>
        SerialRuleEditDTO GetSerialRuleEditDTOById(string SerialRuleId);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SerialRuleQueryDTO> GetSerialRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 添加或编辑
        /// </summary>
        /// <param name="SerialRuleDto"></param>
        /// <returns></returns>
        bool SaveSerialRule(SerialRuleEditDTO SerialRuleDto);

        #region 单据类型

        /// <summary>
        /// Receipt-type lines are listed through the same SearchParameters search used by the
        /// header query.
        /// </summary>
        List<SerialRuleReceiptTypeQueryDTO> GetSerialRuleReceiptTypeQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// A receipt-type line is fetched by the rule id plus a line id, both passed as strings.
        /// </summary>
        SerialRuleReceiptTypeEditDTO GetSerialRuleReceiptTypeDTOByID(string id, string lineid);

        /// <summary>
        /// Takes one rule id and one lineids string, while the header delete takes a list of key
        /// arrays.
        /// </summary>
        bool DeleteSerialRuleReceiptTypeById(string id, string lineids);

        bool SaveSerialRuleReceiptType(SerialRuleReceiptTypeEditDTO SerialRuleReceiptTypeDto);

        /// <summary>
        /// 拷贝出入站类型到序列规则
        /// </summary>
        /// <param name="id">序列规则Id</param>
        /// <param name="lineid">改为null</param>
        /// <param name="types">单据类型</param>
        /// <returns></returns>
        bool CopyReceiptType(string id, string lineid, string types);

        #endregion

        #region 单据类型

        /// <summary>
        /// This group has the same five methods as the receipt-type group, typed with shipping
        /// DTOs.
        /// </summary>
        List<SerialRuleShippingTypeQueryDTO> GetSerialRuleShippingTypeQueryDTOByParam(SearchParameters seachParameters);

        SerialRuleShippingTypeEditDTO GetSerialRuleShippingTypeDTOByID(string id, string lineid);

        bool DeleteSerialRuleShippingTypeById(string id, string lineids);

        bool SaveSerialRuleShippingType(SerialRuleShippingTypeEditDTO SerialRuleShippingTypeDto);

        /// <summary>
        /// Takes the same rule id, line id and types string as CopyReceiptType.
        /// </summary>
        bool CopyShippingType(string id, string lineid, string types);

        #endregion

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="skuRule"></param>
        void SetParam(sku_rule skuRule);

        /// <summary>
        ///  同步序列规则到相同库房,各个wh不能重复
        /// </summary>
        /// <param name="serialRuleId"></param>
        /// <returns></returns>
        bool SyncSerialRule2OtherWarehouse(string serialRuleId);
        List<SerialRatioQueryDTO> GetSerialCollectRattoQueryByparm(SearchParameters seachParameters);
        SerialRatioEditDto GetSerialCollectRattoEditById(string serialId, string lineId);
        /// <summary>
        /// Unlike the other saves, this returns the edit DTO rather than a bool.
        /// </summary>
        SerialRatioEditDto SaveSerialRatto(SerialRatioEditDto serialRattoEditDto);
        /// <summary>
        /// Deletes by serial id and a single line id string.
        /// </summary>
        bool DeleteSerialRatto(string serialId, string lineId);
        #region 单据类型

        /// <summary>
        /// This group has query, get, delete and save, but no copy method.
        /// </summary>
        List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOByParam(SearchParameters seachParameters);

        SerialRuleInventoryTransferTypeEditDTO GetSerialRuleInventoryTransferTypeDTOByID(string id, string lineid);

        bool DeleteSerialRuleInventoryTransferTypeById(string id, string lineids);

        bool SaveSerialRuleInventoryTransferType(SerialRuleInventoryTransferTypeEditDTO SerialRuleInventoryTransferTypeDto);
        #endregion
        bool DeleteSerialRuleDetail(string SerialRuleID, string LineIDs);
        /// <summary>
        /// The line id here is a decimal, while DeleteSerialRuleDetail takes its line ids as one
        /// string.
        /// </summary>
        SerialRuleDetailEditDTO GetSerialRuleDetailEditDTOById(string SerialRuleId, decimal LineID);
        List<SerialRuleDetailQueryDTO> GetSerialRuleDetailQueryDTOByParam(SearchParameters seachParameters);
        bool SaveSerialRuleDetail(SerialRuleDetailEditDTO SerialRuleDto);
    }
}
