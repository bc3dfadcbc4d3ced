using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 商品的通用业务逻辑
    /// </summary>
    public interface ISkuService
    {
        #region Sku
        /// <summary>
        /// 根据查询条件获取Sku信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuQueryDTO> GetSkuQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 通过参数获取SkuRule信息
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        List<SkuRuleQueryDTO> GetSkuRuleQueryByParam(SearchParameters args);
        /// <summary>
        /// 保存SKU信息，返回成功失败的结果
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveSku(List<SkuEditDTO> objectList);
        ///<summary>
        ///查询单个商品
        /// </summary>
        /// <param name="skuQuery"></param>
        /// <returns></returns>
        SkuEditDTO GetSkuEditDtoById(SkuQueryDTO skuQuery);
        /// <summary>
        /// 删除商品
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteSkuById(string skuIds);
        /// <summary>
        /// 通过DTOList进行启停
        /// </summary>
        /// <param name="skuDtoList"></param>
        /// <returns></returns>
        string UpdateIsActive(List<SkuEditDTO> skuDtoList);
        #endregion 

        #region SkuRule
        /// <summary>
        /// 获取skuRule的单个查询
        /// </summary>
        /// <param name="skuRuleQuery"></param>
        /// <returns></returns>
        SkuRuleEditDTO GetSkuRuleEditDtoById(SkuRuleQueryDTO skuRuleQuery);
        #endregion

        #region SkuPack
        /// <summary>
        /// 根据参数 获取SkuPack列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuPackQueryDTO> GetSkuPackQueryByParam(SearchParameters seachParameters);
        #endregion

        #region SkuReplenishment
        /// <summary>
        /// 根据查询条件获取SkuReplenishment信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuReplenishmentQueryDTO> GetSkuReplenishmentQueryByParam(SearchParameters seachParameters);
        /// <summary>
        ///保存补货策略信息
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveSkuReplenishment(List<SkuReplenishmentEditDTO> objectList);
        /// <summary>
        /// 创建补货策略
        /// </summary>
        /// <param name="skuRepDto"></param>
        void CreateSkuReplenishment(SkuReplenishmentEditDTO skuRepDto);
        /// <summary>
        /// 编辑补货策略
        /// </summary>
        /// <param name="skuRepDto"></param>
        void EditSkuReplenishment(SkuReplenishmentEditDTO skuRepDto);
        /// <summary>
        /// 获取单个补货策略
        /// </summary>
        /// <param name="skuReplenishmentQueryDTO"></param>
        /// <returns></returns>
        SkuReplenishmentEditDTO GetSkuReplenishmentById(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO);
        /// <summary>
        /// 删除补货策略
        /// </summary>
        /// <param name="skuReplenishmentQueryDTO"></param>
        /// <returns></returns>
        bool DeleteSkuReplenishment(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO);
        #endregion 

        #region sku上架区域
        /// <summary>
        /// 获取Sku上架区域
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<vSkuPutawayQueryDTO> GetSkuPutawayQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 删除上架区
        /// </summary>
        /// <param name="skuPutawayQuery"></param>
        /// <returns></returns>
        bool DeletePutawayLoc(SkuPutawayQueryDTO skuPutawayQuery);
        /// <summary>
        /// 保存上架区
        /// </summary>
        /// <param name="skuPutawayEditDTO"></param>
        /// <returns></returns>
        List<string> SaveSkuPutawayLoc(SkuPutawayEditDTO skuPutawayEditDTO);
        #endregion 

        #region SkuPackKind相关
        /// <summary>
        /// 获取一个Sku是否允许整拖整托
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="isPLU"></param>
        /// <returns></returns>
        bool IsWholePack(sku_rule sku, bool isPLU);
        /// <summary>
        /// 获取一个sku的生效规则(库商品的规则)
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        sku_rule GetValidRule(string ownerId, string skuId);
        #endregion

        /// <summary>
        /// 保存指定的属性
        /// </summary>
        /// <param name="skuDto"></param>
        /// <param name="id"></param>
        /// <param name="fieldlist"></param>
        /// <returns></returns>
        List<SyncResult> SaveEditFields(SkuEditDTO skuDto, string id, string fieldlist);

        /// <summary>
        /// GetLastPtLoc
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="WhConfigDto"></param>
        /// <returns></returns>
        sku_loc GetLastPtLoc(string ownerid, string skuid, WHConfigQueryDTO WhConfigDto);

        /// <summary>
        /// 根据货主和商品ids获取商品列表
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        List<sku> GetSkus(string ownerId, List<string> skuIds);
        /// <summary>
        /// 获取SKU关联供应商
        /// </summary>
        /// <param name="srchDto"></param>
        /// <returns></returns>
        SkuRelatedVendorEditDTO GetSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);

        #region SkuRelatedVendor
        /// <summary>
        /// 获取SkuRelatedVendor列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuRelatedVendorQueryDTO> GetSkuRelatedVendorList(SearchParameters seachParameters);
        /// <summary>
        /// 批量删除供应商商品对应关系
        /// </summary>
        /// <param name="srchDto"></param>
        /// <returns></returns>
        List<SyncResult> DeteleSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);
        /// <summary>
        /// 保存SkuRelatedVendor
        /// </summary>
        /// <param name="skuRelatedVendorDto"></param>
        /// <returns></returns>
        string SaveSkuRelatedVendor(SkuRelatedVendorEditDTO skuRelatedVendorDto);
        /// <summary>
        /// 批量添加关联供应商
        /// </summary>
        /// <param name="srchDto"></param>
        /// <returns></returns>
        List<SyncResult> SaveBatchAddSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto);
        #endregion

        #region SkuPack相关
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="skuPack"></param>
        /// <returns></returns>
        SkuPackEditDTO GetEditSkuPack(SkuPackEditDTO skuPack);
        /// <summary>
        /// 保存编辑 skupack
        /// </summary>
        /// <param name="skuPacks"></param>
        /// <returns></returns>
        List<SyncResult> SaveEditSkuPacks(List<SkuPackEditDTO> skuPacks);
        /// <summary>
        /// 删除skupack
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        List<SyncResult> DeleteSkuPacks(List<SkuPackEditDTO> list);
        #endregion

        #region api 用
        /// <summary>
        /// 商品分组属性设置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuGroup"></param>
        /// <param name="isEmptyOverrid"></param>
        void UpdateGroup(string ownerId, string skuId, SkuGroupInfo skuGroup, bool isEmptyOverrid = true);
        #endregion

        /// <summary>
        /// 查询商品补货策略
        /// </summary>
        /// <param name="search"></param>
        List<sku_replenishment> SearchSkuReplenishment(SearchParameters search);

        /// <summary>
        /// 初始化商品收发货相关逻辑
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        void Init(string ownerId, string skuId);

        /// <summary>
        /// 更新商品收发货规则
        /// </summary>
        /// <param name="rule"></param>
        void UpdateSkuRule(SkuRuleEditDTO rule);

        /// <summary>
        /// 更新商品UDF尺寸重量等信息
        /// </summary>
        /// <param name="udf"></param>
        void UpdateSkuUdf(UDFSettingDTO udf);

        #region sku商品明细界面
        /// <summary>
        /// 根据skuClassA,B,C,D 获取相应的商品信息
        /// </summary>
        /// <param name="skuQuery"></param>
        /// <returns></returns>
        List<SkuQueryDTO> GetSkuByClassIds(List<string> skuQuery);
        /// <summary>
        /// 创建商品UPC
        /// </summary>
        /// <param name="barcodeDtoList"></param>
        void CreateSkuBarcode(List<SkuBarcodeListQueryDTO> barcodeDtoList);
        /// <summary>
        /// 根据sku和存储区，获取库存信息
        /// </summary>
        /// <param name="skuids"></param>
        /// <param name="areaids"></param>
        /// <returns></returns>
        List<SkuInventoryDTO> GetZoneSkuInventoryList(List<string> skuids, string areaids);
        #endregion

        /// <summary>
        /// 获取商品包装规格
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuId">商品ID</param>
        /// <returns></returns>
        string GetPackId(string ownerId, string skuId);
    }
}
