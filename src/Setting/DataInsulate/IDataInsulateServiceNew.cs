/*
 * CreateFilters, CreateUsers, CreateRoles and the two Delete methods take no record id, so they
 * apply to state the service holds, such as the record chosen by Init. Users and roles are removed
 * by decimal line ids, not by user or role id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Setting.DataInsulate
{
    public interface IDataInsulateServiceNew
    {
        List<data_insulate> Search(SearchParameters searchParameters);

        void Init(string dataInsulateId);

        void Create(DataInsulateEditDTO editDTO);

        #region 修改新增功能用的接口

        void CreateFilters(List<DataInsulateFilterEditDTO> filters);
        void CreateUsers(List<string> userIds);
        void CreateRoles(List<string> roleIds);

        void DeleteUsers(List<decimal> lineIds);
        void DeleteRoles(List<decimal> lineIds);

        #endregion
    }
}
