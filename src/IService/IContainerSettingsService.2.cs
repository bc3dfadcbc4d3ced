/*
 * Declares members over sku_lpn_setting records keyed either by owner and sku or by owner and
 * container type. Init and Get take ownerId and skuId, and InitByContainerType and
 * GetByContainerType take ownerId and lpnCode. Edit, save, delete and import work through
 * SkuLpnSettingNewEditDTO, and CalcUsedLpnQty maps a decimal quantity to a decimal result.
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
        /// 根据货主、货品检查货品容器设置，如果设置不存在，执行初始化
        /// </summary>        
        /// <param name="ownerId">货主Id</param>
        /// <param name="skuId">货品Id</param>
        void Init(string ownerId, string skuId);

        /// <summary>
        /// Returns nothing; it takes ownerId and lpnCode, the same key pair as GetByContainerType.
        /// </summary>
        void InitByContainerType(string ownerId, string lpnCode);

        /// <summary>
        /// 根据货主、货品获取货品容器设置基本信息
        /// </summary>        
        /// <param name="ownerId">货主Id</param>
        /// <param name="skuId">货品Id</param>
        sku_lpn_setting Get(string ownerId, string skuId);

        /// <summary>
        /// 根据货主、容器类型获取对应的设置
        /// </summary>
        /// <param name="ownerId">货主Id</param>
        /// <param name="lpnCode">容器类型</param>
        sku_lpn_setting GetByContainerType(string ownerId, string lpnCode);

        /// <summary>
        /// 根据条件获取货品容器设置基本列表
        /// </summary>        
        List<sku_lpn_setting> Search(SearchParameters search);

        /// <summary>
        /// Takes one string id, unlike Get, which needs both ownerId and skuId.
        /// </summary>
        SkuLpnSettingNewEditDTO GetSkuLpnSettingEditDTO(string id);

        /// <summary>
        /// Returns a WebApiResult instead of a bool, and the caller must pass the
        /// DTO_LOGIN_USER_INFO explicitly.
        /// </summary>
        WebApiResult SaveSkuLpnSetting(SkuLpnSettingNewEditDTO data, DTO_LOGIN_USER_INFO user);

        bool DeleteSkuLpnSettings(List<string> ids);

        /// <summary>
        /// Takes a list of edit DTOs and the user, and returns List&lt;object&gt;, so callers must
        /// cast each returned item.
        /// </summary>
        List<object> SkuLpnSettingImport(List<SkuLpnSettingNewEditDTO> paramObjs, DTO_LOGIN_USER_INFO user);

        /// <summary>
        /// 根据传入的货品数量，向上取整返回已耗用的Lpn数量，如果Lpn对应的货品数量为小数点类型，则直接计算为1个，不再向上取整，结果取小数点精确到小数点第二位
        /// </summary>
        /// <param name="skuQty"></param>
        /// <returns></returns>
        decimal CalcUsedLpnQty(decimal skuQty);
    }
}
