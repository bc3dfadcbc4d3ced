using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for staff records. BatchSave returns a result for each record, so callers can see
    /// which rows failed. isDiffUpdate defaults to false, so a diff update happens only when the
    /// caller asks for it.
    /// </summary>
    public interface IPersonnelManageService
    {
        /// <summary>
        /// 通过条件获取
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PersonnelManageQueryDTO> GetPersonnelManageQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 通过ID获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        PersonnelManageEditDTO GetPersonnelManageEditDTOById(string id);

        /// <summary>
        /// 通过ID删除
        /// </summary>
        /// <param name="ids"></param>
        bool DeletePersonnelManageById(List<string> ids);

        /// <summary>
        /// 批量保存
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="isDiffUpdate"></param>
        /// <returns></returns>
        List<SyncResult> BatchSave(List<PersonnelManageEditDTO> datas, bool isDiffUpdate= false);
    }
}
