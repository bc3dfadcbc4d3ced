/*
 * Register takes a data-insulate id, then Get, GetRoles and GetUsers return that record with its
 * role rows and user rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheDataInsulateRelatedData
    {
        string DataInsulateId { get; }
        void Register(string dataInsulateId);

        data_insulate Get();

        List<data_insulate_role> GetRoles();

        List<data_insulate_user> GetUsers();
    }
}
