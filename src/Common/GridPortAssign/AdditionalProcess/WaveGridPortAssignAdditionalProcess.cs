/*
 * After grid ports are assigned, writes each assigned port id onto the matching wave detail rows
 * as SEEDING_WALL_NO. Init must supply the assignment result before Exceute runs. Exceute keeps
 * the results that carry a wave id and loads those waves into the wave cache in one call. For each
 * result it then takes the wave's details, narrowed to one shipping order when the result names
 * one, and updates them through the repository.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.GridPortAssign.Result;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.GridPortAssign.AdditionalProcess
{
    /// <summary>
    /// 波次指派播种墙
    /// </summary>
    public class WaveGridPortAssignAdditionalProcess : Service.Common.Processor.IDataProcessor<string>
    {
        private IAssignResult result;
        private CrudRepositoryBase repo;
        private Cache.CacheWaveRelatedData waveRelatedData;

        public WaveGridPortAssignAdditionalProcess(CrudRepositoryBase repo, Cache.CacheWaveRelatedData waveRelatedData)
        {
            this.repo = repo;
            this.waveRelatedData = waveRelatedData;
        }

        public void Init(IAssignResult result)
        {
            this.result = result;
        }

        public void Exceute(List<string> data)
        {
            var assignGridPorts = GetGridPortResult();
            if (StringHelper.IsEmpty(assignGridPorts))
            {
                return;
            }
            // All waves are loaded in one call before the per-result loop reads them.
            PreLoad(assignGridPorts);
            foreach (var assignGridPort in assignGridPorts)
            {
                RecordSeedingWallNo(assignGridPort);
            }
        }

        private void PreLoad(List<AssignGridPortResult> assignGridPorts)
        {
            // Fill gets every result's wave id, repeated if several results share a wave, together
            // with a predicate on empty SEEDING_WALL_NO.
            waveRelatedData.Fill(assignGridPorts.Select(s => s.WaveId).ToList(), new List<wave>(), new List<wave_detail>(), w => string.IsNullOrEmpty(w.SEEDING_WALL_NO));
        }

        /// <summary>
        /// 记录播种墙编号
        /// </summary>
        /// <param name="assignGridPort"></param>
        private void RecordSeedingWallNo(AssignGridPortResult assignGridPort)
        {
            var waveDetails = GetDetails(assignGridPort);
            foreach (var waveDetail in waveDetails)
            {
                // Every selected detail gets the same port id; a result with no shipping order id
                // marks every cached detail of its wave.
                waveDetail.SEEDING_WALL_NO = assignGridPort.GridPortId;
                repo.Update(waveDetail);
            }
        }


        /// <summary>
        /// 取得波次明细信息 
        /// </summary>
        /// <param name="assignGridPort"></param>
        /// <returns></returns>
        private List<wave_detail> GetDetails(AssignGridPortResult assignGridPort)
        {
            // Register selects the wave that GetDetails reads next, so these two calls must stay
            // in this order.
            waveRelatedData.Register(assignGridPort.WaveId);
            var details = waveRelatedData.GetDetails();
            if (!string.IsNullOrEmpty(assignGridPort.ShippingOrderId))
            {
                details = details.Where(w => w.SHIPPING_ORDER_ID == assignGridPort.ShippingOrderId).ToList();
            }
            return details;
        }

        private List<AssignGridPortResult> GetGridPortResult()
        {
            // An empty list makes Exceute return early. Results without a WaveId are dropped
            // because their details are looked up by wave.
            if (StringHelper.IsEmpty(result.AssingedResult))
            {
                return new List<AssignGridPortResult>();
            }
            return result.AssingedResult.Where(w => !string.IsNullOrEmpty(w.WaveId)).ToList();
        }


    }
}
