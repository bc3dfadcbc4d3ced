/*
 * Imports receipt detail history rows and posts them as receipts against receipt detail lines,
 * returning the rows that failed, each with its message. Rows with status New or CreateInbound are
 * grouped by receipt, and each group is matched to open detail lines by SKU and property. A row's
 * received quantity is split across lines when one line's outstanding quantity cannot hold it. In
 * insert mode, rows not flagged as existing are matched to an open OK line by SKU, or get a newly
 * created detail line. Posting goes through one shared ReceivingProcessor, batch by batch, each
 * batch in its own database transaction, so a failure rolls back only that batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Data.Common;

using Newtonsoft.Json;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.Data;
using Quantum.Framework.DataEx;
using Quantum.Framework.File;
using Quantum.FrameWorkCore.AspectCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Common.Extensions;
using Quantum.Framework.Core.Implement;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Resources;
using Quantum.Framework.WebApp;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.EFEx;

using SCM.WMS7.Contract.Service;
using SCM.WMS7.Contract.Service.IService;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryModel;
using SCM.WMS7.Service;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库服务类
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 导入

        /// <summary>
        /// 导入入库明细历史
        /// </summary>
        /// <param name="list"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        public List<object> ImportReceiving(List<ReceiptDetailHistoryEditDTO> list, string operation)
        {
            //过滤无效明细
            list = list.Where(w => w.RECEIPT_STATUS_SC == ReceiptStatus.New
            || w.RECEIPT_STATUS_SC == ReceiptStatus.CreateInbound).ToList();
            // Each entry added here is a two-element List<object>: the offending DTO followed by
            // the error message text.
            List<object> errorList = new List<object>();

            Utility.GetWahouseInfo();
            // All repositories, the unit of work and the receiving processor below are resolved
            // from this one context, so they share its state for the whole import.
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            var crudRepository = workContext.Resolve<CrudRepositoryBase>();
            ReceivingProcessor receivingProcessor = new ReceivingProcessor(workContext);
            //设置处理参数
            ReceivingParameter receivingParameter = new ReceivingParameter();
            receivingParameter.IsReceiptDateOverCurrentDate = true; //收货日期允许大于当前日期
            // The processor is configured once here and reused for every batch below; each batch
            // only changes its process data through SetProcessData.
            receivingProcessor.SetPara(false, receivingParameter, C.R("BaseInfoService_000023") /*默认*/);
            var rdrepository = workContext.Resolve<CrudRepository<receipt_detail>>();
            var rdhrepository = workContext.Resolve<CrudRepository<receipt_detail_history>>();
            var importSettingRepository = workContext.Resolve<CrudRepository<import_setting>>();
            var importSettingDetailRepository = workContext.Resolve<CrudRepository<import_setting_detail>>();
            // Every transaction in this method is opened on this unit of work's DbContext, and the
            // unit of work is reset after each rollback.
            var scmwmsUnitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();

            List<ReceiptDetailHistoryEditDTO> insertList = new List<ReceiptDetailHistoryEditDTO>();
            //保存入库明细
            var chGroup = list.GroupBy(w => w.RECEIPT_ID);
            // Detail lines and lot records are loaded once for all receipts in the import and
            // filtered in memory per receipt later.
            string[] receiptIds = chGroup.Select(s => s.Key).ToArray();
            //获取关联入库明细行
            var receiptDetails = rdrepository.GetByQuery(n => receiptIds.Contains(n.RECEIPT_ID));
            //批次属性
            var receiptDetailLots = crudRepository.GetByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID));

            #region 获取参数

            // Insert mode is on only when the import setting for this operation has IS_INSERT_DATA
            // exactly "Y"; any other value leaves it off.
            var isInsertData = CommonMethod.GetImportSetting(importSettingRepository, importSettingDetailRepository, operation).IS_INSERT_DATA == "Y";
            var sysSettingSplit = CacheMethod.GetSysSetting("SYS-10038", workContext); //入库单明细拆行
            int split = 0;
            // A missing setting, an empty value or a value that does not parse as an integer all
            // fall back to ReceiptStatus.New; for example a VALUE of "abc" gives split =
            // ReceiptStatus.New.
            if (sysSettingSplit==null
                ||string.IsNullOrEmpty(sysSettingSplit.VALUE) || !int.TryParse(sysSettingSplit.VALUE, out split))
            {
                //入库单明细默认拆行
                split = ReceiptStatus.New;
            }
            // The status mapper is built once and passed to every BuildImportReceiptDetailHistory
            // call below.
            SysCodeSetting receiptStatusMaper = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, workContext);

            #region 修改采购数量后的历史编辑数量

            // The snapshot is taken after the status filter, so only rows that passed it are
            // restored at the end; values are captured before any row is split or edited.
            var changeExpectedQty = list.ToDictionary(key => key, value => value.EXPECTED_QTY);

            #endregion

            #endregion
            //完成的明细更新行
            foreach (var receiptDetailHistorys in chGroup)
            {
                // These three collections are rebuilt for every receipt group, so nothing carries
                // over from one receipt to the next.
                List<ReceiptDetailHistoryEditDTO> receiptDetailHistorys1 = null;
                List<ReceiptDetailHistoryEditDTO> newReceiptDetailHistorys1 = null;
                Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>> splitDetailHistorys1 = null;
                var key = receiptDetailHistorys.Key; //用作断点
                // With insert enabled, rows flagged as existing follow the match-and-split path
                // and the others follow the new-item path. Otherwise every row is matched and
                // split. Both modes use the split dictionary.
                if (isInsertData)
                {
                    receiptDetailHistorys1 = receiptDetailHistorys.Where(n => n.IsExists).ToList();
                    newReceiptDetailHistorys1 = receiptDetailHistorys.Where(n => n.IsExists == false).ToList();
                    splitDetailHistorys1 = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();
                }
                else
                {
                    receiptDetailHistorys1 = receiptDetailHistorys.ToList();
                    newReceiptDetailHistorys1 = new List<ReceiptDetailHistoryEditDTO>();
                    splitDetailHistorys1 = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();
                }
                //获取入库单明细单详情
                var receiptDetailList = receiptDetails.Where(w => w.RECEIPT_ID == receiptDetailHistorys.Key).ToList();
                // Stays null when no path produces lines to post; the posting loop below checks
                // for both null and empty.
                List<decimal> updateLines = null;
                if (receiptDetailHistorys1.Count > 0)
                {
                    #region 情况一情况二

                    {
                        #region 重复关联

                        //入库单明细对应的所有行
                        var allLines = receiptDetailHistorys1.Where(w => w.RECEIPT_LINE_ID > 0).Select(s => s.RECEIPT_LINE_ID);
                        // allLines is deferred, so Count() re-runs the query; a difference in
                        // counts means at least one line id was given on more than one row.
                        var lines = allLines.Distinct().ToList();
                        if (lines.Count != allLines.Count())
                        {
                            //存在重复
                            var lineDic = lines.ToDictionary(k => k, v => 0);
                            foreach (var item in allLines)
                            {
                                if (lineDic.ContainsKey(item))
                                {
                                    lineDic[item]++;
                                }
                            }
                            //去掉没有重复的
                            lines.RemoveAll(f => lineDic[f] == 1);
                        }

                        #endregion

                        #region 

                        //按sku，属性分组
                        var chGroup1 = receiptDetailHistorys1.Where(w => !string.IsNullOrEmpty(w.SKU_ID)).GroupBy(g => g.KEY);
                        // Rows with an empty SKU_ID are left out of this matching, and are neither
                        // allocated nor reported here.
                        foreach (var receiptDetailHistorys2 in chGroup1)
                        {
                            // Maps an original row to its pieces: the original itself first, then
                            // each remainder split off it, in order.
                            var splitDic = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();
                            //按属性创建的入库单数量>0的
                            var receiptDetails1 = receiptDetailList.Where(
                                w => w.SKU_ID == receiptDetailHistorys2.First().SKU_ID
                            && w.SKU_PROPERTY == receiptDetailHistorys2.First().SKU_PROPERTY
                            && w.RECEIPT_STATUS_SC != ReceiptStatus.Received
                            ).ToList();

                            var receiptDetailHistorys3 = receiptDetailHistorys2.ToList();
                            // index points at the next row still to be allocated; it only moves
                            // forward, across all candidate lines.
                            var index = 0;
                            //匹配-分配
                            if (receiptDetails1.Count == 0)
                            {
                                foreach (var item3 in receiptDetailHistorys3)
                                {
                                    // With no open line for this SKU and property, every row in
                                    // the group is reported and nothing of the group is posted.
                                    errorList.Add(new List<object>() { item3, C.R("BaseInfoService_000085") + item3.SKU_ID });
                                }
                                continue;
                            }
                            //按入库单明细，应收数量/qty
                            foreach (var item3 in receiptDetails1)
                            {
                                if (item3.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                                {
                                    continue;
                                }
                                //应收-已收
                                var qty = (item3.EXPECTED_QTY ?? 0) - (item3.RECEIVED_QTY ?? 0);
                                while (qty > 0 && index < receiptDetailHistorys3.Count)
                                {
                                    var item4 = receiptDetailHistorys3[index];
                                    //参看拆分项
                                    var item4org = item4;
                                    // Once a row has been split, allocation continues from its
                                    // last piece, which holds the quantity not yet placed.
                                    if (splitDic.ContainsKey(item4))
                                    {
                                        item4org = splitDic[item4].Last();
                                    }
                                    // Trace: line A has 6 outstanding, row h1 has 4 and row h2 has
                                    // 5. h1 fits (6 - 4 = 2, index moves on); h2 does not, so h2
                                    // keeps 2 on A and a copy carrying 3 is split off.
                                    if (qty >= (item4org.RECEIVED_QTY ?? 0))
                                    {
                                        qty = qty - (item4org.RECEIVED_QTY ?? 0);
                                        index++;
                                    }
                                    else
                                    {
                                        var temp = (item4org.RECEIVED_QTY ?? 0) - qty;
                                        // The copy is made before RECEIPT_LINE_ID is set below, so
                                        // the remainder starts with the source piece's earlier
                                        // line id.
                                        var newrdh = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(item4org);
                                        item4org.RECEIVED_QTY = qty;
                                        newrdh.RECEIVED_QTY = temp;
                                        // The first split of a row registers the original and the
                                        // remainder; a piece that is split again only appends its
                                        // new remainder to the list kept under the original row.
                                        if (item4org == item4)
                                        {
                                            //原始
                                            splitDic.Add(item4org, new List<ReceiptDetailHistoryEditDTO>() { item4, newrdh });
                                        }
                                        else
                                        {
                                            //继续拆分
                                            splitDic[item4].Add(newrdh);
                                        }
                                        // The line is now full, so the while loop ends and the
                                        // next candidate line picks up the same row or piece; for
                                        // example line B with 3 outstanding takes h2's remainder
                                        // of 3 whole.
                                        qty = 0;
                                    }
                                    // The piece being processed is tied to the current line
                                    // whether it fit whole or was cut down to the line's
                                    // outstanding quantity.
                                    item4org.RECEIPT_LINE_ID = item3.LINE_ID;
                                }
                            }
                            #region 行更新数据

                            //更新明细数据
                            allLines = receiptDetailHistorys3.Select(s => s.RECEIPT_LINE_ID).Union(
                                splitDic.SelectMany(sm => sm.Value).Select(s => s.RECEIPT_LINE_ID)
                            ).Distinct().Where(w => w > 0).ToList();
                            //是否存在行
                            if (lines.Any(l => allLines.Contains(l)))
                            {
                                foreach (var item in receiptDetailHistorys3)
                                {
                                    splitDic.Remove(item);
                                    errorList.Add(new List<object>() { item, C.R("InboundInfoService_000038") /*导入行与同一入库单其他行有重复*/ });
                                }
                                continue;
                            }
                            else
                            {
                                // Claiming the lines here makes a later group in the same receipt
                                // that touches them fail the check above.
                                lines.AddRange(allLines);
                            }
                            //补行
                            if (index < receiptDetailHistorys3.Count)
                            {
                                // The leftover rows go to the last row's own line, or, if it has
                                // none, to the last candidate line, which is then added to the
                                // lines to be posted.
                                var line = receiptDetailHistorys3.Last().RECEIPT_LINE_ID;
                                if (line <= 0)
                                {
                                    //以入库单明细最后一行作为补行
                                    line = receiptDetails1.Last().LINE_ID;
                                    //更新
                                    lines.Add(line);
                                }
                                // Only rows still without a line are given it; rows that already
                                // carry a line id keep it.
                                for (int i = index; i < receiptDetailHistorys3.Count; i++)
                                {
                                    //复制-剩余的拆分行
                                    if (receiptDetailHistorys3[i].RECEIPT_LINE_ID <= 0)
                                    {
                                        receiptDetailHistorys3[i].RECEIPT_LINE_ID = line;
                                    }
                                }
                                //对最后一个拆分行合并最后一个拆分项
                                var key1 = receiptDetailHistorys3[index];
                                // If the row where allocation stopped was split and its last piece
                                // never got a line, that piece is folded back into the previous
                                // piece; in the trace, if no line B existed, h2's remainder of 3
                                // is added back to give 5 on line A.
                                if (splitDic.ContainsKey(key1))
                                {
                                    //最后一个拆分项
                                    var lastSplit = splitDic[key1].Last();
                                    if (lastSplit.RECEIPT_LINE_ID <= 0)
                                    {
                                        //没有行
                                        var receivedQty = lastSplit.RECEIVED_QTY ?? 0;
                                        splitDic[key1].Remove(lastSplit);
                                        lastSplit = splitDic[key1].Last();
                                        lastSplit.RECEIVED_QTY = lastSplit.RECEIVED_QTY + receivedQty;
                                    }
                                }
                            }
                            //复制新增入库明细历史
                            foreach (var item in splitDic)
                            {
                                // The group's split entries are kept for the split-posting phase
                                // further down; rows of rejected groups never reach here.
                                splitDetailHistorys1.Add(item.Key, item.Value);
                            }
                        }
                        #endregion
                        //需要更新的行
                        updateLines = lines;
                        #endregion
                    }
                    #endregion
                }
                if (newReceiptDetailHistorys1.Count > 0)
                {
                    #region 情况三，关联不存在的行
                    // The existing-row path may not have run, so the list is created here to
                    // receive the new rows' lines.
                    if (updateLines == null)
                    {
                        updateLines = new List<decimal>();
                    }

                    //存在新行，处理匹配入库明细表
                    var receiptDetailList1 = receiptDetailList.Where(w => w.SKU_PROPERTY == SKU_PROPERTYEnum.OK.ToString() && ((w.RECEIPT_TYPE_SC != ReceiptType.EC.ToString()
                    && w.EXPECTED_QTY > w.RECEIVED_QTY) || (w.RECEIPT_TYPE_SC == ReceiptType.EC.ToString() && w.RECEIVED_QTY == 0))).ToList();
                    if (receiptDetailList1.Count > 0)
                    {
                        //放入开始编辑的行集合
                        var newRedits = new List<ReceiptDetailHistoryEditDTO>();
                        List<decimal> lines = new List<decimal>();//包含重复SKU的行按一行处理
                        foreach (var newReceiptDetailHistory in newReceiptDetailHistorys1)
                        {
                            // Only the SKU is compared, and the first eligible line wins, so
                            // several rows with the same SKU all land on the same line.
                            var rd = receiptDetailList1.FirstOrDefault(w => w.SKU_ID == newReceiptDetailHistory.SKU_ID);
                            if (rd != null)
                            {
                                //入库单明细行
                                newReceiptDetailHistory.RECEIPT_LINE_ID = rd.LINE_ID;
                                //加入
                                newRedits.Add(newReceiptDetailHistory);
                                if (!lines.Contains(rd.LINE_ID))
                                {
                                    lines.Add(rd.LINE_ID);
                                }
                            }
                        }
                        //更新收货历史
                        if (newRedits.Count > 0)
                        {
                            // Each matched line is added once even when several rows share it, and
                            // the matched rows join the existing rows so the posting loop below
                            // picks them up.
                            updateLines.AddRange(lines);
                            newRedits.ForEach(i => i.UDF17 = "1");//1表示周转箱明细处理完成
                            receiptDetailHistorys1.AddRange(newRedits);
                        }
                    }
                    #endregion
                }
                #region 自动创建入库单明细行并收货

                // Every row in the new-item list takes this path; all the lines for the receipt
                // group are created and received inside one transaction.
                if (newReceiptDetailHistorys1.Count > 0)
                {
                    //批量创建入库单行，统一处理便于后续【打包】判断
                    using (var trans = scmwmsUnitOfWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var item in newReceiptDetailHistorys1)
                            {
                                //拆行时使用，置为默认值
                                item.EXPECTED_QTY = item.RECEIVED_QTY ?? 0;
                                if (string.IsNullOrEmpty(item.SKU_PROPERTY))
                                {
                                    item.SKU_PROPERTY = "OK";
                                }
                                var red = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailEditDTO>(item);
                                //收货时不能超预期收货
                                red.RECEIVED_QTY = 0;
                                List<object> detail = SaveReceiptDetail("", new List<object>() { red }, null, workContext, scmwmsUnitOfWork, null, false, false, false, true, true, true, null);
                                // A non-empty result whose first element is itself a List<object>
                                // is treated as failure, and its second element is the reason
                                // thrown.
                                if (detail != null && detail.Count > 0 && detail[0] is List<object>)
                                {
                                    throw new BusinessException(Convert.ToString((detail[0] as List<object>)[1]/*失败的原因*/));
                                }
                                //提交入库单行，供后续步骤 重新使用
                                scmwmsUnitOfWork.Commit(true);
                                item.RECEIPT_LINE_ID = red.LINE_ID;
                                item.SKU_NAME = red.SKU_NAME;
                                item.PACK_ID = red.PACK_ID;
                                item.UOM_ID = red.UOM_ID;
                                item.EA_UOM_ID = red.EA_UOM_ID;
                                item.PACK_QTY = red.PACK_QTY;
                            }
                            //创建入库收货-处理逻辑
                            foreach (var item in newReceiptDetailHistorys1)
                            {
                                // Each row is received against its own new line, one row per
                                // Exceute call.
                                receivingProcessor.SetProcessData(item.RECEIPT_ID, item.RECEIPT_LINE_ID, true); //无需批次属性
                                receivingProcessor.Exceute(new List<ReceiptDetailHistoryEditDTO>() { item });
                            }
                            trans.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any failure in creating or receiving rolls back the whole batch, and
                            // every row of the batch is reported with the same message.
                            trans.Rollback();
                            scmwmsUnitOfWork.Reset();
                            foreach (var item in newReceiptDetailHistorys1)
                            {
                                //自动创建入库单，发生异常，返回错误信息
                                errorList.Add(new List<object>() { item, e.Message });
                            }
                        }
                    }
                }

                #endregion
                if (updateLines != null && updateLines.Count > 0)
                {
                    //初始化历史变动数据行
                    var rds = receiptDetailList.Where(w => updateLines.Contains(w.LINE_ID));
                    foreach (var item in updateLines)
                    {
                        #region line 循环

                        // Copies the loop value into a local before the lambdas below capture it.
                        var line = item;
                        //此处line直接使用行循环的line会导致dtr并不匹配
                        var detail = rds.FirstOrDefault(f => f.LINE_ID == line);

                        //批量开始更新状态
                        var dtr = receiptDetailHistorys1.Where(w => w.RECEIPT_LINE_ID == line).ToList();
                        if (splitDetailHistorys1 != null && splitDetailHistorys1.Count > 0)
                        {
                            //移除原始拆分项，可能被编辑重到，不能使用引用
                            dtr.RemoveAll(n => splitDetailHistorys1.ContainsKey(n));
                        }
                        if (dtr.Count != 0)
                        {
                            var receiptDetailHistoryEdits1 = new List<ReceiptDetailHistoryEditDTO>();
                            foreach (var detailHistoryEdit in dtr)
                            {
                                // Takes the first lot record with this line id; it may be null
                                // when the line has none.
                                var receiptDetailLot = receiptDetailLots.FirstOrDefault(w => w.LINE_ID == line);

                                try
                                {
                                    // A row whose line is not among this receipt's detail lines
                                    // fails with the same not-found message used for a SKU with no
                                    // open line.
                                    if (detail == null)
                                    {
                                        throw new BusinessException(C.R("BaseInfoService_000085") + detailHistoryEdit.SKU_ID);
                                    }
                                    //生成数据
                                    var temp = BuildImportReceiptDetailHistory(detailHistoryEdit, receiptDetailLot, detail, receiptStatusMaper, new List<int>() { split }, workContext);
                                    receiptDetailHistoryEdits1.Add(temp);
                                }
                                catch (Exception ex)
                                {
                                    // A row that fails to build is reported and skipped; the
                                    // remaining rows of the line are still built.
                                    errorList.Add(new List<object>() { detailHistoryEdit, ex.Message });
                                    continue;
                                }
                            } //foreach (var detailHistoryEdit in dtr) 结束

                            if (receiptDetailHistoryEdits1.Count != 0)
                            {
                                // The line's rows are posted together in one transaction; on
                                // failure every row selected for the line is reported, including
                                // any already reported while building.
                                receivingProcessor.SetProcessData(detail);
                                using (var trans = scmwmsUnitOfWork.DataContext.Database.BeginTransaction())
                                {
                                    try
                                    {
                                        receivingProcessor.Exceute(receiptDetailHistoryEdits1);
                                        //全部提交
                                        trans.Commit();
                                    }
                                    catch (Exception e)
                                    {
                                        trans.Rollback();
                                        scmwmsUnitOfWork.Reset();
                                        foreach (var item2 in dtr)
                                        {
                                            //导致失败的明细置空
                                            errorList.Add(new List<object>() { item2, e.Message });
                                        }
                                    }
                                } //using (var trans) 结束
                            } //if (receiptDetailHistoryEdits1.Count != 0) 结束
                        }

                        #endregion
                    } //foreach (var item in updateLines) 结束
                }
                #region 收货历史拆行

                // Each original row that was split is posted as its own unit: all of its pieces or
                // none of them.
                if (splitDetailHistorys1 != null && splitDetailHistorys1.Count > 0)
                {
                    foreach (var item in splitDetailHistorys1)
                    {
                        var red = new List<ReceiptDetailHistoryEditDTO>();
                        var flag = true;
                        foreach (var s in item.Value)
                        {
                            try
                            {
                                // Looks up the detail line and lot record for each piece by its
                                // own line, since pieces of one row can sit on different lines.
                                var receiptDetail = receiptDetailList.FirstOrDefault(f => f.LINE_ID == s.RECEIPT_LINE_ID);
                                var receiptDetailLot = receiptDetailLots.FirstOrDefault(f => f.LINE_ID == s.RECEIPT_LINE_ID);
                                var temp = BuildImportReceiptDetailHistory(s, receiptDetailLot, receiptDetail, receiptStatusMaper, new List<int>() { split }, workContext);
                                red.Add(temp);
                            }
                            catch (Exception e)
                            {
                                flag = false;
                                // A piece that fails to build is reported against the original row
                                // and stops that row's remaining pieces; the other split rows go
                                // on.
                                errorList.Add(new List<object>() { item.Key, e.Message });
                                break;
                            }
                        }
                        if (!flag)
                        {
                            continue;
                        }
                        //拆分列表按line分类
                        var temp1 = red.GroupBy(g => g.RECEIPT_LINE_ID);
                        using (var trans = scmwmsUnitOfWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                foreach (var glineItem in temp1)
                                {
                                    var rdhFirst = glineItem.First();
                                    var linereds = glineItem.ToList();
                                    var receiptDetail = receiptDetailList.FirstOrDefault(w => w.LINE_ID == rdhFirst.RECEIPT_LINE_ID);
                                    receivingProcessor.SetProcessData(receiptDetail);
                                    receivingProcessor.Exceute(linereds);
                                }
                                trans.Commit();
                            }
                            catch (Exception e)
                            {
                                trans.Rollback();
                                scmwmsUnitOfWork.Reset();
                                // Any failure rolls back all lines of this split row, and one
                                // error is reported for the original row.
                                errorList.Add(new List<object>() { item.Key, e.Message });
                            }
                        }
                    }
                }
                #endregion
            }
            /*
            为了使如下情况得到正常处理：
            通过导入方式创建收货历史时，直接复用编辑方式创建收货历史逻辑，导致收货历史对应的入库数据更新成功但数据不会自动恢复
            复现步骤：
            1.新建入库单并提交
            2.设置基础参数-》仓库参数-》收货-》收货后变更采购数量
            3.导入起始采购数量为2的收货历史（导致收货后入库单采购数量变为2）
            4.导入采购数量变为4的收货历史
            */
            if (errorList.Count > 0)
            {
                // On any error, every imported row gets EXPECTED_QTY set back to the value
                // it carried on entry. The values are keyed by row reference and were captured
                // before any processing, so rows that were split or edited in place are restored
                // too. Rows that succeeded are also reset, because the loop does not tell them
                // apart.
                foreach (var data in changeExpectedQty)
                    data.Key.EXPECTED_QTY = data.Value;
            }
            // Contains only failures, each paired with its message; an empty list means every
            // filtered row was processed without error.
            return errorList;
        }
        #endregion
    }
}
