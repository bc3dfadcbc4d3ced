/*
 * Adjusts inventory for assembly orders of the given owners and refreshes the electronic label
 * records tied to their serial numbers. It loads assembly order serial rows through a SQL template
 * built from the owner list, then looks up the label rows for those serials. It also loads
 * available inventory rows. It writes one label update per serial. It then groups the rows by
 * order, owner, SKU owner, location and production line, builds adjustment details per roll, and
 * posts each group on its own. A failure in the label update aborts the whole call. A failure in
 * one group is recorded and the loop moves on.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Customization.LF;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {

        /// <summary>
        /// 组装单库存调整
        /// </summary>
        /// <param name="whgId">仓别</param>
        /// <param name="ownerIds">货主</param>
        /// <param name="crudInvSerial"></param>
        /// <param name="crudVinventory"></param>
        /// <param name="invTransRecord"></param>
        /// <returns></returns>
        private List<BatchDealResultDTO> AssemblyOrderInventoryAdj(string whgId, string qrWhgid, List<string> ownerIds, CrudRepository<inv_serial> crudInvSerial
            , CrudRepository<vinventory> crudVinventory, InvTransRecord invTransRecord, string userId)
        {
            var resultList = new List<BatchDealResultDTO>();
            var assemblyOrderRepository = _unity.Resolve<CrudRepository<assembly_order>>();
            var assemblyStatusRepository = _unity.Resolve<CrudRepository<assembly_status>>();
            var owner_id_list = "";
            foreach (var item in ownerIds)
            {
                // Each owner id is quoted and comma-terminated, with backslashes doubled and
                // single quotes doubled; for example, A'B becomes 'A''B',. A null id becomes ''.
                owner_id_list += "'" + (item ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''") + "',";
            }
            // The Substring drops the trailing comma. An empty ownerIds list leaves the string
            // empty, so the length argument is -1 and Substring throws.
            string sql = string.Format(assemblyOrderInvAdjSql, owner_id_list.Substring(0, owner_id_list.Length - 1));
            var assemblyOrderInvAdjList = _unitofWork.DataContext.GetDataObjectList<AssemblyOrderInvAdjDTO>(sql);
            // No matching rows still returns a single entry with Type true, so callers see this
            // case as a success carrying a message rather than an error.
            if (assemblyOrderInvAdjList.Count.Equals(0))
            {
                resultList.Add(new BatchDealResultDTO() {
                    Type =true,                 
                    Message=C.R("无符合条件的组装单序列号数据")
                });
                return resultList;
            }
            //获取组装单货主
            var assemblyOwnerIds = assemblyOrderInvAdjList.Select(s => s.OWNER_ID).Distinct().ToList();
            //获取作业储位
            var locs = assemblyOrderInvAdjList.Select(s => s.ASSEMBLY_LOC).Distinct().ToList();
            //获取组装单号
            var assemblyIds = assemblyOrderInvAdjList.Select(s => s.ASSEMBLY_ID).Distinct().ToList();
            //获取序列号
            var serialNos = assemblyOrderInvAdjList.Select(s => s.SERIAL_NO).Distinct().ToList();
            //查询序列号关联电子卷标数据
            var skuTcQrList = GetSkuTcQrList(qrWhgid, serialNos);
            // Same as above: with no label rows there is nothing to adjust, and one Type true
            // message is returned.
            if (skuTcQrList.Count.Equals(0))
            {
                resultList.Add(new BatchDealResultDTO()
                {
                    Type = true,
                    Message = C.R("未查到序列号对应的电子卷标序列号数据")
                });
                return resultList;
            }
            var skuIds = skuTcQrList.Select(s => s.SKU_ID).Distinct().ToList();         //获取料号
            var externalLots = skuTcQrList.Select(s => s.ROLL).Distinct().ToList();     //获取卷号
            // Each Contains is checked on its own, so a row matches any mix of the listed owners,
            // SKUs, rolls and locations, not only the exact pairs seen together. Rows with zero
            // available quantity are excluded.
            var invList = crudVinventory.GetByQuery(q => assemblyOwnerIds.Contains(q.OWNER_ID)
                    && skuIds.Contains(q.SKU_ID) && externalLots.Contains(q.EXTERNAL_LOT)
                    && locs.Contains(q.LOC) && q.AVAILABLE_QTY > 0);
            //1.电子卷标表修改电子卷标序列号的制单时间，工单号，产线                    
            var updateSkuTcQrList = assemblyOrderInvAdjList.GroupBy(g=>g.SERIAL_NO).ToDictionary(k=>k.Key,v=> 
            {
                // For each serial, the earliest-created row supplies owner, order number, line,
                // SKU and work time, while the latest-created row supplies only the rework time.
                // With rows created at t1 < t2, both come from the t1 row except rework time.
                var minDate= v.Min(m => m.CREATED_DATE);
                // When several rows share the minimum or maximum date, First takes the earliest
                // one in list order.
                var minDateEntity = v.First(f => f.CREATED_DATE == minDate);
                var maxDate= v.Max(m => m.CREATED_DATE);
                var maxDateEntity = v.First(f => f.CREATED_DATE == maxDate);
                return new UpdateSkuTcQrDTO()
                {
                    QR_NUMBER=v.Key,
                    OWNER_ID=minDateEntity.OWNER_ID,
                    SKU_OWNER_ID=minDateEntity.SKU_OWNER_ID,
                    PRODUCTION_NUMBER=minDateEntity.ASSEMBLY_ID,
                    LINE=minDateEntity.PRODUCTION_LINE,
                    WORK_TIME=minDateEntity.ASSEMBLY_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                    REWORK_TIME = maxDateEntity.REWORK_TIME?.ToString("yyyy-MM-dd HH:mm:ss"),
                    SKU_ID=minDateEntity.SKU_ID,
                    SKU_NAME=minDateEntity.SKU_NAME,                    
                };
            });
            // This runs before any inventory is touched. On failure it logs and rethrows, so no
            // group is adjusted.
            try
            {
                //修改电子卷标，如果不存在创建，如果存在替换
                UpdateSkuTcQrNew(qrWhgid, updateSkuTcQrList.Values.ToList());
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw ex;
            }

            //库存调整
            var assemblyOrderGroup = assemblyOrderInvAdjList.GroupBy(g => new { g.ASSEMBLY_ID, g.OWNER_ID,g.SKU_OWNER_ID,g.ASSEMBLY_LOC,g.PRODUCTION_LINE });
            // One assembly id can form several groups if its owner, location or line differ across
            // rows. Each group gets its own result entry.
            foreach(var groupKey in assemblyOrderGroup)
            {
                var assemblySkuSerialNoList = groupKey.ToList().Select(s => s.SERIAL_NO).Distinct().ToList();
                //查询电子卷号核算数据，计算调整数量
                var invAdjDetails = new List<inv_adj_detail>();
                var sb = string.Empty;
                // Label rows are limited to this group's serials and then bucketed per owner, SKU
                // and roll, so each bucket yields one adjustment build.
                foreach (var skuGroup in skuTcQrList.Where(w=>assemblySkuSerialNoList.Contains(w.SERIAL_NO)).ToList().GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.ROLL }))
                {                   
                    var rollSkuTcQrList = skuGroup.ToList();
                    // A roll is skipped when every one of its label rows already has a work time.
                    // It is only adjusted when at least one row lacks it. The label list was read
                    // before the update above, so these are the earlier values.
                    if (rollSkuTcQrList.Where(w=>string.IsNullOrEmpty(w.WORK_TIME)).Count() ==0)
                    {
                        continue;
                    }

                    // The quantity counts every label row in the roll, including rows that already
                    // have a work time. Five rows with two missing a work time give a quantity of
                    // 5.
                    var qty = rollSkuTcQrList.Count;
                    var name = skuGroup.Key;
                    var (details, error) = InventoryAdjBuild(whgId, groupKey.Key.OWNER_ID, groupKey.Key.SKU_OWNER_ID, name.SKU_ID, name.ROLL, groupKey.Key.ASSEMBLY_LOC,qty, invList, userId);
                    invAdjDetails.AddRange(details);
                    // Build errors from each roll are joined with semicolons and passed along with
                    // the details.
                    if (!string.IsNullOrEmpty(sb))
                        sb += ";";
                    sb += error;
                }
                try
                {
                    AssemblyInventoryAdj(invAdjDetails, invTransRecord, assemblyOrderRepository, groupKey.Key.ASSEMBLY_ID, sb);
                    resultList.Add(new BatchDealResultDTO()
                    {
                        Id=groupKey.Key.ASSEMBLY_ID,
                        Type = true,                       
                        Message = C.R("组装单号:" + groupKey.Key.ASSEMBLY_ID + "处理成功")
                    });
                }
                catch (Exception ex)
                {
                    // The exception text goes into the result as a Type false entry. It is not
                    // rethrown, so later groups are still processed.
                    resultList.Add(new BatchDealResultDTO()
                    {
                        Id = groupKey.Key.ASSEMBLY_ID,
                        Type = false,
                        Message = C.R($"组装单号:{groupKey.Key.ASSEMBLY_ID}库存调整失败:{ex}")
                    });
                }
            }
            // Holds one entry per group, or the single early-exit message.
            return resultList;
        }
    }
}
