/*
 * Builds push records for QR code rows whose STATE is "W" and whose FLAG is "N". BuildPushDatas
 * sets nowType, which GetNowSearchParam reads to form the query, then loads the rows through
 * GetQRDatas and returns null when there are none. Otherwise it looks up the receipt serial
 * records for those QR numbers, logs and drops any QR row that has none, and turns each remaining
 * row into a field dictionary keyed by its QR number.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Custom.QR;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;

#endregion

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    /// <summary>
    /// 条码推送服务
    /// </summary>
    public class WQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// 当前获取的推送数据
        /// </summary>
        private List<sku_tc_qr> nowPushDatas;

        /// <summary>
        /// Filters on STATE equal to nowType and FLAG equal to "N"; nowType is read at call time,
        /// so it must be set beforehand.
        /// </summary>
        private SearchParameters GetNowSearchParam()
        {
            return new SearchParameters()
            {
                QueryModel = { Items = new List<ConditionItem>() { new ConditionItem() { Field = "STATE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = nowType }, new ConditionItem() { Field = "FLAG", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = "N" } } }
            };
        }
        /// <summary>
        /// 生成推送数据
        /// </summary>
        /// <returns></returns>
        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            // Set before loading because the search condition is built from it.
            this.nowType = "W";
            this.LoadCheckPushData();
            if (this.nowPushDatas == null || !this.nowPushDatas.Any())
            {
                // Callers get null, not an empty list, when there is nothing to push.
                return null;
            }
            return this.BuildNowPushData();
        }

        private void LoadCheckPushData()
        {
            this.nowPushDatas = this.GetQRDatas(this.GetNowSearchParam());
            LogEx.LogInfo($"获取到{this.nowType},数据:{this.nowPushDatas.Count}");
        }

        /// <summary>
        /// 生成推送的数据
        /// </summary>
        /// <returns></returns>
        private List<SyncLFQRPushDataClass> BuildNowPushData()
        {
            List<SyncLFQRPushDataClass> data = new List<SyncLFQRPushDataClass>();
            DateTime parseDate = DateTime.MinValue;

            List<string> qrNumbers = this.nowPushDatas.Select(a => a.QR_NUMBER).ToList();

            List<receipt_serial_detail> serialDatas = this.GetSerialDatas(qrNumbers);
            #region MyRegion
            // Any QR number with no receipt serial of the same SERIAL_NO is logged with the
            // warehouse ID and removed from nowPushDatas, so only QR rows that have a serial are
            // pushed.
            if (qrNumbers.Any(w => !serialDatas.Select(s => s.SERIAL_NO).Contains(w)))
            {
                LogEx.LogInfo($"仓库id:【{_dataWh.WH_ID}】,QR_NUMBER:{string.Join(",", string.Join(",", qrNumbers.Where(w => !serialDatas.Select(s => s.SERIAL_NO).Contains(w)).ToArray()))} 的入库序列号不存在");

                this.nowPushDatas = this.nowPushDatas.Where(w => serialDatas.Select(s => s.SERIAL_NO).Contains(w.QR_NUMBER)).ToList();
            }
            #endregion
            foreach (sku_tc_qr item in nowPushDatas)
            {
                // Fields of serial are read with ?., so a failed lookup yields null values and no
                // exception is thrown.
                var serial = serialDatas.FirstOrDefault(a => a.SERIAL_NO == item.QR_NUMBER);
                Dictionary<string, object> datas = new Dictionary<string, object>();
                datas["qr"] = item.QR_NUMBER;
                datas["roll"] = item.ROLL;
                // Dates keep only the day, and the time is always written as 00:00:00.
                datas["roll_date"] = item.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                datas["qty"] = 1;
                datas["qr_type"] = "B";
                datas["qr_status"] = item.STATE;
                datas["line"] = item.LINE;
                datas["work_order"] = item.PRODUCTION_NUMBER;
                datas["sku_id"] = item.SKU_ID;
                datas["sku_name"] = item.SKU_NAME;
                datas["produce_date"] = serial?.PRODUCE_DATE?.ToString("yyyy-MM-dd 00:00:00");
                // WORK_TIME and REWORK_TIME are text; text that fails to parse, or parses to
                // DateTime.MinValue, becomes an empty string, and each TryParse overwrites the
                // shared parseDate.
                datas["work_time"] = DateTime.TryParse(item.WORK_TIME, out parseDate) && parseDate != DateTime.MinValue ? parseDate.ToString("yyyy-MM-dd 00:00:00") : "";
                datas["rework_time"] = DateTime.TryParse(item.REWORK_TIME, out parseDate) && parseDate != DateTime.MinValue ? parseDate.ToString("yyyy-MM-dd 00:00:00") : "";
                datas["external_lot"] = serial?.EXTERNAL_LOT;
                datas["tid"] = serial?.LOT_ATTR03;
                datas["case_id"] = serial?.CASE_ID;
                datas["sscc"] = serial?.LOT_ATTR13;
                data.Add(new SyncLFQRPushDataClass() { KEY_ID = item.QR_NUMBER, DATAS = datas });
            }

            return data;
        }
    }
}
