/*
 * Reads the order-type settings from the GDOrderType system code and defines holders for grouped
 * shipping-detail allocation. GDOrderTypeSetting loads three fixed detail codes into a static list
 * each time it is constructed, and Get then finds one of them by code. ShippingDetailGroupInfo
 * works out its description and its mapped order-detail list the first time each is read.
 * ShippingDetailLineAllocatedInfo pairs a detail line id with the quantity allocated to it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.BaseDataToIRService.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Dapper;
using System.Transactions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common.Inventory;
using SCM.WMS7.Service.Common.Define;
using SCM.WMS7.Contract.IService.Inventory__Request;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.SpecificShippingOrderToShippingServiceComponent
{
    #region 出库单类型配置

    public class OrderTypeSettingInfo
    {
        public string Code { get; set; }
        public string Types { get; set; }
        public List<string> TypeList { get; set; }

    }

    /// <summary>
    /// 订单类型设置
    /// </summary>
    public class GDOrderTypeSetting
    {
        /// <summary>
        /// The list is static, so each construction replaces it for every instance, and Get on any
        /// instance sees the latest load.
        /// </summary>
        static List<OrderTypeSettingInfo> allItems;

        public GDOrderTypeSetting(IWmsWorkContext unity)
        {
            allItems = GetOrderTypeSetting(unity);
        }

        /// <summary>
        /// Returns null for a code that was not loaded. Loading throws when any of the three fixed
        /// codes is missing, so only other codes give null.
        /// </summary>
        public OrderTypeSettingInfo Get(string code)
        {
            return allItems.FirstOrDefault(x => x.Code == code);
        }

        static List<OrderTypeSettingInfo> GetOrderTypeSetting(IWmsWorkContext unity)
        {
            LogEx.LogInfo($"获取系统代码[GDOrderType]的配置信息");
            var sysCodeSetting = new Common.SysCodeSetting("GDOrderType", unity);
            if (sysCodeSetting == null)
            {
                throw new BusinessException("没有获取到系统代码[GDOrderType]的配置信息");
            }
            List<string> 订单类型编码点 = new List<string>();
            订单类型编码点.Add("工单用量出库单");
            订单类型编码点.Add("工单叫料单");
            订单类型编码点.Add("工废移动单");
            

            var result = new List<OrderTypeSettingInfo>();

            // A detail must exist, be active ("Y") and have a non-blank description, or the whole
            // load throws. For example, a description of "A,,B" keeps Types as "A,,B" and gives a
            // TypeList of ["A","B"], because empty entries are dropped.
            Action<string> addDic = detailCode =>
            {
                var detail = sysCodeSetting.GetDBDetail(detailCode);
                if (detail != null && !string.IsNullOrWhiteSpace(detail.SYS_CODE_DESCR_CH) && detail.IS_ACTIVE == "Y")
                {
                    var item = new OrderTypeSettingInfo()
                    {
                        Code = detail.SYS_CODE,
                        Types = detail.SYS_CODE_DESCR_CH,
                        TypeList = detail.SYS_CODE_DESCR_CH.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    };

                    result.Add(item);
                    LogEx.LogInfo(detail.SYS_CODE + ":" + detail.SYS_CODE_DESCR_CH);
                }
                else
                {
                    throw new BusinessException("没有获取到[" + detailCode + "]的系统代码信息");
                }
            };

            // Codes load in the order they were added, and the first one that fails stops the
            // load, so no partial list is returned.
            订单类型编码点.ForEach(code => addDic(code));

            return result;
        }
    }
    #endregion



    #region 出库明细分配信息

    class ShippingDetailGroupInfo
    {

        public ShippingDetailGroupKey GroupKey { get; set; }
        string description;

        public string Description
        {
            get
            {
                // A blank description falls back to the group key's text and keeps it. A later
                // change to GroupKey does not alter a description already read, unless Description
                // is set blank again.
                if (string.IsNullOrWhiteSpace(description))
                {
                    description = GroupKey.ToString();
                }
                return description;
            }
            set { description = value; }
        }
        public string ShippingLOC { get; set; }
        public decimal OrderQTY { get; set; }
        public decimal InventoryQTY { get; set; }

        private decimal? shippingQTY = null;

        /// <summary>
        /// With JsonIgnore, serialized output carries the pick list but not these detail rows or
        /// the mapped details.
        /// </summary>
        [JsonIgnore]
        public List<v_shipping_detail_list> ShippingOrderDetailList { get; set; }
        public List<v_shipping_pick_list> ShippingOrdePickList { get; set; }


        List<string> executeMessage = new List<string>();
        public void AddExecuteMessage(string executeMessage)
        {
            this.executeMessage.Add(executeMessage);
        }



        List<shipping_order_detail> shippingOrderDetails;
        [JsonIgnore]
        public List<shipping_order_detail> ShippingOrderDetails
        {
            get
            {
                // The mapped list is built once, on first read, and a null or empty source gives
                // an empty list. Later changes to ShippingOrderDetailList are not reflected unless
                // it was read before.
                if (shippingOrderDetails == null)
                {
                    if (ShippingOrderDetailList == null || !ShippingOrderDetailList.Any())
                    {
                        shippingOrderDetails = new List<shipping_order_detail>();
                    }
                    else
                    {
                        shippingOrderDetails = ShippingOrderDetailList.Map<List<v_shipping_detail_list>, List<shipping_order_detail>>();
                    }
                }
                return shippingOrderDetails;
            }
        }

        public List<ShippingDetailLineAllocatedInfo> ShippingDetailLineAllocatedInfoList { get; set; }
    }
    #endregion



    #region 出库单明细分配情况
    /// <summary>
    /// Holds the quantity allocated to one shipping-detail line, keyed by that line's id.
    /// </summary>
    class ShippingDetailLineAllocatedInfo
    {
        public decimal LineId { get; set; }
        public decimal AllocatedQty { get; set; }
    }
    #endregion

}
