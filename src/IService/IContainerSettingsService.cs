/*
 * Manages per-owner sku_lpn_setting records: initialization and lookup keyed either by SKU id or
 * by container code, search, edit-DTO save, delete and import, plus a consumable quantity
 * calculation. Saving and importing also take the logged-in user, so those writes carry user
 * context.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IContainerSettingsService
    {
        /// <summary>
        /// Keys match the lookups: owner plus SKU id here and in Get, owner plus container code in
        /// InitByContainerType and GetByContainerType.
        /// </summary>
        void Init(string ownerId,string skuId);

        void InitByContainerType(string ownerId, string lpnCode);


        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuId">商品ID</param>
        /// <returns></returns>
        sku_lpn_setting Get(string ownerId,string skuId);

        /// <summary>
        /// 根据集装箱类型获取集装箱设置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="lpnCode"></param>
        /// <returns></returns>
        sku_lpn_setting GetByContainerType(string ownerId, string lpnCode);

        /// <summary>
        /// 查询商品集装箱设定
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<sku_lpn_setting> Search(SearchParameters search);

        SkuLpnSettingNewEditDTO GetSkuLpnSettingEditDTO(string id);

        WebApiResult SaveSkuLpnSetting(SkuLpnSettingNewEditDTO data, DTO_LOGIN_USER_INFO user);

        bool DeleteSkuLpnSettings(List<string> ids);

        /// <summary>
        /// Import returns a List&lt;object&gt; rather than the WebApiResult that SaveSkuLpnSetting
        /// gives for a single save.
        /// </summary>
        List<object> SkuLpnSettingImport(List<SkuLpnSettingNewEditDTO> paramObjs,DTO_LOGIN_USER_INFO user);

        /// <summary>
        /// 计算耗材消耗数量(耗材)
        /// </summary>
        /// <param name="skuQty">商品总数</param>
        /// <returns></returns>
        decimal CalcUsedLpnQty(decimal skuQty);
    }
}
