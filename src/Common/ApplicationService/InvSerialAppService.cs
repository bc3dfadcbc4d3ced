/*
 * Saves and deletes inventory serial-number records through a manager service that the constructor
 * resolves from the work context. Save picks create or edit by looking up SERIAL_GUID.
 * DeleteAsPossible deletes ids one at a time, commits each separately and collects one SyncResult
 * per id in input order. The unit of work and its wrapper come from the constructor and are
 * exposed as read-only properties, which the delete loop uses to bracket each service call and to
 * reset after a failure.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 库存序列号应用服务层.
    /// </summary>
    public class InvSerialAppService : IAppService
    {
        private IWmsWorkContext unity; // 工作上下文
        private UnitOfWork<scmwmsContext> unitOfWork; // 工作单元类
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap; // 工作单元类

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvSerialAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.service = unity.Resolve<IInvSerialManagerService>();
        }
        private IInvSerialManagerService service; // 序列号管理服务接口

        /// <summary>
        /// 工作单元类.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        /// <summary>
        /// 工作单元的工作者.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        /// <summary>
        /// 保存序列号数据.
        /// </summary>
        /// <param name="invSerialData">序列号数据.</param>
        public void Save(InvSerialEditDTO invSerialData)
        {
            // For example, a DTO whose SERIAL_GUID finds no record goes to Create, and one that
            // finds a record goes to Edit with the same DTO. Save itself calls no Commit.
            var model = service.Get(invSerialData.SERIAL_GUID);
            if (model == null)
            {
                service.Create(invSerialData);
            }
            else
            {
                service.Edit(invSerialData);
            }
        }

        /// <summary>
        /// 删除序列号数据.
        /// </summary>
        /// <param name="ids">序列号guid.</param>
        /// <returns>处理结果.</returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var actionResults = new List<SyncResult>();
            foreach (string id in ids)
            {
                try
                {
                    // Commits are prohibited only across service.Delete, and then each id is
                    // committed on its own, as in the rule deletion.
                    UnitOfWorkWrap.ProhibitCommit();
                    service.Delete(id);
                    UnitOfWorkWrap.ResetCommit();

                    this.Commit();
                    actionResults.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // On failure the wrapper is reset and the loop moves to the next id. The
                    // failure entry has no DATA_ID, so it matches its id only by position.
                    this.UnitOfWorkWrap.Reset();
                    actionResults.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    // The whole exception is logged as JSON at info level.
                    LogEx.LogInfo("InvSerialAppServicecs.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex, false)); ;
                }
            }

            return actionResults;
        }
    }
}
