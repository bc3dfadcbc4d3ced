/*
 * Declares delete, fetch, save and search for sys codes and their details. Header methods take
 * keys as params object[], so callers pass the key values directly. GetSysCodeDetailEditDTOById
 * needs an explicit array, and DeleteSysCodeDetailById takes a list of key arrays. SyncResult is
 * fully qualified because DTO.Other is not imported.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISysCodeService
    {
        /// <summary>
        /// 根据ID删除
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        bool DeleteSysCodeById(params object[] keyValue);

        bool DeleteSysCodeDetailById(List<object[]> keyValues);

        SysCodeEditDTO GetSysCodeEditDTOById(params object[] keyValue);

        SysCodeDetailEditDTO GetSysCodeDetailEditDTOById(object[] keyValue);

        List<SysCodeQueryDTO> GetSysCodeQueryDTOByParam(SearchParameters seachParameters);

        bool SaveSysCode(SysCodeEditDTO SysCodeDto);

        bool SaveSysCodeDetail(SysCodeDetailEditDTO sysCodeDetailDto);

        List<SysCodeDetailQueryDTO> GetSysCodeDetailQueryDTOByParam(SearchParameters seachParameters);

        List<SCM.WMS7.DTO.Other.SyncResult> ImportSysCodeDetail(List<ImportSysCodeDetailDTO> datas);

        List<sys_code> Search(SearchParameters searchParameters);
    }
}
