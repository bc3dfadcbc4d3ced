/*
 * Loads the QR rows in state RT that are still flagged N and logs how many were found. It returns
 * null when there are none; otherwise it hands over to the base class's BuildNowPushData to form
 * the push pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Customization.LF;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas
{
    public class RTQRPushService : SyncLFQRPushService
    {
        private  List<sku_tc_qr> nowPushDatas;
        
        /// <summary>
        /// 获取入库检查的任务
        /// </summary>
        /// <returns></returns>
        private SearchParameters GetNowSearchParam()
        {
            var param = new SearchParameters
            {
                QueryModel =
                {
                    Items =
                    {
                        new ConditionItem() { Field = nameof(sku_tc_qr.STATE), Value = this.nowType, Method = QueryMethod.Equal },
                        new ConditionItem() { Field = nameof(sku_tc_qr.FLAG), Value = "N", Method = QueryMethod.Equal },
                    }
                }
            };

            return param;
        }


        /// <summary>
        /// 开始构建数据
        /// </summary>
        /// <returns></returns>
        public override List<SyncLFQRPushDataClass> BuildPushDatas()
        {
            // nowType must be set before loading, because GetNowSearchParam filters STATE by it.
            this.nowType = "RT";
            // 读取待推送的数据
            this.LoadCheckPushData();

            // An empty list is treated like null, so callers get null rather than an empty list.
            if (nowPushDatas == null || !nowPushDatas.Any())
            {
                return null;
            }
            // .建立要推送的数据
            var pushDatas = this.BuildNowPushData();
            return pushDatas;
        }


        /// <summary>
        /// 读取需要检查的待推送数据
        /// </summary>
        private void LoadCheckPushData()
        {
            // GetQRDatas queries through the base class's repo, so SetRepo must have been called
            // first.
            this.nowPushDatas = GetQRDatas(GetNowSearchParam());
            LogEx.LogInfo(string.Format("获取到{0},数据:{1}", this.nowType, this.nowPushDatas.Count()));
        }
    }
}
