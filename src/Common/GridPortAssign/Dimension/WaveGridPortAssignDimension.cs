/*
 * Assigns grid ports per wave: rows are grouped by WAVE_ID and each result carries only the wave
 * id. Once any assignment exists for the wave, every result is discarded.
 */
using FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 波次维度播种墙&分配笼车 指派
    /// </summary>
    public class WaveGridPortAssignDimension : GridPortAssignDimensionBase
    { 
        public WaveGridPortAssignDimension(CrudRepositoryBase repo) : base(repo)
        { 
        }

        protected override SCM.WMS7.DTO.Enum.GridPortAssignDimension Dimension => SCM.WMS7.DTO.Enum.GridPortAssignDimension.WAVE;

        protected override Func<v_shipping_list, string> GroupKey => n => n.WAVE_ID; 
        protected override AssignGridPortResult FillGroupField(v_shipping_list order, AssignGridPortResult data)
        {
            data.WaveId = order.WAVE_ID;
            return data; 

        }

        /// <summary>
        /// 取得并已分配过订单信息
        /// </summary>
        /// <param name="results"></param>
        /// <param name="type">AssignGridPortType 如果波次级别，使用双匹配，否则单匹配</param>
        /// <returns></returns>
        public override List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type)
        {
            // Only the first result's wave is checked, and an empty list throws. The type argument
            // plays no part, unlike in the order dimension.
            var waveId = results.First().WaveId;
            if (GetAssigned(n => n.WAVE_ID == waveId).Count > 0)
            {
                return new List<AssignGridPortResult>();
            }
            return results;  
        }
    }
}
