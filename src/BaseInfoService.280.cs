/*
 * Holds base-info operations that drive other resolved services: bill-of-materials lookup, a
 * one-shot assembly order, pack and item dimension updates from RF entry, and three receipt
 * distribution searches. The lookups and searches build SearchParameters condition lists and run
 * them through a service. The distribute searches call SearchReceiptDetail first. They then take
 * the rows they pass on from IReceiptService.ReceiptDetailData, not from the returned list.
 * QuickExeAssemblyOrder and SaveRFReceiptDetail wrap their writes in a database transaction and
 * roll back when a step throws. Services come from the unity container on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using State = SCM.WMS7.DTO.Enum.ReceiptStatus;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.GenerateLot;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 根据组合货品得到子货品Bom信息
        /// </summary>
        public List<BomDetailQueryDTO> GetBomDetailsByBomSku(string ownerId, string skuId)
        {
            var bomService = unity.Resolve<IBomService>();
            // The BOM header is searched by owner and combined item with a page size of one. Up to
            // 999 detail rows of the first header found are loaded. With no header, an empty list
            // comes back instead of null.
            var bomd = bomService.GetBomQueryDTOByParam(CommonMethod.BuildSearchParameters(1, new ConditionItem()
            {
                Field = "OWNER_ID",
                Value = ownerId
            }, new ConditionItem()
            {
                Field = "SKU_ID",
                Value = skuId
            }));
            if (bomd.Count > 0)
                return bomService.GetBomDetailQueryParam(CommonMethod.BuildSearchParameters(999, new ConditionItem()
                {
                    Field = "BOM_ID",
                    Value = bomd.First().BOM_ID
                }));
            else
                return new List<BomDetailQueryDTO>();
        }

        public void QuickExeAssemblyOrder(AssemblyOrderReqeustDTO order, List<AssemblyOrderDetailsReqeustDTO> details, List<IProcessor> extraProcessor, AssemblyOrderParameter param, IGenerateLot generateLot)
        {
            // Every assembly step below runs in one transaction on _unitofWork. Any exception
            // rolls back all steps, including the extra processors, and is thrown again to the
            // caller.
            var ser = unity.Resolve<IAssemblyService>();
            ////开启事务
            using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var additem = WmsAutoMapper.Mapper.Map<AssemblyOrderReqeustDTO, AssemblyOrderEditDTO>(order);
                    // The header quantity is the sum of ASSEMBLY_QTY over RECEIVED_LIST, e.g.
                    // received lines of 3 and 5 give 8.
                    additem.ASSEMBLY_QTY = order.RECEIVED_LIST.Sum(n => n.ASSEMBLY_QTY);
                    var assemblyId = ser.AddAssemblyOrder(additem, param);
                    var detailItemList = WmsAutoMapper.Mapper.Map<List<AssemblyOrderDetailsReqeustDTO>, List<AssemblyBomDetailEditDTO>>(details);
                    foreach (var detailItem in detailItemList)
                    {
                        // Each mapped detail gets the id returned by AddAssemblyOrder, so the
                        // saved BOM lines belong to this order.
                        detailItem.ASSEMBLY_ID = assemblyId;
                    }
                    ser.AddAssemblyBomDetails(detailItemList);
                    // Stock is allocated and the pick confirmed for the new order before the
                    // assembled items are created and the order executed.
                    ser.InventoryAllocate(assemblyId);
                    ser.ComfirmPick(assemblyId);
                    // The lot generator is set on the service just before CreatedAssemblyDetail,
                    // which receives the received list and a null third argument.
                    ser.SetGenerateLot(generateLot);
                    ser.CreatedAssemblyDetail(assemblyId, order.RECEIVED_LIST, null);
                    ser.ExeAssemblyOrder(assemblyId);
                    // Extra processors are optional and a null list skips them. Each runs with the
                    // assembly id inside the same transaction, so a throw in any of them undoes
                    // the assembly too.
                    if (extraProcessor != null)
                    {
                        foreach (var p in extraProcessor)
                        {
                            p.Exceute(assemblyId);
                        }
                    }
                    // Commit is reached only after every step and processor has returned.
                    ts.Commit();
                }
                catch (Exception ex)
                {
                    ts.Rollback();
                    throw ex;
                }
            }
        }

        public string SaveRFReceiptDetail(string packid, string uomid, decimal height, decimal length, decimal width, decimal packqty, decimal tare, decimal volume, string ownerid, string skuid, SCM.RoleManage.DTO.WHConfigQueryDTO wh, bool isConvertVolume = false)
        {
            // An empty string is returned both on success and when the pack line or item is not
            // found; otherwise it holds the exception message.
            string result = "";
            var uof = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The transaction is opened on the data context of a unit of work resolved here, not
            // on _unitofWork. The finally block disposes it on every path.
            var ts = uof.DataContext.Database.BeginTransaction();
            try
            {
                if (isConvertVolume)
                {
                    volume = volume / 1000000;//厘米转换为立方米
                }

                var packdetailrepository = unity.Resolve<CrudRepository<pack_detail>>();
                // Only the first pack line matching both the pack and the unit of measure is
                // updated.
                var packitem = packdetailrepository.GetByQuery(x => x.PACK_ID == packid && x.UOM_ID == uomid).FirstOrDefault();
                var skurepository = unity.Resolve<CrudRepository<sku>>();
                if (packitem != null)
                {
                    packitem.HEIGHT = height;
                    packitem.WIDTH = width;
                    packitem.LENGTH = length;
                    packitem.TARE = tare;
                    packitem.VOLUME = volume;
                    packdetailrepository.Update(packitem);

                    // The item is looked up by item and owner; its update is saved only together
                    // with the pack line update.
                    var skuitem = skurepository.GetByQuery(x => x.SKU_ID == skuid && x.OWNER_ID == ownerid).FirstOrDefault();
                    if (skuitem != null)
                    {
                        // Item dimensions, tare and volume are the pack values divided by packqty,
                        // e.g. a pack 60 high holding 12 units gives 5 per unit. A packqty of zero
                        // throws DivideByZeroException, which is caught, rolled back and returned
                        // as the message.
                        skuitem.HEIGHT = height / packqty;
                        skuitem.WIDTH = width / packqty;
                        skuitem.LENGTH = length / packqty;
                        skuitem.TARE_WGT = tare / packqty;
                        skuitem.VOLUME = volume / packqty;
                        skurepository.Update(skuitem);
                        // uof.Commit(true) writes the pending updates inside the open transaction,
                        // then ts.Commit makes them lasting.
                        uof.Commit(true);
                        ts.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                ts.Rollback();
                // Failures are reported through the returned text rather than thrown.
                result = e.Message;
            }
            finally
            {
                // A transaction still open (pack line or item not found) is rolled back, so
                // nothing of it is saved later.
                if (uof.DataContext.Database.CurrentTransaction != null)
                {
                    ts.Rollback();
                }
                ts.Dispose();
            }
            return result;
        }




        public List<DistributeDetailQueryDTO> SearchDistribute(string receiptId, string skuId, string customerId, PageInfo pageInfo, bool includeAllData = false,
            bool? isDistributed = null, bool? isManual = null, bool includeReceiptLineId = false, bool skuMulitLine = false, params decimal[] lineIds)
        {
            // Finds the receipt's lines in statuses New through Received, then loads distribution
            // rows for them. Results can be narrowed by item, line ids, customer and whether
            // anything is distributed.
            var distributeSvc = unity.Resolve<DistributeService>();

            // A page size of 9999 lets one page hold the receipt's lines unless a later branch
            // narrows it.
            var sp = new SearchParameters()
            {
                QueryModel = new QueryModel()
                {
                    Items = new List<ConditionItem>
                   {
                       new ConditionItem()
                        {
                            Field="RECEIPT_ID",
                            Value=receiptId
                        },
                        new ConditionItem()
                        {
                             Field="RECEIPT_STATUS_SC",
                             Method= QueryMethod.IN,
                             Value=new int[]{
                                State.New,
                                State.PartArrival,
                                State.Arrival,
                                State.PartReceived,
                                State.Received
                            }
                        }
                   }
                },
                PageInfo = new PageInfo()
                {
                    PageSize = 9999
                }
            };

            if (!string.IsNullOrEmpty(skuId))
            {
                // With an item given and skuMulitLine false, only one line is read, which leads
                // into the single-line branch below.
                if (!skuMulitLine)
                {
                   sp.PageInfo = new PageInfo() { PageSize = 1 };
                }
                sp.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SKU_ID",
                    Value = skuId
                });
            }
            if (lineIds != null && lineIds.Length > 0)
            {
                // Line ids replace any page size set above: the page holds exactly as many rows as
                // ids given. One id is matched by equality, several with IN.
                sp.PageInfo = new PageInfo() { PageSize = lineIds.Length };
                if (lineIds.Length == 1)
                {
                    var lineId = lineIds[0];
                    sp.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "LINE_ID",
                        Value = lineId
                    });
                }
                else
                {
                    sp.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "LINE_ID",
                        Method= QueryMethod.IN,
                        Value = lineIds
                    });
                }

            }

            var receiptDetailQueryDTO = SearchReceiptDetail(sp, false, true);
            // No matching line gives an empty list without touching DistributeService.
            if (receiptDetailQueryDTO.Count == 0)
            {
                return new List<DistributeDetailQueryDTO>();
            }
            else
            {
                var receiptSvc = unity.Resolve<IReceiptService>();
                // With exactly one line, distribution starts from its open quantity, expected
                // minus received with nulls as zero, e.g. 100 expected and 40 received gives 60.
                if(receiptDetailQueryDTO.Count == 1)
                {
                    var receiptDetail = receiptSvc.ReceiptDetailData.First();

                    // ManualDistribute runs before Init only when isManual is true; null or false
                    // skips it.
                    if ((isManual != null) && (isManual.Value))
                    {
                        distributeSvc.ManualDistribute();
                    }

                    distributeSvc.Init(receiptDetail, receiptDetail.EXPECTED_QTY.GetValueOrDefault() - receiptDetail.RECEIVED_QTY.GetValueOrDefault(), null, includeAllData, includeReceiptLineId: includeReceiptLineId);
                }
                else
                {
                    // Several lines are handed over together, with no per-line open quantity.
                    distributeSvc.Init(receiptSvc.ReceiptDetailData, null, includeReceiptLineId: includeReceiptLineId);
                }
                
                distributeSvc.SetDetailCondition(customerId, pageInfo);
                var result = distributeSvc.GetDetail(false);
                // A null isDistributed returns every row. True keeps rows with a distributed
                // quantity above zero; false keeps rows with exactly zero.
                if (isDistributed != null)
                {
                    if (isDistributed.Value)
                    {
                        result = result.Where(n => n.DISTRIBUTED_QTY > decimal.Zero).ToList();
                    }
                    else
                    {
                        result = result.Where(n => n.DISTRIBUTED_QTY == decimal.Zero).ToList();
                    }
                }
                return result;
            }
        }

        public List<DistributeGroupSkuSummaryDTO> SearchDistributeDistributeGroupSkuSummary(string receiptId)
        {
            // Lists, per customer, the items that the receipt's lines in statuses New through
            // Received are distributed to.
            var sp = new SearchParameters()
            {
                QueryModel = new QueryModel()
                {
                    Items = new List<ConditionItem>
                   {
                       new ConditionItem()
                        {
                            Field="RECEIPT_ID",
                            Value=receiptId
                        },
                        new ConditionItem()
                        {
                             Field="RECEIPT_STATUS_SC",
                             Method= QueryMethod.IN,
                             Value=new int[]{
                                State.New,
                                State.PartArrival,
                                State.Arrival,
                                State.PartReceived,
                                State.Received
                            }
                        }
                   }
                },
                PageInfo = new PageInfo()
                {
                    PageSize = 9999
                }
            };

            var receiptDetailQueryDTO = SearchReceiptDetail(sp, false, true);
            if (receiptDetailQueryDTO.Count == 0)
            {
                return new List<DistributeGroupSkuSummaryDTO>();
            }
            else
            {
                var receiptSvc = unity.Resolve<IReceiptService>();
                var distributeSvc = unity.Resolve<DistributeService>();

                // Only the first line of each item is kept, so an item on several lines is passed
                // once.
                var skuItems = receiptSvc.ReceiptDetailData.GroupBy(n => n.SKU_ID).Select(n => n.First()).ToList();
                distributeSvc.Init(skuItems, false);
                // Rows are grouped by CUSTOMER_ID and each group lists the SKU_ID of its rows. An
                // item repeats in SkuIds if distribution returns several rows for it under one
                // customer.
                return distributeSvc.GetDetail(false).GroupBy(n => n.CUSTOMER_ID)
                     .Select(n => new DistributeGroupSkuSummaryDTO() { CustomerId = n.Key, SkuIds = n.Select(m => m.SKU_ID).ToList() }).ToList();
            }
        }

        public List<DistributeDetailQueryDTO> SearchDistributeGroupSkuSummary(string receiptId, string skuId, string customerId, PageInfo pageInfo, bool includeAllData = false, string extension = null)
        {
            // Builds one item-level summary row for the receipt. The order quantity comes from a
            // distribution of the first found line, and the distributed quantity from a
            // distribution over all found lines.
            var sp = new SearchParameters()
            {
                QueryModel = new QueryModel()
                {
                    Items = new List<ConditionItem>
                   {
                       new ConditionItem()
                        {
                            Field="RECEIPT_ID",
                            Value=receiptId
                        },
                        new ConditionItem()
                        {
                             Field="RECEIPT_STATUS_SC",
                             Method= QueryMethod.IN,
                             Value=new int[]{
                                State.New,
                                State.PartArrival,
                                State.Arrival,
                                State.PartReceived,
                                State.Received
                            }
                        },
                        new ConditionItem()
                        {
                            Field = "SKU_ID",
                            Value = skuId
                        }
                   }
                },
                PageInfo = new PageInfo()
                {
                    PageSize = 9999
                }
            };

            var receiptDetailQueryDTO = SearchReceiptDetail(sp, false, true);
            if (receiptDetailQueryDTO.Count == 0)
            {
                return new List<DistributeDetailQueryDTO>();
            }
            else
            {
                var receiptSvc = unity.Resolve<IReceiptService>();
                var distributeSvc = unity.Resolve<DistributeService>();
                // ManualDistribute is called once, before both Init calls below.
                distributeSvc.ManualDistribute();
                var receiptDetail = receiptSvc.ReceiptDetailData.First();
                var list = new List<DistributeDetailQueryDTO>();


                List<DistributeDetailQueryDTO> ddqdtoNew = null;
                // The first pass uses the first line, its open quantity and a false flag; its rows
                // supply ORDER_QTY.
                distributeSvc.Init(receiptDetail, receiptDetail.EXPECTED_QTY.GetValueOrDefault() - receiptDetail.RECEIVED_QTY.GetValueOrDefault(), false, includeAllData);
                distributeSvc.SetDetailCondition(customerId, pageInfo);
                ddqdtoNew = distributeSvc.GetDetail(false);
                list.AddRange(ddqdtoNew);

                // The second pass uses all found lines with a true flag; its rows supply
                // DISTRIBUTED_QTY. Both passes apply the same customer and page conditions.
                distributeSvc.Init(receiptSvc.ReceiptDetailData, true, includeAllData);
                distributeSvc.SetDetailCondition(customerId, pageInfo);
                var ddqdtoReceipt = distributeSvc.GetDetail(false);
                list.AddRange(ddqdtoReceipt);

                // The list is empty only when both passes return nothing, and then it is returned
                // as is.
                if (list.Count > 0)
                {
                    // The first collected row is copied through the mapper and its customer, order
                    // and line fields are cleared. For example, order rows of 10 and 5 and
                    // distributed rows of 4 and 2 give ORDER_QTY 15 and DISTRIBUTED_QTY 6.
                    var result = WmsAutoMapper.Mapper.Map<DistributeDetailQueryDTO, DistributeDetailQueryDTO>(list.First());
                    result.DISTRIBUTED_QTY = ddqdtoReceipt.Sum(n => n.DISTRIBUTED_QTY);
                    result.ORDER_QTY = ddqdtoNew.Sum(n => n.ORDER_QTY);
                    result.CUSTOMER_ID = null;
                    result.CUSTOMER_NAME = null;
                    result.SHIPPING_ORDER_ID = null;
                    result.LINE_ID = decimal.Zero;
                    list = new List<DistributeDetailQueryDTO>() { result };

                    if (!string.IsNullOrEmpty(extension))
                    {
                        // Lines are kept for the lot lookup when their RECEIPT_STATUS_SC text
                        // differs from the Received code turned into a string.
                        var receivedStatus = State.Received.ToString();
                        var lineIds = receiptDetailQueryDTO.Where(n => n.RECEIPT_STATUS_SC != receivedStatus).Select(n => n.LINE_ID).ToArray();
                        // Lot data is attached only when extension contains LOT. The page size
                        // equals the number of found lines, so every kept line fits on one page.
                        if (extension.Contains("LOT"))
                        {
                            var caculated = receiptSvc.SearchReceiptDetailLot(CommonMethod.BuildSearchParameters(receiptDetailQueryDTO.Count, new ConditionItem()
                            {
                                Field = "RECEIPT_ID",
                                Value = receiptId
                            }, new ConditionItem()
                            {
                                Field = "LINE_ID",
                                Method = QueryMethod.IN,
                                Value = lineIds
                            }));
                            // The lots go on the single summary row, the only element left in the
                            // list.
                            list.First().LOTS = caculated;
                        }
                    }
                }
                return list;
            }
        }
    }
}
