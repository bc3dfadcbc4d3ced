/*
 * Receives finished goods for one LPN into a given location and can split a spot-check gross
 * weight across the matched receipt details. It then runs the receiving processor once per receipt
 * and, after the commit, starts the follow-up flow in a separate task context. When a QC order is
 * created, it flags lab inspection from SKU QC settings fetched from the configuration service,
 * and it can gather QC details by delivery inspection number. The private helpers each build a
 * paged search with contain and equal filters and fetch every page from one configuration client
 * method.
 */
using SCM.WMS7.DTO.Query;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;
using SCM.Configration.DTO.Customization.brinezo;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.State;
using SCM.WMS7.Service.Common.Processor.State.FlowGenerate;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService:AppServiceBase
    {
        /// <summary>
        /// 成品收货
        /// </summary>
        /// <param name="lpn">lpn</param>
        /// <param name="receivingLoc">入库货位</param>
        /// <param name="weight">抽检重量，-1</param>
        public void FinishedProductReceivingByLpn(string lpn,string receivingLoc,decimal? weight) 
        {
            // Every receipt that has any detail on this LPN is collected, and the call fails at
            // once if there is none.
            List<string> receiptIds = repo.GetByQuery<receipt_detail>(x => x.LPN_ID == lpn).Select(x=>x.RECEIPT_ID).ToList();
            if (!receiptIds.Any())
            {
                throw new BusinessException($"没有查到匹配LPN[{lpn}]的入库明细");
            }

            List<receipt> receipts = repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID));
            // All details of those receipts are loaded, not only the ones on this LPN, so the
            // check below can see every detail line of each receipt.
            List<receipt_detail> receiptDetails = repo.GetByQuery<receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID),true,false);
            List<receipt_detail> receivingDatas = new List<receipt_detail>();
            receipts.ForEach(receipt =>
            {
                List<receipt_detail> handlerDatas = receiptDetails.Where(x => x.RECEIPT_ID == receipt.RECEIPT_ID).ToList();
                // A receipt with two or more detail lines fails the whole call, even if only one
                // of them is on this LPN.
                if (handlerDatas.Count > 1)
                {
                    throw new BusinessException("入库单["+receipt.RECEIPT_ID+"]含有多条收货明细");
                }
                
                // Only a detail below status 40 counts as receivable, and since each receipt has
                // at most one detail, each receipt adds at most one entry.
                receipt_detail receivingData = handlerDatas.FirstOrDefault(x => x.LPN_ID == lpn&&x.RECEIPT_STATUS_SC<40);
                if (receivingData!=null)
                {
                    receivingDatas.Add(receivingData);
                }
            });
            if (!receivingDatas.Any())
            {
                throw new BusinessException("没有查询到可收货的入库明细");
            }

            // A null, zero or negative weight (such as -1) skips all weight handling, and
            // receiving goes ahead without it.
            if (weight.HasValue && weight>0)
            {
                // If no row exists for this LPN, a new one is inserted with default values so the
                // weight can be stored on it.
                lpn lpnData = repo.Get<lpn>(x => x.LPN_ID == lpn,false);
                if (lpnData==null)
                {
                    lpnData = new lpn();
                    lpnData.LPN_ID = lpn;
                    lpnData.STATUS = "OK";
                    lpnData.IS_ACTIVE = "Y";
                    lpnData.INV_QTY = 0;
                    lpnData.LPN_TYPE_SC = "STD";
                    repo.Insert(lpnData);
                }
                lpnData.GROSS_WGT = weight.GetValueOrDefault();
                
                lpnData.AutoFillModelData(unity);
                // When there is a single detail, the whole measured weight goes to it.
                if (receivingDatas.Count==1)
                {
                    receipt_detail receiving = receivingDatas.FirstOrDefault();
                    receiving.TOTAL_GROSS_WGT =weight;
                }
                else
                {
                    // With several details from different receipts, the measured weight is shared
                    // out by each detail's expected gross weight. For example, SKU A with gross 2
                    // and quantity 10 gives 20, SKU B with gross 1 and quantity 30 gives 30, so
                    // the total is 50 and a weight of 100 becomes 40 and 60.
                    List<string> skuIds = receivingDatas.Select(x => x.SKU_ID).ToList();
                    List<string> ownerIds = receivingDatas.Select(x => x.OWNER_ID).ToList();
                    List<sku> skuInfos =
                        repo.GetByQuery<sku>(x => skuIds.Contains(x.SKU_ID) && ownerIds.Contains(x.OWNER_ID)).ToList();
                    decimal allTotalGrossWeight = 0m;
                    receivingDatas.ForEach(x =>
                    {
                        // The SKU is matched on both SKU_ID and OWNER_ID, because the query above
                        // filters the two lists separately.
                        sku skuInfo = skuInfos.FirstOrDefault(i => i.SKU_ID == x.SKU_ID && i.OWNER_ID == x.OWNER_ID);
                        if (skuInfo==null)
                        {
                            throw new BusinessException("货品["+x.SKU_ID+"]没有找到基础资料数据");
                        }
                        // A missing or zero SKU gross weight stops the call, since the share
                        // cannot be computed without it.
                        if (!skuInfo.GROSS_WGT.HasValue || skuInfo.GROSS_WGT==0)
                        {
                            throw new BusinessException("货品["+x.SKU_ID+"]没有维护毛重数据");
                        }

                        // In this first pass TOTAL_GROSS_WGT holds the expected weight only for a
                        // moment; the second pass overwrites it.
                        x.TOTAL_GROSS_WGT = skuInfo.GROSS_WGT.GetValueOrDefault() * x.EXPECTED_QTY.GetValueOrDefault();
                        allTotalGrossWeight += x.TOTAL_GROSS_WGT.GetValueOrDefault();
                    });
                    
                    receivingDatas.ForEach(x =>
                    {
                        // Each detail's expected weight divided by the total is its share of the
                        // measured weight.
                        x.TOTAL_GROSS_WGT = weight * (x.TOTAL_GROSS_WGT.GetValueOrDefault() / allTotalGrossWeight);
                        
                        x.AutoFillModelData(unity);
                    });
                }
            }
            // Grouping by receipt lets the processor run once per receipt with that receipt's
            // details.
            var groupReceiptDetails = receivingDatas.GroupBy(x => x.RECEIPT_ID);
            
            List<receipt_detail_history> doNextRdhs = new List<receipt_detail_history>();
            
            ReceivingProcessor receivingProcessor = unity.Resolve<ReceivingProcessor>();
            // With auto-commit off, the work done for every receipt is saved together by the
            // single Commit at the end.
            receivingProcessor.SetIsAutoCommit(false);
            foreach (var group in groupReceiptDetails)
            {
                List<ReceiptDetailHistoryEditDTO> addReceiptDetailHistory = receivingProcessor.GenerateRDH(@group.ToList());
                addReceiptDetailHistory.ForEach(x =>
                {
                    // Every history line that is generated is given the requested receiving
                    // location.
                    x.LOC = receivingLoc;
                });
                receivingProcessor.SetProcessData(addReceiptDetailHistory);
                receivingProcessor.Exceute(group.Key);

                // The processor's Data after each run is gathered, so the post-commit flow
                // receives the histories of all receipts.
                doNextRdhs.AddRange(receivingProcessor.Data);
            }
            this.Commit(() =>
            {
                // The follow-up flow runs inside the commit callback and in its own task context,
                // so the receiving call does not wait for it.
                new TaskContextWithWh(unity).RunAsync(taskUnity =>
                { 
                    var grouped = doNextRdhs.GroupBy(n=>n.RECEIPT_ID);
                    foreach (var ordRdhGroup in grouped)//异步发送流程
                    {
                        // The flow is run per receipt with only that receipt's history lines.
                        CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, ordRdhGroup.Key, ordRdhGroup.ToList());
                    }

                    // The event log is sent once, after every receipt's flow has been run.
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        /// <summary>
        /// This returns active QC category details for the given category IDs, fetching pages of 50
        /// until all data is read.
        /// </summary>
        private List<SkuQcCategoryDetailQueryDTO> GetSkuQcCategoryDetails(List<string> categoryId)
        {
            var configrationClient = SCMConfigrationClinet.GetInstance();
            return new SearchParameters()
                .AddPageSize(50)
                .AddQueryModel(x =>
                {
                    x.Field = "CATEGORY_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = categoryId;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "IS_ACTIVE";
                    x.Method = QueryMethod.Equal;
                    x.Value = "Y";
                }).FetchAllData(configrationClient.SearchSkuQcCategoryDetail);
        }

        /// <summary>
        /// This returns active QC setting details whose SKU and owner are in the given lists, in
        /// pages of 50.
        /// </summary>
        private List<SkuQcSettingDetailQueryDTO> GetSkuQCSettingDetails(List<string> skuIds,List<string> ownerIds)
        {
            var configrationClient = SCMConfigrationClinet.GetInstance();
            return new SearchParameters()
                .AddPageSize(50)
                .AddQueryModel(x =>
                {
                    x.Field = "SKU_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = skuIds;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "OWNER_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = ownerIds;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "IS_ACTIVE";
                    x.Method = QueryMethod.Equal;
                    x.Value = "Y";
                }).FetchAllData(configrationClient.SearchSkuQCSettingDetail);
        }

        /// <summary>
        /// Unlike the detail queries, it has no IS_ACTIVE filter, so inactive settings are returned
        /// as well.
        /// </summary>
        private List<SkuQcSettingQueryDTO> GetSkuQcSettings(List<string> skuIds,List<string> ownerIds)
        {
            var configrationClient = SCMConfigrationClinet.GetInstance();
            return new SearchParameters()
                .AddPageSize(50)
                .AddQueryModel(x =>
                {
                    x.Field = "SKU_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = skuIds;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "OWNER_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = ownerIds;
                }).FetchAllData(configrationClient.SearchSkuQCSetting);
        }

        /// <summary>
        /// This uses the same filters as GetSkuQCSettingDetails but reads pages of 1000 through
        /// QuerySkuQcDetailList.
        /// </summary>
        private List<SkuQcSettingDetailQueryDTO> QuerySkuQcDetailList(List<string> skuIds, List<string> ownerIds)
        {
            var configrationClient = SCMConfigrationClinet.GetInstance();
            return new SearchParameters()
                .AddPageSize(1000)
                .AddQueryModel(x =>
                {
                    x.Field = "SKU_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = skuIds;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "OWNER_ID";
                    x.Method = QueryMethod.Contain;
                    x.Value = ownerIds;
                })
                .AddQueryModel(x =>
                {
                    x.Field = "IS_ACTIVE";
                    x.Method = QueryMethod.Equal;
                    x.Value = "Y";
                }).FetchAllData(configrationClient.QuerySkuQcDetailList);
        }

        /// <summary>
        /// 生成质检单完成事件
        /// </summary>
        /// <param name="qcId"></param>
        public void QCOrderCreateCompletedEvent(string qcId)
        {
            qc qcData = repo.Get<qc>(x => x.QC_ID == qcId, false);
            if (qcData==null)
            {
                throw new BusinessException("质检单["+qcId+"]未找到");
            }

            List<qc_detail> qcDetails = repo.GetByQuery<qc_detail>(x => x.QC_ID == qcId, true, false);
            List<string> skuIds = qcDetails.Select(x => x.SKU_ID).ToList();
            List<string> ownerIds = qcDetails.Select(x => x.OWNER_ID).ToList();

            List<SkuQcSettingDetailQueryDTO> skuQcSettingDetails = QuerySkuQcDetailList(skuIds, ownerIds);
            // A setting whose IQC contains "2" means that SKU needs a lab inspection.
            var needIqcSettings= skuQcSettingDetails.Where(c => c.IQC.Contains("2")).ToList();
            if (needIqcSettings.Count==0)
            {
                qcData.QC_UDF1 = "不需要实验室检";
            }
            else
            {
                qcData.QC_UDF1 = "未质检";

                skuIds = needIqcSettings.Select(c => c.SKU_ID).Distinct().ToList();
                ownerIds = needIqcSettings.Select(c => c.OWNER_ID).Distinct().ToList();
                // SKU and owner are checked as separate lists, so a detail matches when its SKU
                // and its owner each occur in some flagged setting, not always the same one.
                qcDetails.Where(c=>skuIds.Contains(c.SKU_ID)&&ownerIds.Contains(c.OWNER_ID))
                    .ForEach(x =>
                    {
                        // The "2" remark marks the detail for lab inspection; GetQcDetail with
                        // qcType "2" keeps only details with a non-empty remark.
                        x.QCD_REMARK = "2";
                    });

                // The receipt's R_UDF1 is the delivery inspection number. Copying it to QC_UDF5
                // ties this QC order to the number that GetQcDetail searches by.
                receipt_udf receiptUdf = repo.GetAsync<receipt_udf>(x => x.RECEIPT_ID == qcData.RECEIPT_ID, false).Result;
                qcData.QC_UDF5 = receiptUdf.R_UDF1;
                qcData.AutoFillModelData(unity);
                unitOfWork.Commit();
            }
        }

        private List<qc_detail> GetQcDetail(string inspectId,string qcType="", bool qcIsNoTracking = false)
        {
            // The receipts are found through receipt_udf.R_UDF1, so one inspection number can
            // cover several receipts.
            var receiptIds = repo.GetQueryableByQuery<receipt_udf>(c => c.R_UDF1 == inspectId).Select(c => c.RECEIPT_ID).Distinct().ToList();
            if (receiptIds.Count == 0)
            {
                throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]的入库单");
            }
            var qcDetailData = repo.GetByQuery<qc_detail>(c => receiptIds.Contains(c.RECEIPT_ID), true, qcIsNoTracking);
            // qcType "2" keeps only the details that QCOrderCreateCompletedEvent flagged for lab
            // inspection.
            if (qcType=="2")
            {
                qcDetailData = qcDetailData.Where(c => !string.IsNullOrEmpty(c.QCD_REMARK)).ToList();
            }
            // An empty result, whether from the query or from the filter, throws rather than
            // returning an empty list.
            if (qcDetailData.Count == 0)
            {
                throw new BusinessException("没有查到匹配送货送检单号[" + inspectId + "]的对应入库单的质检明细");
            }

            return qcDetailData;
        }
    }
}
