/*
 * Declares data isolation setup. Init selects a record by id. The create calls add filters, users
 * and roles without an id argument, and user or role links are deleted by decimal line id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.DataInsulate
{
    /// <summary>
    /// 数据隔离设置
    /// </summary>
    public interface IDataInsulateServiceNew
    {
        List<data_insulate> Search(SearchParameters searchParameters);

        void Init(string dataInsulateId);

        void Create(DataInsulateEditDTO editDTO);


        void CreateFilters(List<DataInsulateFilterEditDTO> filters);

        void CreateUsers(List<string> userIds);

        void CreateRoles(List<string> roleIds);


        void DeleteUsers(List<decimal> lineIds);

        void DeleteRoles(List<decimal> lineIds);
    }
}
