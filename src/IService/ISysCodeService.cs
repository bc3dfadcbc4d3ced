using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// System code contract; header and detail lookups take object arrays holding the key values,
    /// so the order of the values must follow the key order.
    /// </summary>
    public interface ISysCodeService
    {
        /// <summary>
        /// 删除系统代码基于搜索条件对象DTO
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        bool DeleteSysCodeById(params object[] keyValue);

        /// <summary>
        /// 删除系统代码详情基于详情主键ID
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        bool DeleteSysCodeDetailById(List<object[]> keyValues);

        /// <summary>
        /// 获取系统代码基于搜索条件对象DTO
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        SysCodeEditDTO GetSysCodeEditDTOById(params object[] keyValue);

        /// <summary>
        /// 获取系统代码详情基于详情主键ID
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        SysCodeDetailEditDTO GetSysCodeDetailEditDTOById(object[] keyValue);


        /// <summary>
        /// 获取系统代码基于搜索条件对象DTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SysCodeQueryDTO> GetSysCodeQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存系统代码基于搜索条件对象DTO
        /// </summary>
        /// <param name="SysCodeDto"></param>
        /// <returns></returns>
        bool SaveSysCode(SysCodeEditDTO SysCodeDto);

        /// <summary>
        /// 系保存统代码详情基于搜索条件对象DTO
        /// </summary>
        /// <param name="sysCodeDetailDto"></param>
        /// <returns></returns>
        bool SaveSysCodeDetail(SysCodeDetailEditDTO sysCodeDetailDto);

        /// <summary>
        /// 系统代码详情基于搜索条件对象DTO列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SysCodeDetailQueryDTO> GetSysCodeDetailQueryDTOByParam(SearchParameters seachParameters);


        /// <summary>
        /// 导入代码
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<SyncResult> ImportSysCodeDetail(List<ImportSysCodeDetailDTO> datas);

        /// <summary>
        /// 搜索连配合
        /// </summary>
        /// <returns></returns>
        List<sys_code> Search(SearchParameters searchParameters);
    }
}
