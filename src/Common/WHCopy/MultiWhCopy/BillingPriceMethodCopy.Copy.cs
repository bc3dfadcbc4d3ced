/*
 * Copies the billing_price_method rows named by the given ids from the source warehouse into each
 * target warehouse, inserting new rows and updating existing ones. Copy reads the source rows
 * once, then for each target opens a child container and fetches existing rows by PRICE_METHOD_ID.
 * OrgnizationInsertUpdateData splits the rows into inserts and updates, which are written and
 * committed per target. Every target gets a SyncResult, and an exception for one target is
 * recorded without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using WmsAutoMapper;
using static Quantum.FrameWorkCore.WebUI.C;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 计价方式主档
    /// </summary>
    public class BillingPriceMethodCopy : WhCopyBase, ICopy
    {
        /// <summary>
        /// Keys matched against PRICE_METHOD_ID; kept exactly as supplied.
        /// </summary>
        List<string> idList;
        #region 构造函数
        public BillingPriceMethodCopy(string currentWhGid, List<string> toWhGidList, List<string> ids) : base(currentWhGid, toWhGidList)
        {
            idList = ids;
        }
        #endregion
        /// <summary>
        /// 数据复制
        /// </summary>
        public List<SyncResult> Copy()
        {
            #region  验证传入的ID是否合法

            // An empty whList means no requested id matched a warehouse config by WH_ID or WH_GID,
            // and the call throws instead of reporting per target.
            if (whList == null || !whList.Any())
            {
                throw new BusinessException($"根据仓库ID[{string.Join(",", toWhIdsList)}]未查询到符合条件的目标仓库".R());
            }

            #endregion
            //根据传入的ID从来源获取数据
            var list = fromUnity.Resolve<CrudRepositoryBase>().GetByQuery<billing_price_method>(p => this.idList.Contains(p.PRICE_METHOD_ID), true, true);

            // Missing source data yields one failed result overall, and no target warehouse is
            // opened.
            if (list == null || !list.Any())
            {
                return new List<SyncResult>()
                {
                    new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = $"未查询到来源仓库[{cuttentWhGid}]数据".R()
                    }
                };
            }

            var result = new List<SyncResult>();


            // Driven by the requested ids, so an unmatched id is reported as a failure by the
            // check inside the try.
            foreach (var toWhId in this.toWhIdsList)
            {
                // Defaults to "N" so only a completed commit flips it to success.
                var itemResult = new SyncResult()
                {
                    IS_OK = "N"
                };

                try
                {
                    //验证目标仓库是否存在
                    var toWH = whList.FirstOrDefault(p => p.WH_GID == toWhId || p.WH_ID == toWhId);
                    if (toWH == null)
                    {
                        throw new BusinessException($"仓库[{toWhId}]不存在或已删除".R());
                    }

                    #region 目标WH 复制
                    // A separate child container per target isolates its repository and unit of
                    // work; disposal at block end releases them.
                    using (var toUnity = UnityTool.GetCreateChildContainer(toWhId))
                    {
                        var toWorkContext = toUnity.WorkContext as IWmsWorkContext;
                        var toCrud = toWorkContext.Resolve<CrudRepositoryBase>();

                        var toDBContext = toWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        // Automatic change detection is switched off for the batch so tracker
                        // calls do not rescan all tracked entities each time.
                        toDBContext.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                        // De-duplicated keys are queried in chunks of 200 by GetToWhData; 250 keys
                        // would take two queries, of 200 and 50.
                        var toData = GetToWhData<billing_price_method>(toWorkContext, list.Select(p => p.PRICE_METHOD_ID).Distinct().ToArray(), GetPrpertyInfo<billing_price_method>("PRICE_METHOD_ID"));
                        var operateResult = OrgnizationInsertUpdateData(list, toData, toWhId);
                        // New rows are inserted as one batch, and existing rows are updated one at
                        // a time.
                        if (operateResult.Item1 != null && operateResult.Item1.Any())
                        {
                            toCrud.BatchInsert(operateResult.Item1.ToArray());
                        }
                        if (operateResult.Item2 != null && operateResult.Item2.Any())
                        {
                            foreach (var item in operateResult.Item2)
                            {
                                toCrud.Update(item);
                            }
                        }

                        // A single commit covers all inserts and updates for this target; an
                        // exception here leaves the result failed.
                        toDBContext.Commit(true);
                        itemResult.IS_OK = "Y";
                        itemResult.DATA_ID = toWhId;
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    // The returned message holds only the exception message, and the full
                    // serialized exception goes to the log.
                    itemResult.ERROR_MSG = $"仓库[{toWhId}]复制失败,失败原因:{ex.Message}".R();
                    LogEx.LogInfo(($"[billing_price_method]从仓库[{cuttentWhGid}]复制到{toWhId}异常:" + JsonConvert.SerializeObject(ex)).R());
                }

                // Results follow the order of toWhIdsList, one per entry.
                result.Add(itemResult);
            }

            return result;
        }
        /// <summary>
        /// 组织新增、更新数据
        /// </summary>
        /// <param name="fromDataList"></param>
        /// <param name="existsToList"></param>
        /// <param name="toWhId"></param>
        /// <returns></returns>
        Tuple<List<billing_price_method>, List<billing_price_method>> OrgnizationInsertUpdateData(List<billing_price_method> fromDataList,
            List<billing_price_method> existsToList, string toWhId)
        {
            // Item1 of the result lists source rows absent at the target, and Item2 lists the
            // target's own rows to update.
            var insertList = new List<billing_price_method>();
            var updateList = new List<billing_price_method>();

            foreach (var item in fromDataList)
            {
                // The source entity is changed in place, so this and the audit stamps are
                // reassigned on every target pass.
                item.WH_ID = toWhId;

                item.UPDATED_BY = LoginUser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                // Matched on PRICE_METHOD_ID only; when existsToList is null every row goes to
                // inserts.
                var exists = existsToList?.FirstOrDefault(p => p.PRICE_METHOD_ID == item.PRICE_METHOD_ID);

                if (exists == null)
                {
                    // New rows get fresh creator and creation time from the current login user and
                    // clock.
                    item.CREATED_BY = LoginUser.UserID;
                    item.CREATED_DATE = DateTime.Now;
                    insertList.Add(item);
                }
                else
                {
                    // Kept aside because the DTO round trip below may overwrite the target's
                    // creation stamps.
                    var createBy = exists.CREATED_BY;
                    var createDate = exists.CREATED_DATE;

                    // Passing through BillingPriceMethodEditDTO limits the copy to the fields the
                    // mapper maps between entity and DTO; unmapped target fields are left as they
                    // were.
                    var editDto = new BillingPriceMethodEditDTO();
                    WmsAutoMapper.Mapper.Map(item, editDto);
                    WmsAutoMapper.Mapper.Map(editDto, exists);

                    // Unlike the creation stamps, which keep the target's values, the update
                    // stamps and WH_ID are set from the source item explicitly, so they hold
                    // whether or not the DTO mapping carries them.
                    exists.CREATED_BY = createBy;
                    exists.CREATED_DATE = createDate;
                    exists.UPDATED_BY = item.UPDATED_BY;
                    exists.UPDATED_DATE = item.UPDATED_DATE;
                    exists.WH_ID = item.WH_ID;
                    // The target's tracked instance is updated, so the change is saved through the
                    // target context.
                    updateList.Add(exists);
                }
            }

            return new Tuple<List<billing_price_method>, List<billing_price_method>>(insertList, updateList);
        }
    }
}
