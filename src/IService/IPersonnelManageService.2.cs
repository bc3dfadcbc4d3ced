using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 人员管理Service
    /// </summary>
    public interface IPersonnelManageService
    {
        /// <summary>
        /// Gets personnel rows that match the search parameters, as query DTOs.
        /// GetPersonnelManageEditDTOById gives the editable form of one record.
        /// </summary>
        List<PersonnelManageQueryDTO> GetPersonnelManageQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据Id获取人员管理详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        PersonnelManageEditDTO GetPersonnelManageEditDTOById(string id);

        #region 保存人员信息
        /// <summary>
        /// 批量删除人员信息
        /// </summary>
        /// <param name="ids">人员ID</param>
        /// <returns></returns>
        bool DeletePersonnelManageById(List<string> ids);

        /// <summary>
        /// 保存人员信息
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<SyncResult> BatchSave(List<PersonnelManageEditDTO> datas, bool isDiffUpdate = false);
        #endregion
    }
}
