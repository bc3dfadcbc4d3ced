using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.WebWork.Business;
using SCM.WMS7.DTO.WebWork.Business.Outbound;
using SCM.WMS7.DTO.WebWork.Business.Inbound;
using SCM.WMS7.DTO.WebWork.Response.Page;
using SCM.WMS7.DTO.WebWork.Response.OutboundBax;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.WebWork.Response.Log;
using SCM.WMS7.Model.Converter;
using SCM.WMS7.DTO.WebWork.Response;
using SCM.WMS7.DTO.WebWork.Business.Message;
using SCM.WMS7.Service.UDPARM;
using SCM.WMS7.Service.ExternalBusiness;
using Quantum.Framework.Config;
using SCM.WMS7.Service.MsgEntry;
using SCM.WMS7.Model.WebApi;
using SCM.WMS7.Service.AGV;
using System.Data;
using SCM.WMS7.Service.Business;
using Quantum.FrameWorkCore.Const;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.Const.Config;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.WebWork.Business.ExternalBusiness;
using SCM.Contract.WMS7.IService.UDPARM;
using SCM.WMS7.DTO.WebWork.Business.Storage;
using Quantum.FrameWorkCore.BaseClass.Propertys;
using SCM.WMS7.DTO.WebApi.ShippingOrder;
using SCM.Contract.WMS7.IService.WebApi;
using SCM.Contract.TMS7;
using Newtonsoft.Json;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO.Cloud;
using Quantum.Framework.Config.WebApp;
using Nest;
using SCM.WMS7.Model.Output;
using Quantum.FrameWorkCore.Tools;
using SCM.WMS7.Service.Log;
using SCM.Contract.WMS7.IService.UDPARMData;
using SCM.WMS7.DTO.WebWork.Response.External;
using SCM.WMS7.DTO.WebWork.Request;

using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService.Outbound;

using SCM.WMS7.DTO.WebWork.Request.Outbound;
using SCM.WMS7.Service.JZDY;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using Quantum.FrameWorkCore.EFEx.Base;
using Quantum.Framework.Business;
using Quantum.FrameWorkCore.Log.Util;
using SCM.Contract.WMS7.IService.Common;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using Microsoft.EntityFrameworkCore.Storage;
using Dapper;
using Quantum.FrameWorkCore.ExceptionEx.Utils;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using SCM.WMS7.DTO.CommonModel;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.WebWork.Request.Inbound;
using SCM.WMS7.Service.Construct;
using SCM.WMS7.Service.Tool;
using SCM.WMS7.Service.Sp;
using SCM.WMS7.DTO.WebWork.Request.Inbound.Storage;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTOBackup.WebWork.Response.Outbound;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public class WaveTemplateOptions
        {
            /// <summary>
            /// 只执行电商还是所有都执行
            /// </summary>
            public bool IsB2BOrB2CExec { get; set; }

            /// <summary>
            /// 标准还是大货
            /// </summary>
            public bool IsStandardWaveTemplateExec { get; set; } = true;
        }
        #region 一键备货确认拣货
#if CANNOT_COMPILE // nothing calls it; AllocateAndPick(5 args) is written nowhere
        /// <summary>
        /// 一键备货确认拣货
        /// </summary>
        /// <param name="waveids"></param>
        public void StockupConfimPick(List<string> waveids)
        {
            IWmsWorkContext wmsworkContext = UnityTool.GetUnityContainer();
            OutboundCommonMethod outboundCommonMethod = wmsworkContext.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundFunction = wmsworkContext.Resolve<OutboundFunction>();
            var unitOfwork = wmsworkContext.Resolve<UnitOfWork<scmwmsContext>>();
            var waveRepository = wmsworkContext.Resolve<CrudRepository<wave>>();
            var skuruleRepositroy = wmsworkContext.Resolve<CrudRepository<sku_rule>>();
            var waveDetaiRepository = wmsworkContext.Resolve<CrudRepository<wave_detail>>();
            var orderRepository = wmsworkContext.Resolve<CrudRepository<shipping_order>>();
            var orderDetailRepository = wmsworkContext.Resolve<CrudRepository<shipping_order_detail>>();
            var stockupDetailRepository = wmsworkContext.Resolve<CrudRepository<shipping_stockup_detail>>();
            // Only waves whose status code is "75" or "80" are taken. Requested ids that match no
            // such wave are dropped without any error, and duplicate ids collapse into one.
            var waveidslist = waveRepository.GetByQuery(x => waveids.Contains(x.WAVE_ID) && (x.WAVE_STATUS_SC == "75" || x.WAVE_STATUS_SC == "80"), true).Select(x => x.WAVE_ID).Distinct().ToList();
            // If none of the requested waves is in an allowed status, a business error is thrown
            // and nothing is touched.
            if (!waveidslist.Any())
            {
                throw new BusinessException(C.R("Outbound_001172"));
            }
            // All wave details, stock-up rows, orders, order lines and SKU rules are loaded once,
            // before the loop. Changes made by earlier waves in this call are not seen in these
            // lists.
            var waveDetaillist = waveDetaiRepository.GetByQuery(x => waveidslist.Contains(x.WAVE_ID), true);
            var shipidslist = waveDetaillist.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var stockuplist = stockupDetailRepository.GetByQuery(x => shipidslist.Contains(x.SHIPPING_ORDER_ID), true);
            var orderlist = orderRepository.GetByQuery(x => shipidslist.Contains(x.SHIPPING_ORDER_ID), true);
            var orderdetaillist = orderDetailRepository.GetByQuery(x => shipidslist.Contains(x.SHIPPING_ORDER_ID), true);
            var ownerids = stockuplist.Select(x => x.OWNER_ID).Distinct().ToList();
            var skuids = stockuplist.Select(x => x.SKU_ID).Distinct().ToList();
            var skuruleList = skuruleRepositroy.GetByQuery(x => skuids.Contains(x.SKU_ID) && ownerids.Contains(x.OWNER_ID), true);
            foreach (string waveitem in waveidslist)
            {
                //根据波次单号 获取出库单
                var wavedetailids = waveDetaillist.FindAll(x => x.WAVE_ID == waveitem).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                // Each wave gets its own transaction. A failure rolls back only the current wave,
                // while waves already committed stay committed.
                var transation = unitOfwork.DataContext.Database.BeginTransaction();
                var heldLocks = new List<IDisposable>();
                try
                {
                    foreach (string shipid in wavedetailids)
                    {
                        // The "Pick" lock is keyed by shipping order id and retries once. It is
                        // held until the wave's transaction has ended.
                        var redisService = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", shipid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        heldLocks.Add(redisService);
                        {
                            // The warehouse id is set before Lock so that the lock is scoped to
                            // the current warehouse.
                            redisService.SetWhId(CommonMethod.GetWhGid(wmsworkContext));
                            redisService.Lock();
                            // First throws if the order header was not loaded. That exception
                            // rolls back the whole wave.
                            var orderitem = orderlist.First(x => x.SHIPPING_ORDER_ID == shipid);  //头表信息
                            var orderdetailitems = orderdetaillist.FindAll(x => x.SHIPPING_ORDER_ID == shipid);  //行表信息
                            foreach (var prderdetailitem in orderdetailitems)
                            {
                                // LINE_ID is converted to decimal so it can be compared with the
                                // decimal ORDER_LINE_ID. A LINE_ID that is not numeric throws
                                // here.
                                var stockupdetailitems = stockuplist.FindAll(x => x.SHIPPING_ORDER_ID == shipid && Convert.ToDecimal(prderdetailitem.LINE_ID) == x.ORDER_LINE_ID);
                                // A line with no stock-up rows is logged and skipped. The order is
                                // still processed and the wave status is still updated afterwards.
                                if (!stockupdetailitems.Any())
                                {
                                    LogEx.LogError(string.Concat("订单", shipid, ",无备货明细"));
                                    continue;
                                }
                                // Allocation and picking run inside the wave transaction. Their
                                // first argument is always 0 here.
                                AllocateAndPick(0, stockupdetailitems, orderitem, prderdetailitem, wmsworkContext);
                            }
                        }
                    }
                    // The wave status update runs inside the wave transaction, before the
                    // commit.
                    //执行完 更改波次单状态
                    outboundCommonMethod.UpdateWaveStatus(null, waveitem, null, wmsworkContext, true);
                    transation.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback undoes only this wave. Waves that come later in the list are
                    // not attempted, because the exception is rethrown.
                    transation.Rollback();
                    LogEx.LogInfo(string.Concat("波次单号", waveitem, "执行失败:", ex.Message));
                    // "throw ex" resets the stack trace to this line.
                    throw ex;
                }
                finally
                {
                    // The transaction is disposed on every path, both success and failure.
                    transation.Dispose();
                    heldLocks.ForEach(x => x.Dispose());
                }
            }
        }
#endif
        #endregion
    }
}
