/*
 * Manages labels attached to orders: it caches label_manage records by GUID, renders them as HTML,
 * checks label ID lists, attaches them to receipts, shipping orders or waves, and deletes labels.
 * SetLabel must run first to fill the in-memory lableList. GetLabels, GetLabelHtml and CheckLabel
 * read only that cache, so without it lookups come back empty and any non-empty label list fails
 * the check. Saving and deleting commit through the shared UnitOfWorkWrap, and errors are returned
 * as SyncResult values with IS_OK "N" instead of being thrown.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum.SysModule;
using Module = SCM.WMS7.DTO.Enum.SysModule.Module;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using System.Text;
using SCM.WMS7.Model.SqlModel;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 标签打印管理
    ///  </summary>
    public class LabelManageAppService : IAppService
    {
        #region 构造函数
        private IWmsWorkContext unity;
        public LabelManageAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        private UnitOfWork<scmwmsContext> unitOfWork;
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return this.unitOfWork; }
        }

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return this.unitOfWorkWrap; }
        }
        #endregion

        /// <summary>
        /// 删除
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var labelMgrService = unity.Resolve<ILabelManageService>();
            var li = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    // Commits are held off while Delete runs and allowed again just before
                    // this.Commit(), so each id is committed on its own and a later failure does
                    // not undo ids already committed.
                    UnitOfWorkWrap.ProhibitCommit();
                    labelMgrService.Delete(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    li.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The wrapper is reset before the next id, and the error goes into that id's
                    // result instead of ending the loop.
                    UnitOfWorkWrap.Reset();
                    li.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("LabelManageAppService.DeleteAsPossible:" + JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
            return li;
        }

        /// <summary>
        /// Per-instance cache that SetLabel replaces on every call.
        /// </summary>
        List<label_manage> lableList = new List<label_manage>();
        /// <summary>
        /// 根据标签id获取标签详情
        /// </summary>
        public List<label_manage> GetLabels(string labelId)
        {
            var listKey = labelId.Split(',');
            if (listKey.Length == 0)
                return new List<label_manage>();
            // Only exact GUID matches are kept, in cache order. IDs that are not cached are
            // dropped, so input "a,b,x" with a and b cached gives two records.
            return lableList.Where(c => listKey.Contains(c.GUID)).ToList();
        }
        /// <summary>
        /// 根据标签id获取标签详情
        /// </summary>
        public void SetLabel(List<string> labelIds)
        {
            // 设置缓存
            lableList = new List<label_manage>();
            // The cache is already cleared at this point, so an empty input leaves it empty.
            if (labelIds.Count == 0)
                return;
            var list = new List<string>();
            foreach (var item in labelIds)
            {
                list.AddRange(item.Split(','));
            }
            // Entries may hold several comma-separated IDs, so ["a,b","b,c"] becomes a, b, c and
            // each GUID is queried once.
            list = list.Distinct().ToList();
            var repository = unity.Resolve<CrudRepositoryBase>();
            // IDs are queried 1000 at a time to bound the Contains list, so 2500 IDs run as
            // batches of 1000, 1000 and 500.
            BatchProcess<string> batchProcess = new BatchProcess<string>(list, 1000);
            while (!batchProcess.IsProcessEnd)
            {
                var batchIds = batchProcess.GetProcessData();
                var result = repository.GetByQuery<label_manage>(q => batchIds.Contains(q.GUID), true, false);
                // The first batch with no matches ends loading, and later batches are not queried.
                if (result.Count == 0)
                    break;
                lableList.AddRange(result);
            }

        }

        /// <summary>
        /// 获取标签html，标签模板id用逗号隔开
        /// </summary>
        public string GetLabelHtml(string labelId)
        {
            if (string.IsNullOrEmpty(labelId))
                return string.Empty;
            var list = GetLabels(labelId);
            if (list.Count == 0)
                return string.Empty;
            // 获取标签模板
            StringBuilder sb = new StringBuilder();
            foreach (var item in list)
            {
                // Each label adds one styled fragment, and the fragments are joined with no
                // separator.
                sb.Append(Utility.GetDeviceLabelStyle(item.LABEL_CONTENT, item.LABEL_COLOR));
            }
            return sb.ToString();
        }


        /// <summary>
        /// 保存标签
        /// </summary>
        public SyncResult SaveLabel(Module module, string orderIds, string saveType, string labelIds)
        {
            var result = new SyncResult { IS_OK = "Y" };
            try
            {
                // Validation runs before any order is loaded. Its BusinessException is caught
                // below and returned as IS_OK "N".
                CheckLabel(labelIds);
                //主表
                var ids = orderIds.Split(',').ToList();
                if (ids.Count == 0)
                    return result;
                var repository = unity.Resolve<CrudRepositoryBase>();
                switch (module)
                {
                    case Module.Receipt:
                        // The raw comma-separated labelIds string is stored on each loaded entity
                        // and saved by the commit below. Modules other than the three listed
                        // change nothing but still report success.
                        repository.GetByIDs<receipt>(x => x.RECEIPT_ID, ids, false).ForEach(c => c.LABEL = labelIds);
                        break;
                    case Module.ShippingOrder:
                        repository.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, ids, false).ForEach(c => c.LABEL = labelIds);
                        break;
                    case Module.Wave:
                        repository.GetByIDs<Model.Models.wave>(x => x.WAVE_ID, ids, false).ForEach(c => c.LABEL = labelIds);
                        break;

                    default:
                        break;
                }
                UnitOfWorkWrap.Commit();
                return result;
            }
            catch (Exception ex)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }
        }

        /// <summary>
        /// 检查
        /// </summary>
        /// <param name="labelIds"></param>
        private void CheckLabel(string labelIds)
        {
            if (string.IsNullOrEmpty(labelIds))
                return;
            var list = GetLabels(labelIds);
            // Counts are compared, so duplicates are also rejected. "a,a" with only a cached gives
            // 2 IDs against 1 record and throws.
            if (labelIds.Split(',').Length != list.Count)
            {
                throw new BusinessException("存在非法标签");
            }
        }



    }
}
