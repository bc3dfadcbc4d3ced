/*
 * Declares maintenance of import settings, their detail fields and import definitions: deletion,
 * lookup, paged queries and saving, plus copying of setting details. Header saves return a bool,
 * while the detail save and both copy methods return one SyncResult.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IImportSettingService
    {
        /// <summary>
        /// Takes a list of string arrays, whereas DeleteImportSettingDetailById takes a plain list
        /// of strings.
        /// </summary>
        bool DeleteImportSettingById(List<string[]> ImportSettingIDs);

        bool DeleteImportSettingDetailById(List<string> list);

        /// <summary>
        /// The key is passed as params object values, so its parts are given positionally.
        /// </summary>
        ImportSettingEditDTO GetImportSettingEditDTOById(params object[] keyValues);

        ImportEditDTO GetImportEditDTOById(string ImportId);

        List<ImportSettingQueryDTO> GetImportSettingQueryDTOByParam(SearchParameters seachParameters);

        List<ImportQueryDTO> GetImportQueryDTOByParam(SearchParameters seachParameters);

        List<ImportSettingDetailQueryDTO> GetImportSettingDetailQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 导入数据动态设置界面查询。
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<DTO.Query.ImportSettingDetailQueryDTO> GetImportDataSettingDetailQueryDTOByParam(
            SearchParameters seachParameters);

        bool SaveImportSetting(ImportSettingEditDTO ImportSettingDto);

        bool SaveImport(ImportEditDTO importDTO);

        SyncResult SaveImportSettingDetail(List<SubmitTemelateField> fieldlist);

        SyncResult SettingDetailCopy(ImportSetDTO impdata);

        SyncResult SettingDetailCopySubWh(ImportSetDTO impdata);
    }
}
