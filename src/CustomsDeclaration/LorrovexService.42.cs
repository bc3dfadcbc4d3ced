using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.Configration.DTO.Customization.Common;
using SCM.Configration.DTO.Customization.Lorrovex;
using SCM.Configration.IService.CustomsDeclaration;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Util;
using Quantum.FrameWorkCore.BaseClass.Service;
using static Quantum.FrameWorkCore.WebUI.C;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
#if CANNOT_COMPILE // never called; CheckLotAttr (which lot attributes it checks against what) and SetReceiveInfo are written nowhere in the tree
        public void BatchLpnCaseReceiveing(string loc, string lpn, string caseid, string skuid, string poId, bool isserial, decimal receiveqty, List<string> receiptids, List<string> SerialNos, LotAttributeDTO lot, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "")
        {
            CheckLotAttr(receiptids.FirstOrDefault(), skuid, lot);
            CheckLoc(ref loc);

            var receipts = _repo.GetByQuery<receipt>(x => receiptids.Contains(x.RECEIPT_ID), true, false).OrderBy(x => x.CREATED_DATE).ToList();
            var rdsqy = _repo.GetQueryableByQuery<v_receipt_detail_list>(x => receiptids.Contains(x.RECEIPT_ID) && x.SKU_ID == skuid && x.RECEIVED_QTY < x.EXPECTED_QTY, true);
            if (!string.IsNullOrEmpty(businessType) && !string.IsNullOrEmpty(caseid))
            {
                rdsqy = rdsqy.Where(c => c.CASE_ID == caseid);
            }
            if (!string.IsNullOrEmpty(poId))
            {
                rdsqy = rdsqy.Where(w => w.PO_ID == poId);
            }

            if (SearchLot != null)
            {
                var searchParameters = new SearchParameters();
                searchParameters.GetSqlWhereByModel<LotAttributeDTO, receipt_detail_lot>(SearchLot);
                rdsqy = rdsqy.Where(searchParameters?.QueryModel);
            }

            List<receipt_detail> receiptDetails = new List<receipt_detail>();
            List<receipt_detail_lot> receiptDetailLots = new List<receipt_detail_lot>();

            foreach (var ritem in rdsqy.ToList().GroupBy(g => g.RECEIPT_ID))
            {
                var lineids = ritem.Select(s => s.LINE_ID).ToList();

                receiptDetails.AddRange(_repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == ritem.Key && lineids.Contains(x.LINE_ID) && x.EXPECTED_QTY > x.RECEIVED_QTY, false).OrderBy(x => x.CREATED_DATE).ToList());
                receiptDetailLots.AddRange(_repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == ritem.Key && lineids.Contains(x.LINE_ID), true, false));
            }

            CheckReceitDetail(receiptDetails);

            if (receiptDetails.Sum(x => x.EXPECTED_QTY - x.RECEIVED_QTY) < receiveqty)
                throw new BusinessException(R(""));

            CheckReceiptDetailVendor(receiptDetails, poId, businessType, lot);

            List<ReceiptDetailHistoryEditDTO> rdh = new List<ReceiptDetailHistoryEditDTO>();
            Dictionary<string, IEnumerable<ReceiptDetailHistoryEditDTO>> hss = new Dictionary<string, IEnumerable<ReceiptDetailHistoryEditDTO>>();

            List<MESSerialDetailDTO> mesDetailDataOfOne = null;
            if (isserial)
            {
                mesDetailDataOfOne = MatchMesSerialDetail(receipts.Select(s => s.EXTERNAL_RECEIPT_ID).ToList(), SerialNos);
            }

            foreach (var item in receipts)
            {
                var rditems = receiptDetails.Where(x => x.RECEIPT_ID == item.RECEIPT_ID && x.EXPECTED_QTY > x.RECEIVED_QTY).ToList();

                if (rditems.Any())
                {
                    var rate = receiveqty;

                    if (mesDetailDataOfOne != null)
                    {
                        var smtothquantity = mesDetailDataOfOne.Where(w => w.wip_no == item.EXTERNAL_RECEIPT_ID).Select(s => s.serial_no).Distinct().Count();
                        if (smtothquantity <= 0)
                            continue;

                        rate = smtothquantity;
                    }

                    var newitem = GenerateRDH(rditems, ref rate);

                    if (newitem.Any())
                    {
                        rdh.AddRange(newitem);
                        hss.Add(item.EXTERNAL_RECEIPT_ID, newitem);
                        receiveqty -= newitem.Sum(s => s.RECEIVED_QTY).Value;
                    }

                    if (receiveqty <= 0)
                        break;
                }
            }

            rdh.ForEach(SetReceiveInfo);
            CalculateExpireDate(rdh);
            var jtl = rdh.GroupBy(x => x.RECEIPT_ID);

            var oItems = jtl.Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();

            using (var lockmanager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", oItems))
            {
                lockmanager.SetWhId(_unity.GetWhGid());
                lockmanager.Lock();

                var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                var receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                var receiptSerialService = _unity.Resolve<ReceiptSerialService>();

                try
                {
                    receivingProcessor.SetIsAutoCommit(true);

                    //收货
                    foreach (var item in jtl)
                    {
                        if (isserial && SerialNos.Count > 0)
                        {
                            var lots = receiptDetailLots.Where(x => x.RECEIPT_ID == item.Key).ToList();

                            var serialItems = item.GroupBy(p => p.RECEIPT_LINE_ID).Select(x => new { LINE_ID = x.Key, Qty = (int)x.Sum(p => p.RECEIVED_QTY).Value }).ToList();

                            var temp = SerialNos.ToList();
                            foreach (var lineItem in serialItems)
                            {
                                receiptSerialService.SetProcessData(item.Key, item.ToList().First().OWNER_ID, skuid, false, false, lineItem.LINE_ID);
                                receiptSerialService.SetIsCheckSerialDetailExists(false);

                                var serialIds = temp.Take(lineItem.Qty).ToList();
                                receiptSerialService.ScanSerial(serialIds, lots.FirstOrDefault(p => p.PROPERTY3 == lineItem.LINE_ID.ToString())?.SKU_PROPERTY);
                                temp.RemoveAll(p => serialIds.Contains(p));
                                if (temp == null || temp.Any() == false)
                                    break;
                            }
                        }

                        receivingProcessor.SetProcessData(item.ToList());
                        receivingProcessor.Exceute(item.Key);
                        putawayProcessor.SetProcessData(item.Key, false);
                        putawayProcessor.CreatePutaway(receivingProcessor.Data);

                        if (isserial && SerialNos.Count > 0)
                        {
                            var needuse = SerialNos;
                            if (mesDetailDataOfOne != null)
                            {
                                needuse = mesDetailDataOfOne.Where(w => w.wip_no == receipts.First(r => r.RECEIPT_ID == item.Key).EXTERNAL_RECEIPT_ID).Select(s => s.serial_no).Distinct().ToList();
                            }

                            var receivedqty = receivingProcessor.Data.Sum(n => n.RECEIVED_QTY);
                            if (needuse.Count() >= receivedqty)
                            {
                                var service = _unity.Resolve<ReceiptSerialService>();


                                service.SetProcessData(item.Key, item.ToList().First().OWNER_ID, skuid, false, false, null);
                                service.SetSerialFrom(string.IsNullOrEmpty(serialFrom) ? InvSerialFrom.RFCollection : serialFrom);
                                var serialIds = needuse.Take((int)receivedqty).ToList();

                                SerialNos.RemoveAll(p => serialIds.Contains(p));


                                service.Receiving(receivingProcessor.Data, serialIds);
                            }
                        }
                    }

                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw new BusinessException(R(exception.Message));
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
        }
#endif
    }
}
