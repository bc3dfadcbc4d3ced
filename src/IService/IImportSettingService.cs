using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 导入模板设置服务
    /// </summary>
    public interface IImportSettingService
    {
        #region 删除方法

        /// <summary>
        /// 根据iD删除导入模板数据
        /// </summary>
        /// <param name="ImportSettingIDs"></param>
        /// <returns></returns>
        bool DeleteImportSettingById(List<string[]> ImportSettingIDs);

        /// <summary>
        /// 删除导入模板从表数据
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        bool DeleteImportSettingDetailById(List<string> list);

        #endregion

        #region 操作实体
        /// <summary>
        /// 根据iD获取导入模板修改DTO实体
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        ImportSettingEditDTO GetImportSettingEditDTOById(params object[] keyValues);

        /// <summary>
        /// 根据iD获取导入修改DTO实体
        /// </summary>
        /// <param name="ImportId"></param>
        /// <returns></returns>
        ImportEditDTO GetImportEditDTOById(string ImportId);

        #endregion

        #region 查询方法
        /// <summary>
        /// 查询导入模板设置界面数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ImportSettingQueryDTO> GetImportSettingQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 查询批量导入管理界面数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ImportQueryDTO> GetImportQueryDTOByParam(SearchParameters seachParameters);


        /// <summary>
        /// 查询导入模板明细界面
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ImportSettingDetailQueryDTO> GetImportSettingDetailQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 查询导入模板明细界面
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ImportSettingDetailQueryDTO> GetImportDataSettingDetailQueryDTOByParam(SearchParameters seachParameters);


        #endregion

        #region 保存方法

        /// <summary>
        /// 保存导入模板
        /// </summary>
        /// <param name="ImportSettingDto"></param>
        /// <returns></returns>
        bool SaveImportSetting(ImportSettingEditDTO ImportSettingDto);



        /// <summary>
        /// 保存导入
        /// </summary>
        /// <param name="importDTO"></param>
        /// <returns></returns>
        bool SaveImport(ImportEditDTO importDTO);

        /// <summary>
        /// 保存导入模板设置
        /// </summary>
        /// <param name="fieldlist"></param>
        /// <returns></returns>
        SyncResult SaveImportSettingDetail(List<SubmitTemelateField> fieldlist);
        /// <summary>
        /// 导入模板明细复制
        /// </summary>
        /// <param name="impdata"></param>
        /// <returns></returns>
        SyncResult SettingDetailCopy(ImportSetDTO impdata);
        /// <summary>
        /// 导入模板明细复制(集团总库内跨子库)
        /// </summary>
        /// <param name="impdata"></param>
        /// <returns></returns>
        SyncResult SettingDetailCopySubWh(ImportSetDTO impdata);

        #endregion
    }
}
