/*
 * Works out how many received units to set aside for quality inspection under a QC rule detail. It
 * uses a fixed sampling quantity capped at the received amount, or else a percentage of the
 * received amount. The result is then clamped between the rule's maximum and minimum. Every rule
 * field is read through CommonMethod.GetDecValue, and the method keeps no state.
 */
using AutoMapper.Execution;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Contstant.Constant;
using Quantum.FrameWorkCore.ToolKit;
using SCM.API.DTODemo;
using SCM.API.DTODemo.SubResult;
using SCM.API.DTODemo.WmsRemote;
using SCM.Contract.Common;
using SCM.Contract.Common.ResultApi.ReturnData;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.Contract.WMS7.IService.LogField;
using SCM.Contract.WMS7.IService.MasterData;
using SCM.Contract.WMS7.IService.WmsReport;
using SCM.Contract.WMS7.IService.WorkSchedule;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ApiDTO.Inbound;
using SCM.WMS7.DTO.ApiDTO.MasterData.COMBSKU;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.TranSfer;
using SCM.WMS7.Model.Context.WMS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.FromTMS;
using SCM.WMS7.Service.LogField;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        public decimal GetQcQtyByQcRule(qc_rule_detail qrdmodel, decimal receivedqty, string isWeighted)
        {
            decimal result = 0M;
            #region 沒有QC規定
            if (qrdmodel == null)
            {
                // With no rule detail nothing is sampled, and none of the later limits apply.
                return 0M;
            }
            #endregion
            #region 抽樣數量大於0，有抽樣數量，直接使用
            decimal sampling_qty = CommonMethod.GetDecValue(qrdmodel.SAMPLING_QTY);
            // A positive fixed sampling quantity takes precedence over the percentage; for
            // example, sampling 5 with 3 received gives 3.
            if (sampling_qty > 0)
            {
                if (receivedqty > sampling_qty)
                {
                    result = sampling_qty;
                }
                else
                {
                    result = receivedqty;
                }
            }
            #endregion
            #region 抽樣數量等於0,百分比抽樣
            // Also reached when the sampling quantity is positive but receivedqty is 0, which
            // still gives 0 here.
            if (result == 0)
            {
                result = CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * 0.01M * receivedqty / 1;
                //判斷判斷抽樣數量是百分之進位的剩餘餘數是否大於0，大於0表示需要進位，且如果是稱重件，則不進位
                if (CommonMethod.GetDecValue(qrdmodel.QC_PERCENTAGE) * 0.01M * receivedqty % 1 > 0 && isWeighted == YesNo.N.ToString())
                {
                    // Rounds up by truncating and adding one: QC_PERCENTAGE 15 on 10 units gives
                    // 1.5, which becomes 2 unless the item is weighted, when 1.5 is kept.
                    result = (int)result + 1;
                }
            }
            #endregion
            #region 最大QC數量，大於0，結果不得大於最大QC數量
            if (CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) > 0)
            {
                result = result > CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) ? CommonMethod.GetDecValue(qrdmodel.MAX_QC_QTY) : result;
            }
            #endregion
            #region 最小QC數量，大於0，結果不得小於最小QC數量
            // Applied after the maximum, so the minimum wins when MIN_QC_QTY exceeds MAX_QC_QTY,
            // and it can raise the result above receivedqty.
            if (CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) > 0)
            {
                result = result < CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) ? CommonMethod.GetDecValue(qrdmodel.MIN_QC_QTY) : result;
            }
            #endregion
            return result;
        }
    }
}
