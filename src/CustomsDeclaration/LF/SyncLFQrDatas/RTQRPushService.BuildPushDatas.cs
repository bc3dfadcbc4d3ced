/*
 * Builds push payloads for QR records in state RT whose FLAG is still "N". It loads those
 * sku_tc_qr rows and looks up their serial numbers and receipts. It drops any QR without a serial
 * record and turns each remaining row into a field dictionary keyed by its QR number.
 * BuildPushDatas sets nowType before loading because the search parameters read it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Customization.LF;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    public class RTQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// Loaded by LoadCheckPushData and then filtered in place by BuildNowPushData, so the two
        /// calls share this list.
        /// </summary>
        private List<sku_tc_qr> nowPushDatas;

        private SearchParameters GetNowSearchParam()
        {
            // Matches STATE against the current nowType and FLAG against "N".
            SearchParameters sp = new SearchParameters()
            {
                QueryModel = { Items = { new ConditionItem() { Field = "STATE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.equal, Value = nowType }, new ConditionItem() { Field = "FLAG", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.equal, Value = "N" } } }
            };
            return sp;
        }

        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            nowType = "RT";
            LoadCheckPushData();
            if (nowPushDatas == null || !nowPushDatas.Any())
            {
                // Returns null, not an empty list, when there is nothing to push.
                return null;
            }
            return BuildNowPushData();
        }

        private void LoadCheckPushData()
        {
            nowPushDatas = GetQRDatas(GetNowSearchParam());
            LogEx.LogInfo(string.Format($"获取到{nowType},数据:{nowPushDatas.Count}"));
        }

        private List<SyncLFQRPushDataClass> BuildNowPushData()
        {
            List<SyncLFQRPushDataClass> data = new List<SyncLFQRPushDataClass>();
         
            // This value only seeds the out variable, and every date field below overwrites it
            // before use.
            DateTime.TryParse("0001/1/1 0:00:00", out DateTime enterTimeTemp);
            
            var serialDatas = GetSerialDatas(nowPushDatas.Select(s=> s.QR_NUMBER).ToList());

            var recieptIdList = nowPushDatas.Select(s => s.RECEIPT_BILL).Distinct().ToList();

            var checkQrList = nowPushDatas.Select(a=> a.QR_NUMBER).ToList();//检查qr存不存在

            SearchParameters searchParam = new SearchParameters();
            // A single Contains condition fetches every receipt the batch refers to in one query.
            searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, Value = recieptIdList.ToArray() });

            var receiptDatas = GetReceiptDatas(searchParam);

            //如果有qr不在查询到的序列号中
            if (checkQrList.Any(w => !serialDatas.Select(s=> s.SERIAL_NO).Contains(w)))
            {
              
                // Logs each QR that has no serial record, then keeps only the rows that have one,
                // so serialData below is normally found.
                LogEx.LogInfo($"仓库id:【{_dataWh.WH_ID}】,QR_NUMBER:{string.Join(",", new string[] { $"{string.Join(",", checkQrList.Where(w => !serialDatas.Select(s=>s.SERIAL_NO).Contains(w)).ToArray())}" })} 的入库序列号不存在");
                nowPushDatas = nowPushDatas.Where(w => serialDatas.Select(s=> s.SERIAL_NO).Contains(w.QR_NUMBER)).ToList();
            }
            

            foreach (var item in nowPushDatas)
            {
                var serialData = serialDatas.FirstOrDefault(a => a.SERIAL_NO == item.QR_NUMBER);
                // Receipts are matched by RECEIPT_BILL. When none matches, receiptData is null, so
                // the shipping fields become null, and the date fields become empty strings
                // because TryParse receives null.
                var receiptData = receiptDatas.FirstOrDefault(a=> a.RECEIPT_ID == item.RECEIPT_BILL);
             
              
                Dictionary<string, object> mData = new Dictionary<string, object>();
                mData["qr"] = item.QR_NUMBER;
                mData["roll"] = item.ROLL;
                // Keeps only the day part and appends a fixed midnight time. A missing production
                // date gives null.
                mData["roll_date"] = item.PRODUCTIONCOLLECT_DATE?.ToString("yyyy-MM-dd 00:00:00");
                // Each QR record counts as a single unit.
                mData["qty"] = 1;
                mData["qr_type"] = "B";
                mData["qr_status"] = item.STATE;
                mData["sscc"] = serialData?.LOT_ATTR13;
                mData["sku_id"] = item.SKU_ID;
                mData["sku_name"] = item.SKU_NAME;
                mData["shipping_order"] = receiptData?.RECEIPT_ID;
                // shipping_date and actual_ship_date both come from RECEIPT_DATE, while
                // requested_ship_date comes from EXPECTED_ARRIVAL_DATE.
                mData["shipping_date"] = DateTime.TryParse(receiptData?.RECEIPT_DATE.ToString(), out enterTimeTemp) ? enterTimeTemp.ToString("yyyy-MM-dd 00:00:00") : "";
                mData["exterd_order_id"] = receiptData?.EXTERNAL_RECEIPT_ID;
                mData["shipped_qry"] = receiptData?.TOTAL_RECEIVED_QTY;
                mData["requested_ship_date"] = DateTime.TryParse(receiptData?.EXPECTED_ARRIVAL_DATE.ToString(), out enterTimeTemp) ? enterTimeTemp.ToString("yyyy-MM-dd 00:00:00") : "";
                mData["actual_ship_date"] = DateTime.TryParse(receiptData?.RECEIPT_DATE.ToString(), out enterTimeTemp) ? enterTimeTemp.ToString("yyyy-MM-dd 00:00:00") : "";
                // The payload carries WH_GID, while the log above reports WH_ID.
                mData["wh_id"] = _dataWh.WH_GID;


                data.Add(new SyncLFQRPushDataClass()
                {
                    KEY_ID = item.QR_NUMBER,
                    DATAS = mData
                });
            }

            return data;
        }
    }
}
