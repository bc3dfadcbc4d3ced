/*
 * Two batch maintenance operations on inbound receipts. UpdateReceiptLoadingTypeTag screens
 * imported rows in stages: first the loading-type code is checked against the LoadType system code
 * dictionary, then external receipt IDs are checked for duplicates, then each receipt must exist
 * and not be billed. It writes the surviving codes onto receipt_transport rows and returns only
 * the failures. BatchEditReceiptFields copies the listed fields from edit DTOs onto a receipt and
 * its arrival, transport, trade-partner and UDF rows. It logs the changes, commits once per
 * receipt, and throws at the end for receipts it could not find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.EntityDTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Service.Dispatching;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using System.Data;
using System.Text;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.SingleOut;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Config;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Rpt;
using SCM.WMS7.Service.Tms;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IReceiptService
    {
        /// <summary>
        /// 批量更新入库单装卸类型
        /// </summary>
        public List<SyncResult> UpdateReceiptLoadingTypeTag(List<ReceiptToVirtualReturnDTO> imporData)
        {
            // Only failures are added to this list, so an empty result means every row was
            // written; no success entries are produced.
            var syncResults = new List<SyncResult>();
            //工作单元
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Any exception thrown before the commit skips Commit and is reported as one extra
            // result with no DATA, alongside the failures already collected.
            try
            {
                // The dictionary is keyed by the code sent in LOADING_TYPE_SC, and each entry's
                // value is the text used in messages and in the ambiguity check below.
                var loadingTypeDict = CommonMethod.GetSysCodeDictonary("LoadType", _unity);
                // Holds external IDs seen exactly once so far; only these IDs are used in the
                // receipt query.
                var exeernalReceiptIds = new List<string>();//清除多余数据
                // Collects IDs seen more than once. An ID seen three times is added here twice,
                // which is harmless because it is only used with Contains.
                var repeatIds = new List<string>();//清除重复数据
                // Codes already found to be ambiguous, so later rows with the same code are
                // rejected without counting the dictionary again.
                var repeatToCValueDataIds = new List<string>();
                // Rows rejected during the loop; they are removed after the loop and are never
                // recorded in the external ID tracking because of the continue statements.
                var rejectedRows = new List<ReceiptToVirtualReturnDTO>();
                foreach (var toCValue in imporData)
                {
                    //获取装卸类型描述
                    if (!string.IsNullOrEmpty(toCValue.LOADING_TYPE_SC) && !loadingTypeDict.ContainsKey(toCValue.LOADING_TYPE_SC))
                    {
                        // A non-empty code that is not a dictionary key is rejected. An empty code
                        // passes this check and is handled later with the "N/A" marker.
                        rejectedRows.Add(toCValue);
                        syncResults.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = toCValue,
                            ERROR_MSG = C.R("Inbound_000226")
                        });
                        continue;
                    }
                    // An empty code yields null here, so the ambiguity checks below are skipped
                    // for it.
                    var ltVal = string.IsNullOrEmpty(toCValue.LOADING_TYPE_SC) ? null : loadingTypeDict[toCValue.LOADING_TYPE_SC];
                    // Lets a repeat of a code already found ambiguous fail fast, with the same
                    // message as the first occurrence.
                    if (repeatToCValueDataIds.Contains(toCValue.LOADING_TYPE_SC))
                    {
                        rejectedRows.Add(toCValue);
                        //错误信息集合
                        syncResults.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = toCValue,
                            ERROR_MSG = string.Format(C.R("Inbound_000222"), ltVal)
                        });
                        continue;
                    }
                    // A code is ambiguous when its value is shared by more than one key. For
                    // example, if keys "A" and "B" both map to the same value, count is 2 and
                    // every row using "A" or "B" is rejected.
                    if (!string.IsNullOrEmpty(toCValue.LOADING_TYPE_SC))
                    {
                        //获取装卸类型描述相同的单号个数
                        var count = loadingTypeDict.Where(q => q.Value == ltVal).Select(q => q.Key).ToList().Count;
                        //如果多个描述相同的单号
                        if (count > 1)
                        {
                            // Storing the code makes later rows with it hit the fast path above.
                            repeatToCValueDataIds.Add(toCValue.LOADING_TYPE_SC);
                            rejectedRows.Add(toCValue);
                            //错误信息集合
                            syncResults.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = toCValue,
                                ERROR_MSG = string.Format(C.R("Inbound_000222"), ltVal)
                            });
                            continue;
                        }
                    }

                    // This three-way branch tracks how often each ID occurs. For A, A, A: the
                    // first A goes into the seen-once list; the second A moves from that list into
                    // repeatIds; the third A is added to repeatIds again. The net result is that A
                    // is only in repeatIds.
                    var extReceiptId = toCValue.EXTERNAL_RECEIPT_ID;
                    if (repeatIds.Contains(extReceiptId))
                        repeatIds.Add(extReceiptId);
                    else if (!exeernalReceiptIds.Contains(extReceiptId))
                        exeernalReceiptIds.Add(extReceiptId);
                    else
                    {
                        exeernalReceiptIds.Remove(extReceiptId);
                        repeatIds.Add(extReceiptId);
                    }

                }

                // Except uses the default equality comparer of the DTO type to drop the rows
                // rejected in the loop.
                imporData = imporData.Except(rejectedRows).ToList();

                if (repeatIds.Count > 0)
                {
                    // Every remaining row whose ID occurred more than once fails, including the
                    // first occurrence, so none of the conflicting values is applied.
                    var newx = imporData.Where(s => repeatIds.Contains(s.EXTERNAL_RECEIPT_ID)).ToList();
                    if (newx != null && newx.Count > 0)
                    {
                        newx.ForEach(s =>
                        {
                            syncResults.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("Inbound_000223")
                            });

                        });
                    }
                    //删除重复数据
                    imporData = imporData.Where(s => !repeatIds.Contains(s.EXTERNAL_RECEIPT_ID)).ToList();

                }


                // This list stays empty when no rows remain, which makes the later update steps
                // load and change nothing.
                var receiptLoadingTypeList = new List<ReceiptLoadingTypeDTO>();
                #region 判断单号是否存在，是否是账单

                // The query uses the seen-once IDs, so receipts behind duplicated IDs are never
                // loaded.
                if (imporData.Count > 0)
                {
                    //根据外部单号查入库单
                    receiptLoadingTypeList = _repo.GetQueryableByQuery<v_receipt_list>(
                             n => exeernalReceiptIds.Contains(n.EXTERNAL_RECEIPT_ID)
                                 ).Select(p => new ReceiptLoadingTypeDTO
                                 {
                                     RECEIPT_ID = p.RECEIPT_ID,
                                     EXTERNAL_RECEIPT_ID = p.EXTERNAL_RECEIPT_ID,
                                     LOADING_TYPE_SC = p.LOADING_TYPE_SC,
                                     IS_BILLING = p.IS_BILLING
                                 }).ToList();
                    //获取单号
                    var orderids = receiptLoadingTypeList.Select(s => s.EXTERNAL_RECEIPT_ID).ToList();
                    //获取不匹配的单号
                    var newx2 = imporData.Where(q => !orderids.Contains(q.EXTERNAL_RECEIPT_ID)).ToList();
                    // Rows whose external ID matched no receipt in v_receipt_list are reported as
                    // not found.
                    if (newx2 != null && newx2.Count > 0)
                    {
                        newx2.ForEach(s =>
                        {
                            syncResults.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("Inbound_000224")
                            });

                        });
                    }
                    //非账单状态下的数据
                    receiptLoadingTypeList = receiptLoadingTypeList.Where(s => s.IS_BILLING != "Y").ToList();
                    //非账单状态下的单号
                    var isNotMatchingOrderList = receiptLoadingTypeList.Select(s => s.EXTERNAL_RECEIPT_ID).ToList();
                    //获取账单状态下的数据
                    var newx3 = imporData.Where(s => !isNotMatchingOrderList.Contains(s.EXTERNAL_RECEIPT_ID)).ToList();
                    // Every row whose ID is missing from the non-billed list fails here. This
                    // includes billed receipts and also rows already reported as not found above,
                    // so those rows get a second result.
                    if (newx3 != null && newx3.Count > 0)
                    {
                        newx3.ForEach(s =>
                        {
                            syncResults.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = s,
                                ERROR_MSG = C.R("Inbound_000225  ")
                            });

                        });
                    }
                }

                #endregion

                //构建出装卸类型处理完的集合
                if (receiptLoadingTypeList.Count > 0)
                {
                    // Each found receipt takes its code from the first import row with the same
                    // external ID. After the duplicate filtering there is at most one such row.
                    receiptLoadingTypeList.ForEach(s =>
                    {
                        var newx4 = imporData.Where(q => q.EXTERNAL_RECEIPT_ID == s.EXTERNAL_RECEIPT_ID).ToList();
                        var ltVal = newx4.FirstOrDefault().LOADING_TYPE_SC;
                        if (!string.IsNullOrEmpty(ltVal))
                            s.LOADING_TYPE_SC = ltVal;
                        else
                        {
                            // "N/A" marks receipts that were sent without a code. These receipts
                            // are reported and then excluded from the update by the filter below.
                            s.LOADING_TYPE_SC = "N/A";  //没赋值前统一赋值为"N/A"
                            syncResults.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = newx4.FirstOrDefault(),
                                ERROR_MSG = C.R("Inbound_000226")
                            });
                        }

                    });
                }

                //过滤装卸类型改变对数据
                var nullableLoadingTypeList = receiptLoadingTypeList.Where(s => s.LOADING_TYPE_SC != "N/A").Select(q => q.RECEIPT_ID).Distinct().ToList();

                //获取需要更新的数据
                var allData = _repo.GetByIDs<receipt_transport>(s => s.RECEIPT_ID, nullableLoadingTypeList, false).ToList();
                //赋值装卸类型描述
                allData.ForEach(s =>
                {
                    // The loaded receipt_transport entities are changed in place and saved by the
                    // commit that follows. A receipt with no receipt_transport row is not updated
                    // and gets no failure entry.
                    var ltVal = receiptLoadingTypeList.Where(q => q.RECEIPT_ID == s.RECEIPT_ID).FirstOrDefault().LOADING_TYPE_SC;
                    s.LOADING_TYPE_SC = ltVal;
                });

                // 提交数据
                unitOfWork.Commit(true);

            }
            catch (Exception ex)
            {
                //返回异常信息
                syncResults.Add(new SyncResult
                {
                    IS_OK = "N",
                    DATA = null,
                    ERROR_MSG = ex.Message
                });
            }
            // Failures are returned rather than thrown, so the caller must inspect IS_OK on each
            // entry.
            return syncResults;

        }

        /// <summary>
        /// 批量修改入库单
        /// </summary>
        /// <param name="receiptList"></param>
        /// <param name="fieldList"></param>
        public void BatchEditReceiptFields(List<ReceiptEditDTO> receiptList, List<string> fieldList, List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            // If either list is null or empty, the method returns without doing anything or
            // reporting anything.
            if (receiptList != null && receiptList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                // props limits the field comparisons to the fields the caller asked to edit.
                string[] props = fieldList.ToArray();
                WMSCrudRepository repo = _unity.Resolve<WMSCrudRepository>();
                WMSUnitOfWork cBWorkUnitOfWork = _unity.Resolve<WMSUnitOfWork>();
                CrudRepository<receipt> receiptSerivce = _unity.Resolve<CrudRepository<receipt>>();
                CrudRepository<receipt_arrival> receiptArrivalService = _unity.Resolve<CrudRepository<receipt_arrival>>();
                CrudRepository<receipt_transport> receiptTransportService = _unity.Resolve<CrudRepository<receipt_transport>>();
                CrudRepository<receipt_trade_partner> receiptPartnerSerivce = _unity.Resolve<CrudRepository<receipt_trade_partner>>();
                CrudRepository<receipt_udf> receiptUdfSerivce = _unity.Resolve<CrudRepository<receipt_udf>>();
                // invCommonMethod is resolved here but is not used later in this method.
                InvCommonMethod invCommonMethod = _unity.Resolve<InvCommonMethod>();
                // Each entry is a list whose last element is the message; only that message is
                // used in the exception thrown at the end.
                List<object> errorInfoList = new List<object>();
                // Receipts are processed one at a time and committed separately. An error on a
                // later receipt does not undo receipts that were already committed.
                foreach (var one in receiptList)
                {
                    //用于记录日志
                    List<DifferentFieldValue> differentFieldList = new List<DifferentFieldValue>();
                    //查询入库单
                    var issue = receiptSerivce.GetByID(one.RECEIPT_ID);
                    // A missing receipt is recorded and skipped, so the remaining receipts are
                    // still edited.
                    if (issue == null)
                    {
                        errorInfoList.Add(new List<object> { one, C.R("Inbound_000227") + one.RECEIPT_ID + C.R("不存在") });
                        continue;
                    }
                    // Differences are computed before MapData overwrites the entity, so the old
                    // values can still be captured for the log and for SetValueByWay.
                    differentFieldList.AddRange(CommonMethod.CompareDiffFields(issue, one, props));
                    CommonMethod.MapData(one, issue, null, "", false, false, true, false);
                    //根据修改方式设置字段值
                    CommonMethod.SetValueByWay(fieldInfoList, differentFieldList, issue);
                    repo.Update(issue);
                    // New child rows are stamped with the receipt's creator and creation date, not
                    // the current user. A missing creation date becomes DateTime.MinValue.
                    OperateInfo operateInfo = new OperateInfo
                    {
                        UserId = issue.CREATED_BY,
                        Date = issue.CREATED_DATE.GetValueOrDefault(),
                    };
                    // The same pattern is repeated for arrival, transport, trade partner and UDF.
                    // A missing row is built from the DTO and inserted only if mapping filled its
                    // RECEIPT_ID; an existing row is compared, mapped, adjusted and updated.
                    var arrival = receiptArrivalService.GetByID(one.RECEIPT_ID);
                    if (arrival == null)
                    {
                        // Comparing against a blank entity makes every mapped field count as a
                        // change from empty.
                        arrival = new receipt_arrival();
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(arrival, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, arrival, null, "", false, false, true, false);
                        // SetValueByWay is not applied to newly created rows; only the mapped
                        // values are inserted.
                        if (!CommonMethod.DTOValueIsNull(arrival, new string[] { PropertyInfo<receipt_arrival>.Name(p => p.RECEIPT_ID) }))
                        {
                            CommonMethod.AutoFillModelData(arrival, _unity, false, operateInfo: operateInfo);
                            receiptArrivalService.Insert(arrival);
                        }

                    }
                    else
                    {
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(arrival, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, arrival, null, "", false, false, true, false);
                        // differentFieldList now also holds the earlier tables' differences, and
                        // all of them are passed to SetValueByWay here.
                        CommonMethod.SetValueByWay(fieldInfoList, differentFieldList, arrival);
                        receiptArrivalService.Update(arrival);

                    }
                    var transport = receiptTransportService.GetByID(one.RECEIPT_ID);
                    if (transport == null)
                    {
                        transport = new receipt_transport();
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(transport, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, transport, null, "", false, false, true, false);
                        if (!CommonMethod.DTOValueIsNull(transport, new string[] { PropertyInfo<receipt_transport>.Name(p => p.RECEIPT_ID) }))
                        {
                            CommonMethod.AutoFillModelData(transport, _unity, false, operateInfo: operateInfo);
                            receiptTransportService.Insert(transport);
                        }
                    }
                    else
                    {
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(transport, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, transport, null, "", false, false, true, false);
                        CommonMethod.SetValueByWay(fieldInfoList, differentFieldList, transport);
                        receiptTransportService.Update(transport);

                    }
                    var partner = receiptPartnerSerivce.GetByID(one.RECEIPT_ID);
                    if (partner == null)
                    {
                        partner = new receipt_trade_partner();
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(partner, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, partner, null, "", false, false, true, false);
                        if (!CommonMethod.DTOValueIsNull(partner, new string[] { PropertyInfo<receipt_trade_partner>.Name(p => p.RECEIPT_ID) }))
                        {
                            CommonMethod.AutoFillModelData(partner, _unity, false, operateInfo: operateInfo);
                            receiptPartnerSerivce.Insert(partner);
                        }
                    }
                    else
                    {
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(partner, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, partner, null, "", false, false, true, false);
                        CommonMethod.SetValueByWay(fieldInfoList, differentFieldList, partner);
                        receiptPartnerSerivce.Update(partner);
                    }
                    var udf = receiptUdfSerivce.GetByID(issue.RECEIPT_ID);
                    if (udf == null)
                    {
                        udf = new receipt_udf();
                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(udf, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, udf, null, "", false, false, true, false);
                        if (!CommonMethod.DTOValueIsNull(udf, new string[] { PropertyInfo<receipt_udf>.Name(p => p.RECEIPT_ID) }))
                        {
                            CommonMethod.AutoFillModelData(udf, _unity, false, operateInfo: operateInfo);
                            receiptUdfSerivce.Insert(udf);
                        }
                    }
                    else
                    {

                        differentFieldList.AddRange(CommonMethod.CompareDiffFields(udf, one, props));
                        //非空不用映射，必要字段为空，不能创建
                        CommonMethod.MapData(one, udf, null, "", false, false, true, false);
                        CommonMethod.SetValueByWay(fieldInfoList, differentFieldList, udf);
                        receiptUdfSerivce.Update(udf);

                    }
                    // A log entry is written whenever any difference exists. If none of the
                    // differences is for a requested field, the detail text is empty.
                    if (differentFieldList.Any())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        List<string> fields = new List<string>();
                        foreach (var item in differentFieldList)
                        {
                            // Only requested fields are logged, each at most once. Where several
                            // tables share a field name, the first one in processing order wins:
                            // receipt, then arrival, transport, partner, UDF.
                            if (fieldList.Contains(item.FieldName) && !fields.Contains(item.FieldName))
                            {
                                // Each entry takes the form label[old->new];. For example, a field
                                // changing from 1 to 2 appends its label followed by [1->2];.
                                stringBuilder.Append(C.R(item.FieldName) + "[" + item.OldValue + "->" + item.NewValue + "];");
                                fields.Add(item.FieldName);
                            }
                        }

                        // The operation log is written through cBWorkUnitOfWork, which the next
                        // line commits.
                        _incommonmethod.ReceiptOperationNew(one.RECEIPT_ID, "", "InboundInfoService_000333", "{1}:{2}", "Inbound_000229,:" + stringBuilder?.ToString(), _unity, cBWorkUnitOfWork);//修改入库单， 修改了{1}::{2}
                    }
                    // Committing here, inside the loop, is what makes each receipt's edits and its
                    // log entry persist independently.
                    cBWorkUnitOfWork.Commit();

                }
                // The exception is raised only after every receipt has been processed. The edits
                // already committed remain.
                if (errorInfoList.Any())
                {
                    // Because the message is the last element of each entry, the exception text
                    // lists one not-found message per missing receipt, separated by commas.
                    throw new BusinessException(string.Join(",", errorInfoList.Select(s => (s as List<object>).LastOrDefault().ToString()).ToArray()));
                }
            }
        }


    }
}
