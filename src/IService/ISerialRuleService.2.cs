/*
 * Declares the contract for serial rules and their per-line child sets: receipt types, shipping
 * types, inventory transfer types, collection ratios and rule details. Most child sets share one
 * shape. A SearchParameters query returns query DTOs, a lookup by rule id plus line id returns an
 * edit DTO, a save takes that edit DTO, and a delete takes a rule id with line ids. Most mutating
 * members return a bool, but the ratio save returns an edit DTO.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ISerialRuleService
    {
        /// <summary>
        /// Each entry is an object array, unlike the string ids the child-set deletes take.
        /// </summary>
        bool DeleteSerialRuleById(List<object[]> SerialRuleIDs);

        SerialRuleEditDTO GetSerialRuleEditDTOById(string SerialRuleId);

        List<SerialRuleQueryDTO> GetSerialRuleQueryDTOByParam(SearchParameters seachParameters);


        bool SaveSerialRule(SerialRuleEditDTO SerialRuleDto);


        List<SerialRuleReceiptTypeQueryDTO> GetSerialRuleReceiptTypeQueryDTOByParam(SearchParameters seachParameters);

        SerialRuleReceiptTypeEditDTO GetSerialRuleReceiptTypeDTOByID(string id, string lineid);
        /// <summary>
        /// The line ids come as a single string, not a list, and the shipping and transfer deletes
        /// follow the same shape.
        /// </summary>
        bool DeleteSerialRuleReceiptTypeById(string id, string lineids);

        bool SaveSerialRuleReceiptType(SerialRuleReceiptTypeEditDTO SerialRuleReceiptTypeDto);

        /// <summary>
        /// Takes a source rule id and line id plus one types string, mirrored by CopyShippingType
        /// for shipping types.
        /// </summary>
        bool CopyReceiptType(string id, string lineid, string types);

        List<SerialRuleShippingTypeQueryDTO> GetSerialRuleShippingTypeQueryDTOByParam(SearchParameters seachParameters);

        SerialRuleShippingTypeEditDTO GetSerialRuleShippingTypeDTOByID(string id, string lineid);
        bool DeleteSerialRuleShippingTypeById(string id, string lineids);

        bool SaveSerialRuleShippingType(SerialRuleShippingTypeEditDTO SerialRuleShippingTypeDto);

        bool CopyShippingType(string id, string lineid, string types);

        /// <summary>
        /// The only member typed on a model entity (sku_rule) rather than a DTO or id.
        /// </summary>
        void SetParam(sku_rule skuRule);

        bool SyncSerialRule2OtherWarehouse(string serialRuleId);
        List<SerialRatioQueryDTO> GetSerialCollectRattoQueryByparm(SearchParameters seachParameters);
        SerialRatioEditDto GetSerialCollectRattoEditById(string serialId, string lineId);
        SerialRatioEditDto SaveSerialRatto(SerialRatioEditDto serialRattoEditDto);
        bool DeleteSerialRatto(string serialId, string lineId);
        List<SerialRuleInventoryTransferTypeQueryDTO> GetSerialRuleInventoryTransferTypeQueryDTOByParam(SearchParameters seachParameters);
        SerialRuleInventoryTransferTypeEditDTO GetSerialRuleInventoryTransferTypeDTOByID(string id, string lineid);
        bool DeleteSerialRuleInventoryTransferTypeById(string id, string lineids);
        bool SaveSerialRuleInventoryTransferType(SerialRuleInventoryTransferTypeEditDTO SerialRuleInventoryTransferTypeDto);
        bool DeleteSerialRuleDetail(string SerialRuleID, string LineIDs);

        /// <summary>
        /// The line id is a decimal here, while the receipt, shipping and transfer lookups take it
        /// as a string.
        /// </summary>
        SerialRuleDetailEditDTO GetSerialRuleDetailEditDTOById(string SerialRuleId, decimal LineID);

        List<SerialRuleDetailQueryDTO> GetSerialRuleDetailQueryDTOByParam(SearchParameters seachParameters);

        bool SaveSerialRuleDetail(SerialRuleDetailEditDTO SerialRuleDto);

    }
}
