/*
 * Declares cached data for one data_insulate record, registered by id. Its header, roles and users
 * are read through parameterless getters.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheDataInsulateRelatedData
    {
        string DataInsulateId { get; }
        
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="dataInsulateId"></param>
        void Register(string dataInsulateId);

        data_insulate Get();

        List<data_insulate_role> GetRoles();
        
        List<data_insulate_user> GetUsers();
    }
}
