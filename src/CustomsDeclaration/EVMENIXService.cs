using Autofac;
using Boc.Cet.EBWF.DataAPI.Contracts;
using Boc.Cet.EBWF.DataAPI.Contracts.DTO;
using LinqKit;
using MassTransit.Internals.Extensions;
using Nest;
using Newtonsoft.Json;
using Polly;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.RabbitMQEx;
using RabbitMQ.Client.Events;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.DockDTO;
using SCM.Contract.WMS7.DTO.Inbound;
using SCM.Contract.WMS7.DTO.Instruction;
using SCM.Contract.WMS7.DTO.InstructionCollect;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.Outbound;
using SCM.Contract.WMS7.DTO.RabbitMQ;
using SCM.ShippingOrder.DTO;
using SCM.WMS.PickPlan.DTO;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.CustomDTO;
using SCM.WMS7.Model.CustomDTO.InbountNotify;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OpenOffice;
using SCM.WMS7.Service.Common.RabbitMQ;
using SCM.WMS7.Service.Common.SerialNumber;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.LabelService;
using SCM.WMS7.Service.Mobile.Pda1._0;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SerialNumber;
using SCM.WMS7.Service.StandardFile;
using SCM.WMS7.Service.WebAbnormalFeedback;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Security.Cryptography;
using Z.EntityFramework.Plus;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EVMENIXService : AppServiceBase
    {
#if CANNOT_COMPILE // private, never called; Repo.GetSqlObjList, GetWHListByUser and sysSetting are written nowhere in the tree
        private object sennd(List<wave_pick_task> waves)
        {
            var wave_ids = waves.Select(m => m.WAVE_ID).ToList();
            
            var groupData = Repo.GetSqlObjList<v_wave_pick_task_detail_list>($"select * from v_wave_pick_task_detail_list where WAVE_ID in ({wave_ids.Select(m => $"'{m}'").Join()})").GroupBy(m => m.TASK_ID).ToDictionary(m => m.Key, m => m.ToList());

            var locations = Repo.GetSqlObjList<location>($"select LOC,ZONE_ID from location where LOC in ({groupData.SelectMany(m => m.Value.Select(m => m.PICK_LOC)).Distinct().Select(m => $"'{m}'").Join()}) and WH_ID='{Unity.WHID}'");

            var sysStatus = sysSetting.GetSysCode("WAVE_TASK_STATUS");

            var sysType = sysSetting.GetSysCode("PICK_TASK_TYPE");

            var orderType = sysSetting.GetSysCode("SC_ORDER_TYPE");

            var orders = Repo.GetSqlObjList<v_shipping_list>($"select * from v_shipping_list where SHIPPING_ORDER_ID in ({groupData.SelectMany(a => a.Value).Select(m => $"'{m.SHIPPING_ORDER_ID}'").Join()})");

            var whlist = GetWHListByUser();

            var wh = whlist.FirstOrDefault(m => m.WH_ID == Unity.WHID);

            var data = waves.Select(n =>
            {
                var taskTotalInfo = new { Value = groupData.Where(m => m.Key == n.TASK_ID).Select(m => m.Value).FirstOrDefault() ?? new List<v_wave_pick_task_detail_list>() };

                var traLocations = locations.Where(l => taskTotalInfo.Value.Select(a => a.PICK_LOC).Distinct().ToList().Contains(l.LOC)).ToList();

                var orderInfo = orders.FirstOrDefault(m => m.SHIPPING_ORDER_ID == taskTotalInfo.Value.FirstOrDefault()?.SHIPPING_ORDER_ID);

                var whDest = whlist.Where(d => new List<string> { orderInfo?.DEST_WH_ID }.Contains(d.WH_ID)).ToList();

                return new
                {
                    TASK_ID = n.TASK_ID,
                    WAVE_ID = n.WAVE_ID,
                    PICK_AREA = n.PICK_AREA,
                    TASK_STATUS = n.TASK_STATUS,
                    WAVE_PICK_TASK_UDF1 = n.WAVE_PICK_TASK_UDF1,
                    WAVE_PICK_TASK_UDF5 = n.WAVE_PICK_TASK_UDF5,
                    TASK_STATUSNAME = sysStatus.GetDetailName(n.TASK_STATUS),
                    PICK_TASK_TYPE = n.PICK_TASK_TYPE,
                    PICK_TASK_TYPE_NAME = sysType.GetDetailName(n.PICK_TASK_TYPE),
                    CUSTOMER_COUNT = taskTotalInfo.Value.Select(a => a.CUSTOMER_ID).Distinct().Count(),
                    SHIPPING_ORDER_COUNT = taskTotalInfo.Value.Select(a => a.SHIPPING_ORDER_ID).Distinct().Count(),
                    SKU_COUNT = taskTotalInfo.Value.Select(a => a.SKU_ID).Distinct().Count(),
                    PICK_QTY = taskTotalInfo.Value.Sum(m => m.PICKED_QTY),
                    OP_QTY = taskTotalInfo.Value.Where(a => a.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货").Sum(m => m.PICKED_QTY),
                    NOT_PICK_QTY= taskTotalInfo.Value.Where(a => a.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货").Sum(m => m.PICKED_QTY),
                    ORDER_TYPE = orderType.GetDetailName(orderInfo?.ORDER_TYPE_SC),
                    ORDER_TYPE_SC = orderInfo?.ORDER_TYPE_SC,
                    REQUEST_ARRIVAL_DATE = orderInfo?.REQUEST_ARRIVAL_DATE,
                    SO_UDF5 = orderInfo?.SO_UDF5,
                    WH_ID = wh.WH_ID,
                    WH_NAME = wh.WH_NAME,
                    DEST_WH_ID = orderInfo?.DEST_WH_ID,
                    DEST_WH_NAME = string.IsNullOrEmpty(whDest.FirstOrDefault()?.WH_NAME) ? orderInfo?.DEST_WH_ID : whDest.FirstOrDefault()?.WH_NAME,
                    ZONE_ID = traLocations.Select(a => a.ZONE_ID).Distinct().ToList(),
                };
            });
            return data;
        }
#endif
    }

}
