/*
 * Part of the base-information service. It marks a loading pallet review as complete by handing
 * the container ID to a new ShippingContainerService, stores user-defined field settings on the
 * instance, and offers a shorter wave-list query that forwards to a fuller overload with default
 * arguments.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.BaseData;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Util;
using static SCM.WMS7.DTO.Api.SharedPoolTypeCode;
using Newtonsoft.Json;
using Quantum.Applications;
using SCM.WMS7.DTO.WorkContext;
using System.Security;
using System.Transactions;
using LtSkinQuickStart.Queue.Common;
using Quantum.FrameWorkCore.ExpressionBuilders;
using System.Linq.Expressions;
using Quantum.Framework.Infrastructure;
using SCM.Contract.TMS7.DO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Tms;
using SCM.WMS7.Service.Service.Common;
using Dapper;
using SCM.WMS7.DTO.Api.Report;
using SCM.Contract.Cloud;
using SCM.Contract.Common.Filter;
using SCM.Contract.Common.Model.Request;
using SCM.Contract.Log;
using SCM.Contract.RoleManage;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.WMS7.DTO.Api.ASN;
using SCM.WMS7.DTO.Api.ASN.SplitGoods;
using SCM.WMS7.DTO.Api.Inventory;
using SCM.WMS7.DTO.Api.Outbound;
using SCM.WMS7.DTO.Api.Report.OutboundDeliveryChangesReport;
using SCM.WMS7.DTO.Api.StockCount;
using SCM.WMS7.DTO.Request.In;
using SCM.WMS7.DTO.Request.Out;
using SCM.WMS7.Model.Dapper.Model;
using SCM.WMS7.Resource;
using AcctReceiptDetailQueryDTO = SCM.WMS7.DTO.Api.SearchDto.AcctReceiptDetailQueryDTO;
using sku = SCM.WMS7.Model.Models.sku;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 装车纳闷账复核完成
        /// </summary>
        /// <param name="shippingContainerId">托板ID</param>
        public void ShippingContainerReviewCompleted(string shippingContainerId)
        {

            // A fresh ShippingContainerService is built per call on the shared unity, so no
            // container state carries over between calls.
            ShippingContainerService serivce = new ShippingContainerService(unity);
            // The container ID is set before Revewed is called, so the review step runs against
            // that container.
            serivce.SetData(shippingContainerId: shippingContainerId);
            serivce.Revewed();

        }

        /// <summary>
        /// 打印装车纳闷账复核单
        /// </summary>
        /// <param name="shippingContainerId">托板ID</param>
        public void PrintShippingContainerReview(string shippingContainerId)
        {

        }

        public void PrintLoadOrderDetail(string vinNumber)
        {

        }
        public void SetUdf(UDFSettingDTO udf)
        {
            // Replaces any previously stored settings; later calls on this same instance see the
            // new value.
            this.udf = udf;
        }


        public List<WaveQueryDTO> GetWaveList(string waveId, string externalOrderId, string waybillNo, string wavestatus, string orderstatus, string waveOperationMode, string waveStockupMode, WHConfigQueryDTO wh)
        {
            // Forwards to the longer overload, passing null in the eighth and tenth positions and
            // an empty string last, so callers of this form cannot supply those extra arguments.
            return GetWaveList(waveId, externalOrderId, waybillNo, wavestatus, orderstatus, waveOperationMode, waveStockupMode, null, wh, null, "");
        }

    }
}
