/*
 * Declares the operations for barcode rules, their detail lines, rule filters and regular
 * expression records. Searches take dynamic SearchParameters and return query DTO lists. Single
 * lookups return edit DTOs. Saves and deletes report their outcome as a bool.
 */
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IBarcodeRuleService
    {
        /// <summary>
        /// Takes one object array per rule, so a rule's key values travel together as one entry.
        /// </summary>
        bool DeleteBarcodeRuleById(List<object[]> BarcodeRuleIDs);

        /// <summary>
        /// Detail lines are identified by query DTOs rather than by ids.
        /// </summary>
        bool DeleteBarcodeRuleDetail(List<BarcodeRuleDetailQueryDTO> query);

        BarcodeRuleEditDTO GetBarcodeRuleEditDTOById(string BarcodeRuleId);

        BarcodeRuleDetailEditDTO GetBarcodeRuleDetailEditDTOById(BarcodeRuleDetailQueryDTO query);

        List<BarcodeRuleQueryDTO> GetBarcodeRuleAllDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        List<BarcodeRuleQueryDTO> GetBarcodeRuleQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        List<BarcodeRuleDetailQueryDTO> GetBarcodeRuleDetailQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters args);

        List<BarcodeRuleFilterQueryDTO> GetBarcodeRuleFilterQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters args);

        bool SaveBarcodeRule(BarcodeRuleEditDTO BarcodeRuleDto);

        bool SaveBarcodeRuleDetail(BarcodeRuleDetailEditDTO DetailDto);

        #region 正则表达式

        List<RegularExpressionQueryDTO> GetRegularExpressionQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);
        bool SaveRegularExpression(RegularExpressionEditDTO RegularExpressionDto);
        /// <summary>
        /// Takes its ids as one string, unlike the rule delete, which takes a list of key arrays.
        /// </summary>
        bool DeleteRegularExpression(string guids);
        #endregion
    }
}
