using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 货主Service
    /// </summary>
    public interface IOwnerService
    {
        /// <summary>
        /// 初始化货主的料号规则
        /// </summary>
        /// <param name="ownerids"></param>
        List<DTO.Other.SyncResult> InitalizeSkuRule(OwnerEditDTO ownerids);

        #region 货主信息
        /// <summary>
        /// 批量删除货主
        /// </summary>
        /// <param name="ownerids">货主ID</param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteOwners(string ownerids);

        /// <summary>
        /// 按查询条件获取查询结果集
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerQueryDTO> GetOwnerQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据ID获取货主编辑数据
        /// </summary>
        /// <param name="ownerID"></param>
        /// <returns></returns>
        OwnerEditDTO GetOwnerEditDtoById(string ownerID);

        /// <summary>
        /// 根据查询条件获取货主报警设置
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerAlrSettingEditDTO> GetOwnerAlrSettingEditByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取货主类型设定
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerTypeSettingQueryDTO> GetOwnerTypeSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="ownerDTO"></param>
        bool SaveOwnerAndLotAttr(OwnerEditDTO ownerDTO);

        /// <summary>
        /// 货主类型设置保存
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveOwnerType(List<OwnerTypeSettingEditDTO> objectList);

        /// <summary>
        /// 货主类型设置保存2
        /// </summary>
        /// <param name="ownerTypeSettingEditDTO"></param>
        /// <returns></returns>
        bool SaveOwnerTypeSetting(OwnerTypeSettingEditDTO ownerTypeSettingEditDTO);


        /// <summary>
        /// 货主类型设置删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        bool DeleteOrderType(List<object[]> ids);


        /// <summary>
        /// 获取收货作业设定
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingQueryDTO> GetOwnerRPSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除收货设定
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        bool DeleteOwneRpSetting(List<object[]> keyValues);

        /// <summary>
        /// 保存收货设定
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveRpSetting(List<OwnerRPSettingEditDTO> objectList);

        /// <summary>
        /// 货主收货设置(流程)保存
        /// </summary>
        /// <param name="ownerRPSettingDTO"></param>
        /// <returns></returns>
        bool SaveOwnerRpFlow(OwnerRPSettingEditDTO ownerRPSettingDTO);

        /// <summary>
        /// 根据ID获取收货作业设置UDF字段
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        OwnerRPSettingUdfEditDTO GetOwnerRPSettingUdfEditById(string Id);

        /// <summary>
        /// 根据参数获取收货作业设置UDF字段
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingUdfQueryDTO> GetOwnerRPSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存收货作业设置UDF字段
        /// </summary>
        /// <param name="rpudfDto"></param>
        /// <returns></returns>
        string SaveRpSettingUdf(OwnerRPSettingUdfEditDTO rpudfDto);

        /// <summary>
        /// 根据GUID批量删除收货作业设置UDF字段
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteRpSettingUdf(string guids);

        /// <summary>
        /// 根据ID查找收货作业设置Filter字段
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingFilterEditDTO> GetOwnerRPSettingFilterEditByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据条件查找收货作业设置list字段
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingListQueryDTO> GetOwnerRPSettingListQueryByParam(SearchParameters searchParameters);

        #endregion

        #region 出库作业设置
        /// <summary>
        /// 获取出库作业设定
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerOPSettingQueryDTO> GetOwnerOPSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除出库设定
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        bool DeleteOwnerOpSetting(List<object[]> keyValues);

        /// <summary>
        /// 根据GUID批量删除出库作业设置UDF字段
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteOpSettingUdf(string guids);

        /// <summary>
        /// 保存出库设定
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveOpSetting(List<OwnerOPSettingEditDTO> objectList);

        /// <summary>
        /// 货主发货设置(流程)保存
        /// </summary>
        /// <param name="ownerOPSettingDTO"></param>
        /// <returns></returns>
        bool SaveOwnerOpFlow(OwnerOPSettingEditDTO ownerOPSettingDTO);

        /// <summary>
        /// 根据ID获取出库作业设置UDF字段
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        OwnerOPSettingUdfEditDTO GetOwnerOPSettingUdfEditDTO(string guid);

        /// <summary>
        /// 根据参数获取出库作业设置UDF字段Query
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerOPSettingUdfQueryDTO> GetOwnerOPSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存出库作业设置UDF字段
        /// </summary>
        /// <param name="opudfDto"></param>
        /// <returns></returns>
        string SaveOpSettingUdf(OwnerOPSettingUdfEditDTO opudfDto);

        /// <summary>
        /// Gets the outbound setting filter rows that match the search parameters, as edit DTOs.
        /// </summary>
        List<OwnerOPSettingFilterEditDTO> GetOwnerOPSettingFilterEditByParam(SearchParameters searchParameters);

        /// <summary>
        /// Gets the outbound setting list rows that match the search parameters, as query DTOs.
        /// </summary>
        List<OwnerOPSettingListQueryDTO> GetOwnerOPSettingListQueryByParam(SearchParameters searchParameters);


        #endregion


        #region 库存设置

        /// <summary>
        /// 货主设置库存设定
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingQueryDTO> GetOwnerInvSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除库存设定
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        bool DeleteOwnerInvSetting(List<object[]> keyValues);

        /// <summary>
        /// 保存库存设定
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveInvSetting(List<OwnerInvSettingEditDTO> objectList);

        /// <summary>
        /// 货主库存设置(流程)保存
        /// </summary>
        /// <param name="ownerInvSettingDTO"></param>
        /// <returns></returns>
        string SaveOwnerInvFlow(OwnerInvSettingEditDTO ownerInvSettingDTO);

        /// <summary>
        /// 根据参数获取库存设置UDF字段
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingUdfQueryDTO> GetOwnerInvSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// id查库存设置UDF
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        OwnerInvSettingUdfEditDTO GetOwnerInvSettingUdfById(string guid);

        /// <summary>
        /// 保存库存UDF字段
        /// </summary>
        /// <param name="invudfDto"></param>
        /// <returns></returns>
        string SaveInvSettingUdf(OwnerInvSettingUdfEditDTO invudfDto);

        /// <summary>
        /// 根据GUID批量删除库存UDF字段
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> DeleteInvSettingUdf(string guids);

        /// <summary>
        /// 根据条件查找库存设备Filter
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingFilterEditDTO> GetOwnerInvSettingFilterByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据条件查找货主库存List
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingListQueryDTO> GetOwnerInvSettingListQueryByParam(SearchParameters seachParameters);

        #endregion

        #region 员工信息

        /// <summary>
        /// Saves an owner work setting. The result comes back as a string, not a bool like the
        /// other save methods here.
        /// </summary>
        string SaveOwnerWorkSetting(OwnerWorkSettingEditDTO ownerWorkSettingEditDTO);

        /// <summary>
        /// Gets owner work setting rows that match the search parameters.
        /// </summary>
        List<OwnerWorkSettingQueryDTO> GetOwnerWorkSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// Gets the editable work setting. It is looked up from a query row, not from an id.
        /// </summary>
        OwnerWorkSettingEditDTO GetOwnerWorkSettingByQuery(OwnerWorkSettingQueryDTO queryDto);
        #endregion

        /// <summary>
        /// 获取数据查询的所有权值
        /// </summary>
        /// <returns></returns>
        List<owner> GetAll();

        /// <summary>
        /// Searches owner entities directly. GetOwnerQueryByParam returns query DTOs for the same
        /// kind of search.
        /// </summary>
        List<owner> Search(SearchParameters searchParam);
    }
}
