using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Log.IService.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.Contract.WebApi.Proxy;
using SCM.Mobile.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.JALDAREN;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicLinq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework.IOC.Autofac;
using Quantum.Framework.WebApp.Defines.ParameterDefines;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class JALDARENService
        : AppServiceBase
    {
        private CrudRepositoryBase _repo;

        public JALDARENService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }


        /// <summary>
        /// 搜索订单数量
        /// </summary>
        /// <returns></returns>
        public int SearchWaveDetailsCount(SearchParameters search)
        {
            string sql = @"SELECT  COUNT(0) FROM WAVE_DETAIL AS a JOIN SHIPPING_TRADE_PARTNER AS b ON a.SHIPPING_ORDER_ID = b.SHIPPING_ORDER_ID  
                             JOIN SHIPPING_UDF AS c ON a.SHIPPING_ORDER_ID = c.SHIPPING_ORDER_ID
                            JOIN SHIPPING_ORDER as d ON a.SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID
                            JOIN SHIPPING_ORDER_DETAIL as e ON a.SHIPPING_ORDER_ID = e.SHIPPING_ORDER_ID
                            JOIN WAVE as f ON f.WAVE_ID = a.WAVE_ID
                            WHERE 1=1 {0}";

            search.QueryModel.Items = CommonMethod.BuildSearchMatchNameConditions(search.QueryModel.Items,
                new List<Tuple<Type, string>>
                {
                    new Tuple<Type, string>(typeof(wave_detail), "a"),
                        new Tuple<Type, string>(typeof(shipping_trade_partner), "b"),
                        new Tuple<Type, string>(typeof(shipping_udf), "c"),
                        new Tuple<Type, string>(typeof(shipping_order), "d"),
                        new Tuple<Type, string>(typeof(shipping_order_detail), "e"),
                }.ToArray());

            string searchSql = search.GetSqlWhereEnhanceGroup();

            if (!string.IsNullOrEmpty(searchSql))
            {
                sql = string.Format(sql, string.Format(" AND {0}", searchSql));
            }
            else
            {
                sql = string.Format(sql, "");
            }

            return _repo.SqlQuery<int>(sql).FirstOrDefault();
        }


        /// <summary>
        /// 搜索订单
        /// </summary>
        /// <returns></returns>
        public List<JALDARENWaveDetailDTO> SearchWaveDetails(SearchParameters search)
        {
            string sql = @"SELECT a.*,b.*,c.*,d.*,e.* FROM WAVE_DETAIL AS a JOIN SHIPPING_TRADE_PARTNER AS b ON a.SHIPPING_ORDER_ID = b.SHIPPING_ORDER_ID  
                             JOIN SHIPPING_UDF AS c ON a.SHIPPING_ORDER_ID = c.SHIPPING_ORDER_ID
                            JOIN SHIPPING_ORDER as d ON a.SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID
                            JOIN SHIPPING_ORDER_DETAIL as e ON a.SHIPPING_ORDER_ID = e.SHIPPING_ORDER_ID
                            JOIN WAVE as f ON f.WAVE_ID = a.WAVE_ID
                            WHERE 1=1 {0} {1}";

            search.QueryModel.Items = CommonMethod.BuildSearchMatchNameConditions(search.QueryModel.Items,
                new List<Tuple<Type, string>>
                {
                    new Tuple<Type, string>(typeof(wave_detail), "a"),
                        new Tuple<Type, string>(typeof(shipping_trade_partner), "b"),
                        new Tuple<Type, string>(typeof(shipping_udf), "c"),
                        new Tuple<Type, string>(typeof(shipping_order), "d"),
                        new Tuple<Type, string>(typeof(shipping_order_detail), "e"),
                }.ToArray());
            string searchSql = search.GetSqlWhereEnhanceGroup();

            if (string.IsNullOrEmpty(search.PageInfo.SortField)
                || !Regex.IsMatch(search.PageInfo.SortField, @"^[A-Za-z0-9_.,\s]+$"))
            {
                search.PageInfo.SortField = "WAVE_ID,LINE_ID";
            }

            string pagingSql = string.Format(" ORDER BY {0}", CommonMethod.BuildSearchMatchNameSortField(search.PageInfo.SortField,
                new List<Tuple<Type, string>>
                {
                    new Tuple<Type, string>(typeof(wave_detail), "a"),
                        new Tuple<Type, string>(typeof(shipping_trade_partner), "b"),
                        new Tuple<Type, string>(typeof(shipping_udf), "c"),
                        new Tuple<Type, string>(typeof(shipping_order), "d"),
                        new Tuple<Type, string>(typeof(shipping_order_detail), "e"),
                }.ToArray()));
            if (!string.IsNullOrEmpty(searchSql))
            {
                sql = string.Format(sql, string.Format(" AND {0}", searchSql), pagingSql);
            }
            else
            {
                sql = string.Format(sql, "", pagingSql);
            }

            var data = _repo.SqlQuery<JALDARENWaveDetailDTO>(sql);
            if (data == null || !data.Any())
            {
                return data;
            }
            string sort = GetTemplateSortStr(data.First().WAVE_TEMPLATE_ID);
            if (!string.IsNullOrWhiteSpace(sort))
            {
                sort = string.Format("{0},WAVE_ID,LINE_ID", sort);
                data = data.OrderBy(sort).ToList();
            }

            if (search.PageInfo.PageSize > 0)
            {
                data = data.Skip(search.PageInfo.PageSize * (search.PageInfo.CurrentPage - 1)).Take(search.PageInfo.PageSize).ToList();
            }

            var ordeids = data.Select(s => s.SHIPPING_ORDER_ID).ToList();
            string searchLogSql = " SELECT * FROM jaldaren_shipping_weighing_log WHERE ORDER_ID IN ('" + string.Join("','", ordeids.ToArray()) + "')";
            var weightLogs = _repo.SqlQuery<ShippingWeightLog>(searchLogSql);
            var userids = weightLogs.Select(s => s.OPERATION_BY).Distinct().ToList();

            var userSearch = new SearchParameters();
            userSearch.PageInfo.PageSize = 1000;
            userSearch.QueryModel.Items.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.Contains, Value = userids.ToArray() });
            List<DTOQueryUserInfo> users = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetUsers(ref userSearch);

            userSearch.QueryModel.Items.Clear();
            userSearch.QueryModel.Items.Add(new ConditionItem() { Field = "ACCOUNT_ID", Method = QueryMethod.Contains, Value = userids.ToArray(), OrGroup = "ACCOUNT_ID_PHONE" });
            userSearch.QueryModel.Items.Add(new ConditionItem() { Field = "PHONE", Method = QueryMethod.Contains, Value = userids.ToArray(), OrGroup = "ACCOUNT_ID_PHONE" });
            var drivers = SCM.Contract.Mobile.IService.Proxy.DriverServiceProxy.GetInstance().GetAllDriverMstByQueryList(ref userSearch);

            var cacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
            var ownerId = data.First().SKU_OWNER_ID;
            cacheOwnerInfo.AddSkus(ownerId, data.Select(s => s.SKU_ID).Distinct().ToArray());
            var uomIds = data.Select(s => s.UOM_ID).Distinct().ToList();
            uomIds.AddRange(data.Select(s => s.EA_UOM_ID).Distinct().ToList());
            var uomDic = _repo.GetByQueryAsync<uom>(q => uomIds.Contains(q.UOM_ID), true).Result.ToDictionary(k => k.UOM_ID, v => v.UOM_NAME);

            var waveType = Unity.Resolve<jaldarenWeightingService>().GetTypeNames();
            Type typeDTO = typeof(JALDARENWaveDetailDTO);
            var lines = data.Select(s => new
            {
                LINE = s.SO_UDF1,
                CUSTOMER_ID = s.CUSTOMER_ID,
                CUSTOMER_NAME = s.CUSTOMER_NAME
            }).Distinct().ToList();
            foreach (var waveDetail in data)
            {
                foreach (var item in waveType)
                {
                    var log = weightLogs.Where(f => f.ORDER_ID == waveDetail.SHIPPING_ORDER_ID && f.OPERATION_TYPE == item.Value).OrderByDescending(o => o.OPERATION_TIME).FirstOrDefault();
                    if (log != null)
                    {
                        var propertyId = typeDTO.GetProperty(item.Key + "_USER_ID");
                        if (propertyId != null)
                        {
                            propertyId.SetValue(waveDetail, log.OPERATION_BY);
                        }
                        var propertyName = typeDTO.GetProperty(item.Key + "_NAME");
                        if (propertyName != null)
                        {
                            propertyName.SetValue(waveDetail, users.FirstOrDefault(f => f.UserID == log.OPERATION_BY)?.UserName
                                ?? drivers.FirstOrDefault(f => f.ACCOUNT_ID == log.OPERATION_BY || f.PHONE == log.OPERATION_BY)?.DRIVER_NAME);
                        }
                    }
                }
                waveDetail.SKU_CLASS_ID = cacheOwnerInfo.GetSku(ownerId, waveDetail.SKU_ID, false)?.SKU_CLASS_ID;
                var upNextLines = lines.Where(f => f.LINE == waveDetail.SO_UDF1).ToList();
                var index = upNextLines.FindIndex(f => f.CUSTOMER_ID == waveDetail.CUSTOMER_ID);
                if (index > 0)
                {
                    waveDetail.UP_CUSTOMER_ID = upNextLines[index - 1].CUSTOMER_ID;
                    waveDetail.UP_CUSTOMER_NAME = upNextLines[index - 1].CUSTOMER_NAME;
                }
                if (index < upNextLines.Count - 1)
                {
                    waveDetail.NEXT_CUSTOMER_ID = upNextLines[index + 1].CUSTOMER_ID;
                    waveDetail.NEXT_CUSTOMER_NAME = upNextLines[index + 1].CUSTOMER_NAME;
                }
                waveDetail.UOM_NAME = uomDic.ContainsKey(waveDetail.UOM_ID) ? uomDic[waveDetail.UOM_ID] : waveDetail.UOM_ID;
                waveDetail.EA_UOM_NAME = uomDic.ContainsKey(waveDetail.EA_UOM_ID) ? uomDic[waveDetail.EA_UOM_ID] : waveDetail.EA_UOM_ID;
            }
            return data;
        }

        private string GetTemplateSortStr(string templateId)
        {
            var data = _repo.GetByQueryAsync<wave_template_rotation>(q => q.WAVE_TEMPLATE_ID == templateId && q.IS_ACTIVE == "Y", true).Result;
            if (data == null || !data.Any())
            {
                return null;
            }
            var sb = new StringBuilder();
            foreach (var item in data.OrderBy(o => o.EXECUTE_SEQ_NO))
            {
                sb.AppendFormat("{0} {1},", item.WAVE_SORT_FIELD, item.SORT_MODE_SC);
            }
            return sb.ToString().Substring(0, sb.Length - 1);
        }

        /// <summary>
        /// 验证自定义校验规则
        /// </summary>
        /// <param name="orderDatas"></param>
        private void CheckWeighting(List<JALDARENShippingWeightSaveDTO> orderDatas)
        {
            if (orderDatas.Any(a => string.IsNullOrWhiteSpace(a.SHIPPING_ORDER_ID)))
            {
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + C.R("IS_NOT_NULL"));
            }
            if (orderDatas.Any(a => a.WEIGHT < 0))
            {
                throw new BusinessException(C.R("WEIGHT") + C.R("NOT_LESSTHAN_0"));
            }
        }

#if CANNOT_COMPILE // never called; OrderOperationServiceProxy.GetInstance, CacheUserInfo.GetUserData, EntityService.ShippingAllocationService and ValueRecord.UpdateYyFacilityTracking are written nowhere
        /// <summary>
        /// 保存订单数据
        /// </summary>
        /// <param name="orderDatas"></param>
        public void SaveWeighting(List<JALDARENShippingWeightSaveDTO> orderDatas)
        {
            CheckWeighting(orderDatas);

            var shippingOrderIds = orderDatas.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var shippingOrders = _repo.GetByQueryAsync<shipping_order>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID), true).Result;
            if (shippingOrders.Count != orderDatas.Count)
            {
                throw new BusinessException("订单不存在：" + string.Join(",", orderDatas.Where(a => !shippingOrders.Any(a1 => a1.SHIPPING_ORDER_ID == a.SHIPPING_ORDER_ID)).Select(s => s.SHIPPING_ORDER_ID).ToArray()));
            }
            if (shippingOrders.Any(a => a.ORDER_STATUS_SC == CommonStatus.New || a.ORDER_STATUS_SC == CommonStatus.Cancelled))
            {
                throw new BusinessException("订单" + CommonStatus.New.ToString() + CommonStatus.Cancelled.ToString() + "不能称重：" + string.Join(",", shippingOrders.Where(a => a.ORDER_STATUS_SC == CommonStatus.New
                || a.ORDER_STATUS_SC == CommonStatus.Cancelled).Select(a1 => a1.SHIPPING_ORDER_ID).ToArray()));
            }

            var shippingWeightLogs = new List<jaldaren_shipping_weighing_log>();
            orderDatas.ForEach(d =>
            {
                if (!string.IsNullOrWhiteSpace(d.SHIPPING_ORDER_ID))
                {
                    shippingWeightLogs.Add(new jaldaren_shipping_weighing_log
                    {
                        ORDER_ID = d.SHIPPING_ORDER_ID,
                        WEIGHT = d.WEIGHT,
                        OPERATION_TYPE = OperationType.WEIGHING.ToString()
                    });
                    shippingWeightLogs.Add(new jaldaren_shipping_weighing_log
                    {
                        ORDER_ID = d.SHIPPING_ORDER_ID,
                        WEIGHT = d.BOX_WEIGHT,
                        OPERATION_TYPE = OperationType.BOX.ToString()
                    });
                    if (OrderOperationType.WEIGHED.ToString().Equals(d.ORDER_OPERATION_TYPE))
                    {
                        var op = _repo.GetByQuery<shipping_operation>(f => f.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID &&
                        f.OPERATION_TYPE == "OTHER" && f.OPERATION_TYPE_MEMO == "WEIGHED").FirstOrDefault();

                        OrderOperationServiceProxy.GetInstance().SpecAddOperation(d.SHIPPING_ORDER_ID, "OTHER", CacheUserInfo.GetUserData().UserId, "WEIGHED"
                            , OrderOperationType.WEIGHED.GetDescription(), op == null);
                    }
                    if (CommonStatus.Closed.ToString().Equals(d.ORDER_OPERATION_TYPE))
                    {
                        EntityService.ShippingAllocationService.CanceldAllocatedByOrder(d.SHIPPING_ORDER_ID, true);
                    }
                }
            });
            _repo.BulkSaveInfo(shippingWeightLogs);
            AppServiceCommon.Commit(this);
           
            //数据加载
            ValueRecord.UpdateYyFacilityTracking(orderDatas);
        }
#endif

        /// <summary>
        /// 验证自定义校验规则
        /// </summary>
        /// <param name="orderDatas"></param>
        private void CheckWaveSort(List<JALDARENWaveSortDTO> orderDatas)
        {
            if (orderDatas.Any(a => string.IsNullOrWhiteSpace(a.WAVE_ID)))
            {
                throw new BusinessException(C.R("WAVE_ID") + C.R("IS_NOT_NULL"));
            }
            if (orderDatas.Any(a => string.IsNullOrWhiteSpace(a.SHIPPING_ORDER_ID)))
            {
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + C.R("IS_NOT_NULL"));
            }
            if (orderDatas.Any(a => a.LINE_ID <= 0))
            {
                throw new BusinessException(C.R("LINE_ID") + C.R("IS_NOT_NULL"));
            }
        }

        public void WaveSort(List<JALDARENWaveSortDTO> orderDatas)
        {
            CheckWaveSort(orderDatas);
            var waveId = orderDatas.First().WAVE_ID;
            var waveDetails = _repo.GetByQueryAsync<wave_detail>(q => q.WAVE_ID == waveId, true).Result;
            if (orderDatas.Any(a => !waveDetails.Any(a1 => a1.SHIPPING_ORDER_ID == a.SHIPPING_ORDER_ID)))
            {
                throw new BusinessException("波次单明细中不存在该订单：" + string.Join(",", orderDatas.Where(a => !waveDetails.Any(a1 => a1.SHIPPING_ORDER_ID == a.SHIPPING_ORDER_ID)).Select(
                    s => s.SHIPPING_ORDER_ID).ToArray()));
            }
            var uofw = Unity.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var f in orderDatas)
            {
                uofw.DataContext.Database.ExecuteSqlRaw("UPDATE SHIPPING_UDF SET SO_UDF3 = {0} WHERE SHIPPING_ORDER_ID = {1}",
                    f.LINE_ID.ToString().PadLeft(3, '0'), f.SHIPPING_ORDER_ID);
            }
            AppServiceCommon.Commit(this);
        }


        public List<ShippingWeightLog> SearchWeighLogs(SearchParameters search)
        {
            string sql = "SELECT * FROM jaldaren_shipping_weighing_log";

            string searchSql = search.GetSqlWhereEnhanceGroup();
            if (string.IsNullOrEmpty(search.PageInfo.SortField)
                || !Regex.IsMatch(search.PageInfo.SortField, @"^[A-Za-z0-9_.,\s]+$"))
            {
                search.PageInfo.SortField = "OPERATION_TIME";
            }
            string sort = string.Format(" ORDER BY {0}", search.PageInfo.SortField);

            if (!string.IsNullOrEmpty(searchSql))
            {
                sql = string.Format(" {0} WHERE {1} {2}", sql, searchSql, sort);
            }
            else
            {
                sql = string.Format(" {0} {1}", sql, sort);
            }
            if (search.PageInfo.PageSize > 0)
            {
                sql = string.Format("{0} LIMIT {1},{2}", sql, search.PageInfo.PageSize * (search.PageInfo.CurrentPage - 1), search.PageInfo.PageSize);
            }
            var data = _repo.SqlQuery<ShippingWeightLog>(sql);
            return data;
        }

        public List<SyncResult> DeleteWaveDetail(string waveid, List<string> shippingOrderList)
        {
            List<SyncResult> listResult = new List<SyncResult>();
            var crudRepository = Unity.Resolve<CrudRepositoryBase>();
            var outboundFunction = Unity.Resolve<OutboundFunction>();
            var outboundCommon = Unity.Resolve<OutboundCommonMethod>();
            var uofw = Unity.Resolve<UnitOfWork<scmwmsContext>>();   //创建工作单元，可以理解为事物级别
            var dbTran = uofw.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var wave = crudRepository.GetByID<wave>(waveid);
                if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                {
                    listResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = wave.WAVE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000133")
                    });
                    return listResult;
                }
                //获取so参数
                var shippingOrderRep = crudRepository.GetByQuery<shipping_order>(q => shippingOrderList.Contains(q.SHIPPING_ORDER_ID), true);
                var shippingOrderUdfs = crudRepository.GetByQuery<shipping_udf>(q => shippingOrderList.Contains(q.SHIPPING_ORDER_ID), true).ToList();
                decimal temp1 = 0;
                var weightedOrderIds = shippingOrderUdfs.Where(w => (decimal.TryParse(w.SO_UDF5, out temp1) && temp1 > 0)
                || (decimal.TryParse(w.SO_UDF6, out temp1) && temp1 > 0)
                || (decimal.TryParse(w.SO_UDF7, out temp1) && temp1 > 0)
                || (decimal.TryParse(w.SO_UDF8, out temp1) && temp1 > 0)
                || (decimal.TryParse(w.SO_UDF9, out temp1) && temp1 > 0)
                ).Select(s => s.SHIPPING_ORDER_ID).ToList();

                if (weightedOrderIds.Any())
                {
                    var partnerNames = crudRepository.GetQueryableByQuery<shipping_trade_partner>(q => weightedOrderIds.Contains(q.SHIPPING_ORDER_ID), true).Select(s => s.CUSTOMER_NAME).ToList();
                    throw new BusinessException($"{string.Join(",", partnerNames.ToArray())}{C.R("CUSTOMER_NAME")}已称重，不允许暂缓发货");
                }

                //已分配订单
                var newOrderIds = shippingOrderRep.Where(w => w.ORDER_STATUS_SC == CommonStatus.New).Select(s => s.SHIPPING_ORDER_ID).ToList();
                //已取消已关闭订单
                var closeOrderIds = shippingOrderRep.Where(w => w.ORDER_STATUS_SC == CommonStatus.Cancelled || w.ORDER_STATUS_SC == CommonStatus.Closed).ToList();
                var calcloidList = closeOrderIds.Select(s => s.SHIPPING_ORDER_ID).ToList();
                calcloidList.AddRange(newOrderIds);
                if (calcloidList.Count == 0)
                {
                    listResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = string.Join(",", shippingOrderList.ToArray()),
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000277")
                    });
                    return listResult;
                }
                crudRepository.Delete<wave_detail>(d => d.WAVE_ID == waveid && calcloidList.Contains(d.SHIPPING_ORDER_ID));
                //恢复小票打印
                closeOrderIds.ForEach(f =>
                {
                    f.IS_RECEIPT_PRINT = "Y";
                });

                //处理过已发运订单，状态改成已取消，并添加订单日志
                outboundFunction.CancelShippingOrderIsWave(newOrderIds, Unity);
                foreach (var closeOrder in closeOrderIds)
                {
                    outboundCommon.ShippingOrderOperationNew(closeOrder.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000019", string.Empty
                          , "OutboundInfoService_000278", Unity, uofw, null, null, "WAVE", null);

                    closeOrder.WAVE_ID = null;
                    CommonMethod.AutoFillModelData(closeOrder, Unity, true, true);
                }
                //处理备货单状态，将波次号置为空.
                crudRepository.GetByQuery<shipping_stockup_detail>(n => shippingOrderList.Contains(n.SHIPPING_ORDER_ID), true)?.ForEach(n => { n.WAVE_ID = string.Empty; });

                uofw.Commit(true);
                dbTran.Commit();

                var getWaveDetailResult = crudRepository.GetByQuery<wave_detail>(q => q.WAVE_ID == waveid).ToList();
                if (getWaveDetailResult.Count > 0)
                {
                    outboundCommon.UpdateWaveStatus(getWaveDetailResult.FirstOrDefault().SHIPPING_ORDER_ID, "", null, null, true);
                }
                else
                {
                    outboundCommon.UpdateWaveStatus("", waveid, null, null, true);
                }

                listResult.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = string.Join(",", shippingOrderList.ToArray()),
                    DATA_LINE_ID = "",
                    IS_OK = "Y",
                    ERROR_MSG = C.R("TradePartner_000012")
                });

                //发送日志
                try
                {
                    var opService = Unity.Resolve<IShippingOperationService>();


                    opService.AddOperationInfoNew(shippingOrderList, null, "OutboundInfoService_000019", string.Empty
              , "OutboundInfoService_000448", "WAVE", CommonMethod.GetWhGid(Unity));
                    opService.InsertOperation();
                    opService.Save();
                }
                catch (Exception e)
                {
                    LogEx.LogError(e.Message);
                }
            }
            catch (Exception)
            {
                dbTran.Rollback();
                throw;
            }
            finally
            {
                dbTran.Dispose();
            }

            return listResult;
        }
    }
}
