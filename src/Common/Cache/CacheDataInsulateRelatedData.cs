/*
 * Holds one data insulate record with its role and user rows for a single registered id. Each is
 * loaded lazily from the repository on first request and kept until a different id is registered.
 * Register clears all three cached values whenever the id changes, and also on any null or empty
 * id. After that the getters return null without querying.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 缓存隔离数据关联数据
    /// </summary>
    public class CacheDataInsulateRelatedData : ICacheDataInsulateRelatedData
    {
        /// <summary>
        /// 隔离数据Id
        /// </summary>
        public string DataInsulateId { get; private set; }

        /// <summary>
        /// Guard for the getters: without an id they skip the query and return the still-null
        /// field.
        /// </summary>
        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(DataInsulateId);
            }
        }

        /// <summary>
        /// 注册隔离数据Id
        /// </summary>
        /// <param name="dataInsulateId"></param>
        public void Register(string dataInsulateId)
        {
            if (string.IsNullOrEmpty(dataInsulateId) || dataInsulateId != this.DataInsulateId)
            {
                DataInsulateId = dataInsulateId;
                // Clearing here stops the getters from returning rows of the previously registered
                // id.
                Reset();
            }
        }

        private void Reset()
        {
            dataInsulate = null;
            roles = null;
            users = null;
        }

        protected CrudRepositoryBase repo;

        /// <summary>The work context's repository, which the getters read the rule set and its roles and users through.</summary>
        public CacheDataInsulateRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private data_insulate dataInsulate = null;
        private List<data_insulate_role> roles = null;
        private List<data_insulate_user> users = null;

        /// <summary>
        /// 获取隔离数据
        /// </summary>
        /// <returns></returns>
        public data_insulate Get()
        {
            if (dataInsulate != null)
            {
                return dataInsulate;
            }

            if (IsRegistered)
            {
                // A null result is not remembered, so a missing record is queried again on each
                // call.
                dataInsulate = repo.Get<data_insulate>(x => x.DI_ID == this.DataInsulateId, false);
            }

            return dataInsulate;
        }

        /// <summary>
        /// 获取角色控制数据
        /// </summary>
        /// <returns></returns>
        public List<data_insulate_role> GetRoles()
        {
            if (roles != null)
            {
                return roles;
            }

            if (IsRegistered)
            {
                // An empty list is non-null, so it is kept and not queried again. The same holds
                // for users.
                roles = repo.GetByQuery<data_insulate_role>(n => n.DI_ID == this.DataInsulateId);
            }

            return roles;
        }

        /// <summary>
        /// 获取用户控制数据
        /// </summary>
        /// <returns></returns>
        public List<data_insulate_user> GetUsers()
        {
            if (users != null)
            {
                return users;
            }

            if (IsRegistered)
            {
                users = repo.GetByQuery<data_insulate_user>(n => n.DI_ID == this.DataInsulateId);
            }

            return users;
        }
    }
}
