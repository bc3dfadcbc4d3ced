/*
 * Moves serial numbers of serial-controlled SKUs to their targets once putaway tasks are
 * confirmed. Only tasks whose location changes are handled, split by source table. Receipt-history
 * tasks pass their own source ids, while QC-history tasks are first mapped to the receipt ids
 * behind their QC rows. Each group of tasks sharing a target location goes to
 * SerialServiceNew.PutawayNew with its summed putaway quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.DTO.Serial;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.GenerateLot.Unity;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess
{
    public class ConfirmPutawaySerialAdditionalProcess: IDataProcessor<putaway_task_detail>
    {
        private WMSCrudRepository _repo;
        private CacheOwnerInfo _cacheOwnerInfo;
        private SerialServiceNew serialServiceNew;

        public void Exceute(List<putaway_task_detail> data)
        {
            if (data != null && data.Any())
            {

                // The owner is taken from the first task only, so SKU rules for the whole batch
                // are read under that owner.
                string ownerId = data.First().SKU_OWNER_ID;
                string[] skuIds = data.Select(s => s.SKU_ID).Distinct().ToArray();
                // Rules for these SKUs are loaded into the cache before GetSkuRules reads them.
                _cacheOwnerInfo.AddSkuRules(ownerId, skuIds);
                List<string> serialSkuIds = _cacheOwnerInfo.GetSkuRules(ownerId, skuIds).Where(w => w.IS_SERIAL == "Y").Select(s => s.SKU_ID).ToList();
                if (serialSkuIds.Any())
                {
                    // Tasks whose LOC equals TO_LOC are skipped, since nothing moves.
                    var serialData = data.Where(w => serialSkuIds.Contains(w.SKU_ID)&&w.LOC!=w.TO_LOC).ToList();
                    if (!serialData.Any())
                    {
                        return;
                    }
                   
                     //条件1 处理序列号上架来源表RECEIPT_DETAIL_HISTORY的数据 根据目标货位分组，并根据目标货位取相同来源ID
                    var data1 = serialData.Where(w=>w.FROM_TABLE == "RECEIPT_DETAIL_HISTORY").ToList();
                    if (data1.Any())
                    {
                       
                       // For example, three tasks to location L with quantities 2, 3 and 5 give
                       // one PutawayNew call for L, with their three source ids and quantity 10.
                       foreach (var ir in data1.GroupBy(g=>g.TO_LOC))
                        {
                            serialServiceNew.PutawayNew(ir.Select(s => s.FROM_GUID).ToList(), ir.Key, ir.Sum(s => s.PUTAWAY_QTY).Value);
                        }
                    }

                    // Tasks with any other FROM_TABLE value are handled by neither branch.
                    var data3 = serialData.Where(w => w.FROM_TABLE == "QC_DETAIL_HISTORY").ToList();
                    if (data3.Any())
                    {
                        //所有序列号上架来源表QC_DETAIL_HISTORY的数据 检验来源ID 关联查询获取 收货来源ID
                        List<PutawayGetReceivingIdByQcGuIdDTO> qcReceivingGuidDatas = _repo.SqlQuery<PutawayGetReceivingIdByQcGuIdDTO>
                            ("SELECT b.RECEIVED_ID AS FROM_GUID,a.GUID AS QC_GUID FROM  QC_DETAIL_HISTORY AS a JOIN QC_DETAIL AS b ON a.QC_ID = b.QC_ID AND a.QC_LINE_ID = b.LINE_ID WHERE a.GUID IN ('" + string.Join("','", data3.Select(s => s.FROM_GUID?.Replace("\\", "\\\\").Replace("'", "''")).ToArray()) + "')").ToList();

                        // First throws when a QC guid has no row in the join result, which stops
                        // the rest of the batch.
                        foreach (var ir in data3.GroupBy(g => g.TO_LOC))
                        {
                            serialServiceNew.PutawayNew(ir.Select(s =>
                            qcReceivingGuidDatas.First(f => f.QC_GUID == s.FROM_GUID).FROM_GUID).ToList(), ir.Key, ir.Sum(s => s.PUTAWAY_QTY).Value);
                        }
                    }
                }
            }
        }

    }
}
