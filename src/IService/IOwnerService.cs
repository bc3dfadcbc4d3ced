using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 物主业务管理模块IService
    /// </summary>
    public interface IOwnerService
    {

        /// <summary>
        /// 依物主初始化预绑规则
        /// </summary>
        /// <param name="ownerids">物主DTO</param>
        /// <returns>同步结果</returns>
        List<SyncResult> InitalizeSkuRule(OwnerEditDTO ownerids);

        /// <summary>
        /// 删除物主
        /// </summary>
        /// <param name="ownerids">物主IDs</param>
        /// <returns>同步结果</returns>
        List<SyncResult> DeleteOwners(string ownerids);

        /// <summary>
        /// 物主查询条件查询
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns>物主查询DTO</returns>
        List<OwnerQueryDTO> GetOwnerQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取物主编辑DTO
        /// </summary>
        /// <param name="ownerID">物主Id</param>
        /// <returns>物主编辑DTO</returns>
        OwnerEditDTO GetOwnerEditDtoById(string ownerID);

        /// <summary>
        /// 获取物主告警
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        List<OwnerAlrSettingEditDTO> GetOwnerAlrSettingEditByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取物主业务类型设置查询DTO
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns>物主业务类型设置查询dto</returns>
        List<OwnerTypeSettingQueryDTO> GetOwnerTypeSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存物主及批次属性设置
        /// </summary>
        /// <param name="ownerDTO">物主DTO</param>
        /// <returns>保存物主及批次属性设置</returns>
        bool SaveOwnerAndLotAttr(OwnerEditDTO ownerDTO);

        /// <summary>
        /// 保存物主类型信息
        /// </summary>
        /// <param name="objectList">物主类型信息</param>
        /// <returns>保存物主类型操作的guid集合</returns>
        List<object> SaveOwnerType(List<OwnerTypeSettingEditDTO> objectList);


        /// <summary>
        /// 保存物主作业类型
        /// </summary>
        /// <param name="ownerTypeSettingEditDTO">物主业务类型设置编辑dto</param>
        /// <returns>执行结果</returns>
        bool SaveOwnerTypeSetting(OwnerTypeSettingEditDTO ownerTypeSettingEditDTO);

        /// <summary>
        /// 删除物主作业类型
        /// </summary>
        /// <param name="ids">主键集</param>
        /// <returns>执行结果</returns>
        bool DeleteOrderType(List<object[]> ids);

        /// <summary>
        /// 获取物主入库流程设置查询DTO
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns>物主查询DTO</returns>
        List<OwnerRPSettingQueryDTO> GetOwnerRPSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除物主入库设置
        /// </summary>
        /// <param name="keyValues">主键集</param>
        /// <returns>执行结果</returns>
        bool DeleteOwneRpSetting(List<object[]> keyValues);
        /// <summary>
        /// 保存物入库流程设置
        /// </summary>
        /// <param name="objectList">物主入库流程设置信息</param>
        /// <returns>物主入库流程设置操作的guid集合</returns>
        List<object> SaveRpSetting(List<OwnerRPSettingEditDTO> objectList);

        /// <summary>
        /// 保存物主入库设置
        /// </summary>
        /// <param name="ownerRPSettingDTO">物主入库流程</param>
        /// <returns>执行结果</returns>
        bool SaveOwnerRpFlow(OwnerRPSettingEditDTO ownerRPSettingDTO);

        /// <summary>
        /// 根据主键获取自定义字段信息
        /// </summary>
        /// <param name="Id">id</param>
        /// <returns></returns>
        OwnerRPSettingUdfEditDTO GetOwnerRPSettingUdfEditById(string Id);

        /// <summary>
        /// 物主入库流程设置标题查询
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<OwnerRPSettingUdfQueryDTO> GetOwnerRPSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存物主入库设置
        /// </summary>
        /// <param name="rpudfDto">物主入库流程</param>
        /// <returns>执行结果</returns>
        string SaveRpSettingUdf(OwnerRPSettingUdfEditDTO rpudfDto);

        /// <summary>
        /// 删除物主入库设置
        /// </summary>
        /// <param name="guids">选中集</param>
        /// <returns></returns>
        List<SyncResult> DeleteRpSettingUdf(string guids);

        /// <summary>
        /// 获取物主入库单据过滤条件查询对象
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingFilterEditDTO> GetOwnerRPSettingFilterEditByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取物主入库单据列表查询对象
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OwnerRPSettingListQueryDTO> GetOwnerRPSettingListQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 查询物主出库流程设置
        /// </summary>
        /// <param name="seachParameters">物主出库流程设置查询CritDTO</param>
        /// <returns>物主出库流程设置查询DTO</returns>
        List<OwnerOPSettingQueryDTO> GetOwnerOPSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除物主出库流程设置
        /// </summary>
        /// <param name="keyValues">选中集</param>
        /// <returns>执行结果</returns>
        bool DeleteOwnerOpSetting(List<object[]> keyValues);

        /// <summary>
        /// 删除物主出库设置自定义字段
        /// </summary>
        /// <param name="guids">GUID</param>
        /// <returns>同步结果</returns>
        List<SyncResult> DeleteOpSettingUdf(string guids);

        /// <summary>
        /// 保存物主出库流程设置
        /// </summary>
        /// <param name="objectList">物主出库流程设置信息</param>
        /// <returns>物主出库流程设置操作的guid集合</returns>
        List<object> SaveOpSetting(List<OwnerOPSettingEditDTO> objectList);

        /// <summary>
        /// 修改物主出库流程设置
        /// </summary>
        /// <param name="ownerOPSettingDTO">物主出库流程设置</param>
        /// <returns>执行结果</returns>
        bool SaveOwnerOpFlow(OwnerOPSettingEditDTO ownerOPSettingDTO);

        /// <summary>
        /// 获取物主出库流程设置编辑DTO
        /// </summary>
        /// <param name="guid">出库流程设置guid</param>
        /// <returns>物主出库流程设置编辑DTO</returns>
        OwnerOPSettingUdfEditDTO GetOwnerOPSettingUdfEditDTO(string guid);

        /// <summary>
        /// 获取物主出库流程自定义字段查询DTO
        /// </summary>
        /// <param name="seachParameters">物主出库流程自定义字段查询CritDTO</param>
        /// <returns>物主出库流程自定义字段查询DTO</returns>
        List<OwnerOPSettingUdfQueryDTO> GetOwnerOPSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 修改物主出库设置自定义字段
        /// </summary>
        /// <param name="opudfDto">物主出库流程</param>
        /// <returns>执行结果</returns>
        string SaveOpSettingUdf(OwnerOPSettingUdfEditDTO opudfDto);

        /// <summary>
        /// 获取物主出库单据过滤条件查询对象
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OwnerOPSettingFilterEditDTO> GetOwnerOPSettingFilterEditByParam(SearchParameters searchParameters);

        /// <summary>
        /// 获取物主出库单据列表查询对象
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<OwnerOPSettingListQueryDTO> GetOwnerOPSettingListQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 物主库存流程设置查询
        /// </summary>
        /// <param name="seachParameters">物主出库流程设置查询CritDTO</param>
        /// <returns>物主库存流程设置查询DTO</returns>
        List<OwnerInvSettingQueryDTO> GetOwnerInvSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 删除物主库存流程设置
        /// </summary>
        /// <param name="keyValues">选中集</param>
        /// <returns>执行结果</returns>
        bool DeleteOwnerInvSetting(List<object[]> keyValues);

        /// <summary>
        /// 保存物主库存流程设置
        /// </summary>
        /// <param name="objectList">物主库存流程设置信息</param>
        /// <returns>物主库存流程设置操作的guid集合</returns>
        List<object> SaveInvSetting(List<OwnerInvSettingEditDTO> objectList);

        /// <summary>
        /// 保存物主入库设置
        /// </summary>
        /// <param name="ownerInvSettingDTO">物主库存流程</param>
        /// <returns>执行结果</returns>
        string SaveOwnerInvFlow(OwnerInvSettingEditDTO ownerInvSettingDTO);

        /// <summary>
        /// 根据主键获取自定义字段信息
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        List<OwnerInvSettingUdfQueryDTO> GetOwnerInvSettingUdfQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据主键获取自定义字段信息
        /// </summary>
        /// <param name="guid">id</param>
        /// <returns></returns>
        OwnerInvSettingUdfEditDTO GetOwnerInvSettingUdfById(string guid);

        /// <summary>
        /// 保存物主入库设置
        /// </summary>
        /// <param name="invudfDto">物主库存流程</param>
        /// <returns>执行结果</returns>
        string SaveInvSettingUdf(OwnerInvSettingUdfEditDTO invudfDto);

        /// <summary>
        /// 删除物主入库设置
        /// </summary>
        /// <param name="guids">选中集</param>
        /// <returns></returns>
        List<SyncResult> DeleteInvSettingUdf(string guids);

        /// <summary>
        /// 获取物主库存单据过滤条件查询对象
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingFilterEditDTO> GetOwnerInvSettingFilterByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取物主入库单据列表查询对象
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerInvSettingListQueryDTO> GetOwnerInvSettingListQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 物主工作设置变更
        /// </summary>
        /// <param name="ownerWorkSettingEditDTO">物主工作设置</param>
        string SaveOwnerWorkSetting(OwnerWorkSettingEditDTO ownerWorkSettingEditDTO);

        /// <summary>
        /// 获取物主工作设置查询对象
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<OwnerWorkSettingQueryDTO> GetOwnerWorkSettingQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 获取物主工作设置编辑对象
        /// </summary>
        /// <param name="queryDto"></param>
        /// <returns></returns>
        OwnerWorkSettingEditDTO GetOwnerWorkSettingByQuery(OwnerWorkSettingQueryDTO queryDto);
        /// <summary>
        /// 载入所有物主资料
        /// </summary>
        /// <returns>物主资料集合</returns>
        List<owner> GetAll();

        /// <summary>
        /// 查询物主
        /// </summary>
        /// <param name="searchParam">查询参数</param>
        /// <returns>物主集合</returns>
        List<owner> Search(SearchParameters searchParam);
    }
}
