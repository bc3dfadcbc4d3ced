using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    /// <summary>
    /// RTKIT类数据: one bill a push, split into pages of 250 codes (see SyncLFQRPushService.GetChild).
    /// </summary>
    public class RTKITQRPushService : SyncLFQRPushService
    {
        /// <summary>
        /// The QR rows whose STATE is nowType and whose FLAG is still "N".
        /// </summary>
        private SearchParameters GetNowSearchParam()
        {
            var param = new SearchParameters();
            param.QueryModel.Items.Add(new ConditionItem() { Field = nameof(sku_tc_qr.STATE), Method = QueryMethod.EqualTo, Value = nowType });
            param.QueryModel.Items.Add(new ConditionItem() { Field = nameof(sku_tc_qr.FLAG), Method = QueryMethod.EqualTo, Value = NoPushSignal });
            return param;
        }

        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            nowType = "RTKIT";
            // Pages are cut per bill, so the rows are ordered by bill.
            nowPushDatas = GetQRDatas(GetNowSearchParam()).OrderBy(n => n.RECEIPT_BILL).ToList();
            LogEx.LogInfo($"获取到{nowType},数据:{nowPushDatas.Count}");
            if (!nowPushDatas.Any())
            {
                return null;
            }
            return BuildNowPushData();
        }
    }
}
