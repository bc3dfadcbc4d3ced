/*
 * Adds receipt-level operations to the inbound service. One cancels a receipt's cost check inside
 * an explicit database transaction and records any failure as a receipt operation. Another sets
 * SKU_PROPERTY on the lot details of receipts still in New status. A third fills missing
 * production dates in receipt history and lot attribute rows from the first eight characters of
 * LOT_ATTR04. The rest store a receipt id with line ids, and build a QC header (created once per
 * receipt) and QC detail rows from receipt views. Results come back either as SyncResult rows
 * marked IS_OK "Y"/"N" or as one concatenated message string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Requests;
using SCM.WMS7.DTO.Responses;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonTypes;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExternConfig;
using System.Data;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.LogManage;
using SCM.WMS7.DTO.CommonTypes;
using SCM.WMS7.DTO.NamingAttributes;
using System.Security.Cryptography.X509Certificates;
using SCM.Contract.Log;
using Dapper;
using System.Transactions;
using SCM.WMS7.DTO.Other.WCS;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Other.SqlServerJob;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 取消收货成本核验

        /// <summary>
        /// 取消收货成本核验
        /// </summary>
        public List<SyncResult> CancelCostCheck(string receiptid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Services come from the container returned for wh, passed by reference so the helper
            // may replace it. Both the receipt service and the unit of work must come from this
            // same container so they share one context and transaction.
            var unity2 = UnityTool.GetUnityContainer(ref wh);

            var IService = unity2.Resolve<ReceiptService>();
            var unitOfWork = unity2.Resolve<UnitOfWork<scmwmsContext>>();
            // The transaction wraps the whole cost-check cancel, so a failure anywhere inside
            // leaves no partial changes.
            var trans = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                result.Add(IService.CancelCostCheck(receiptid));

                // The transaction is committed only when no row is "N". If the service reports "N"
                // without throwing, nothing is committed, and the Dispose in finally ends the
                // uncommitted EF transaction, which rolls it back.
                if (result.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    // Changes are saved through the unit of work before the transaction commits,
                    // so they are written inside it.
                    unitOfWork.Commit(true);
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult()
                {
                    DATA_ID = receiptid,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                });
                // Exceptions are turned into an "N" row carrying the receipt id and the message
                // instead of propagating, so callers always get a result list.
                trans.Rollback();
            }
            finally
            {
                trans.Dispose();
            }

            if (result.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                // Failures are logged as a receipt operation using the first "N" row's message.
                // The doubled braces produce the literal text "{1}" in front of it.
                ReceiptOperationNew(receiptid
                , "BaseInfoService_000216"
                , $@"{{1}}{result.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG}"
                , "InboundInfoService_000343"
                , null
                , "BaseInfoService_000216");
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Uses the class-level container rather than a warehouse-specific one, and commits once
        /// per receipt. Earlier receipts stay updated if a later one fails. Example: ids [A, B]
        /// with only A in New gives A "Y" and B "N" (Check13).
        /// </summary>
        public List<SyncResult> UpdateSkuPro(List<string> receiptIds, string skuProperty)
        {
            var oReturn = new List<SyncResult>();

            UnitOfWork<scmwmsContext> UnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Null or empty input returns a single "N" row with an empty DATA_ID and touches no
            // data.
            if (receiptIds == null || !receiptIds.Any())
            {
                oReturn.Add(new SyncResult()
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_Check12"),
                });
                return oReturn;
            }

            List<receipt> oReceiptDatas = _crud.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
            if (oReceiptDatas == null || !oReceiptDatas.Any())
            {
                oReturn.Add(new SyncResult()
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("NO_DATA"),
                });
                return oReturn;
            }

            List<receipt_detail_lot> oReceiptDetailLotDatas = _crud.GetByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID));
            // The lot details for all requested receipts are loaded in one query and split per
            // receipt below. If there are none at all, the whole call fails with one row.
            if (oReceiptDetailLotDatas == null || !oReceiptDetailLotDatas.Any())
            {
                oReturn.Add(new SyncResult()
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("NO_DATA_DETAIL"),
                });
                return oReturn;
            }

            foreach (var receiptData in oReceiptDatas)
            {
                try
                {
                    // Only receipts still in New status may have their SKU property changed. Any
                    // other status is reported "N" and skipped.
                    if (receiptData.RECEIPT_STATUS_SC != ReceiptStatus.New)
                    {
                        oReturn.Add(new SyncResult()
                        {
                            DATA_ID = receiptData.RECEIPT_ID,
                            IS_OK = "N",
                            ERROR_MSG = C.R("InboundInfoService_Check13"),
                        });
                        continue;
                    }

                    var receiptDetails = oReceiptDetailLotDatas.Where(n => n.RECEIPT_ID.Equals(receiptData.RECEIPT_ID))?.ToList();
                    if (receiptDetails != null)
                    {
                        receiptDetails.ForEach(data =>
                        {
                            data.SKU_PROPERTY = skuProperty;
                        });

                        _crud.Update(receiptDetails);
                        // Committing inside the loop persists this receipt immediately,
                        // independently of the receipts that follow.
                        UnitOfWork.Commit(true);

                        oReturn.Add(new SyncResult()
                        {
                            DATA_ID = receiptData.RECEIPT_ID,
                            IS_OK = "Y",
                            ERROR_MSG = "",
                        });
                    }
                    else
                    {
                        oReturn.Add(new SyncResult()
                        {
                            DATA_ID = receiptData.RECEIPT_ID,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InboundInfoService_Check14"), receiptData.RECEIPT_ID),
                        });
                    }
                }
                catch (Exception ex)
                {
                    // ex.ToString() puts the full exception text, including the stack trace, into
                    // ERROR_MSG for that receipt only. The loop then continues.
                    oReturn.Add(new SyncResult()
                    {
                        DATA_ID = receiptData.RECEIPT_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.ToString(),
                    });
                }
            }

            return oReturn;
        }

        /// <summary>
        /// 去除收货历史表的收货生产日期的索引跟进行修改
        /// </summary>
        public string UDFChangeProductDate(string id)
        {
            string returnstr = "";
            var UnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            #region 数据

            //单据头信息
            List<receipt> datalist = _crud.GetByQuery<receipt>(q => id.Contains(q.RECEIPT_ID)).ToList();
            if (datalist == null || datalist.Count == 0)
            {
                return C.R("InboundInfoService_Check15");
            }
            //检验在状态35、40、150
            List<receipt> receiptList = datalist.FindAll(d => d.RECEIPT_STATUS_SC == 35 || d.RECEIPT_STATUS_SC == 40 || d.RECEIPT_STATUS_SC == 150);
            // Only receipts in status 35, 40 or 150 take part. The other matched receipts are
            // ignored.
            if (receiptList == null || receiptList.Count == 0)
            {
                return C.R("InboundInfoService_Check16");
            }
            IEnumerable<string> receiptids = receiptList.Select(d => d.RECEIPT_ID);
            //历史信息
            List<receipt_detail_history> datahistory = _crud.GetByQuery<receipt_detail_history>(q => receiptids.Contains(q.RECEIPT_ID)).ToList();
            if (datahistory == null || datahistory.Count == 0)
            {
                return C.R("InboundInfoService_Check16");
            }
            //实收数量为0的
            List<receipt_detail_history> linezero = datahistory.FindAll(d => d.RECEIVED_QTY == 0);
            // A single history line with RECEIVED_QTY of 0 on any selected receipt blocks the
            // entire operation.
            if (linezero != null && linezero.Count > 0)
            {
                return C.R("InboundInfoService_Check16");
            }
            //收货生产日期为空的
            List<receipt_detail_history> linels = datahistory.FindAll(d => !string.IsNullOrEmpty(d.LOT_ATTR04)
                    && d.LOT_ATTR04.Length >= 8 && (d.PRODUCE_DATE == null || d.PRODUCE_DATE == default(DateTime)));
            if (linels == null || linels.Count == 0)
            {
                return C.R("InboundInfoService_Check17");
            }
            //批次商品属性
            List<lot_attribute> lotdata = _crud.GetByQuery<lot_attribute>(q => receiptids.Contains(q.RECEIPT_ID)).ToList();
            #endregion

            foreach (receipt_detail_history re in linels)
            {
                try
                {
                    //大于当前时间的话，按照近效期算-18个月
                    DateTime productDate = Convert.ToDateTime($@"{re.LOT_ATTR04.Substring(0, 4)}-{re.LOT_ATTR04.Substring(4, 2)}-{re.LOT_ATTR04.Substring(6, 2)}");
                    if (productDate > DateTime.Now)
                    {
                        // Example: 2030-06-15 minus 18 months is 2028-12-15, and adding one day
                        // gives 2028-12-16.
                        productDate = productDate.AddMonths(-18).AddDays(1);
                    }
                    re.PRODUCE_DATE = productDate;
                }
                catch (Exception)
                {
                    returnstr += string.Format(C.R("InboundInfoService_Check18"), re.RECEIPT_ID, re.RECEIPT_LINE_ID);
                    continue;
                }

                // The matching lot attribute row must agree on LOT, SKU, receipt and receipt line.
                // Without a match the history line is reported through Check19 and not updated.
                lot_attribute la = lotdata.FirstOrDefault(d => d.LOT == re.LOT && d.SKU_ID == re.SKU_ID && d.RECEIPT_ID == re.RECEIPT_ID
                  && d.RECEIPT_LINE_ID == re.RECEIPT_LINE_ID);
                if (la == null)
                {
                    returnstr += string.Format(C.R("InboundInfoService_Check19"), re.LOT);
                    continue;
                }

                #region 修改

                _crud.Update(re);
                #region 批次商品属性修改生产日期回写
                // The lot attribute gets the same production date as the history line, keeping the
                // two tables consistent.
                la.PRODUCE_DATE = re.PRODUCE_DATE;
                _crud.Update(la);

                #endregion
                #endregion
            }

            // A single commit at the end persists all successful updates together, including when
            // some lines were reported as errors.
            UnitOfWork.Commit(true);
            return returnstr;
        }
        #region 初始化方法部分

        /// <summary>
        /// Stores the receipt id and the optional line ids (default null) in the instance fields
        /// receiptId and lineIds.
        /// </summary>
        public void InitData(string id, List<decimal> lineids = null)
        {
            receiptId = id;
            lineIds = lineids;
        }


        #endregion

        #region 创建QC单
        /// <summary>
        /// Returns the existing QC header for the receipt if one exists, so each receipt gets at
        /// most one. Otherwise it inserts a new one. Nothing in this method commits.
        /// </summary>
        public qc CreatQC(v_receipt_list receiptModel)
        {
            //创建质检单
            var crudqc = unity.Resolve<CrudRepository<qc>>();
            qc qcmodel = crudqc.GetByQuery(x => x.RECEIPT_ID == receiptModel.RECEIPT_ID).FirstOrDefault();
            if (qcmodel == null)
            {
                qcmodel = new qc()
                {
                    WH_ID = receiptModel.WH_ID,
                    QC_ID = _nextNumberGenService.GenNextNumStr("QC"),
                    OWNER_ID = receiptModel.OWNER_ID,
                    SKU_OWNER_ID = receiptModel.SKU_OWNER_ID,
                    RECEIPT_ID = receiptModel.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = receiptModel.EXTERNAL_RECEIPT_ID,
                    PO_ID = receiptModel.PO_ID,
                    INBOUND_ID = receiptModel.INBOUND_ID,
                    QC_TYPE_SC = "Normal",
                    QC_STATUS_SC = QcStatus.New,
                    QC_FLOW_SC = QcFlow.PreQc,
                    IS_RECEIVED = "N",
                    IS_QC = "Y",
                    VENDOR_ID = receiptModel.VENDOR_ID,
                    VENDOR_NAME = receiptModel.VENDOR_NAME,
                    QC_BY = UserContext.GetLoginUser().UserID,
                    QC_DATE = DateTime.Now,
                };
                // AutoFillModelData, ConvertNULL and CheckQty run before Insert, in the same order
                // as in BuildQcDetail.
                AutoFillModelData(qcmodel);
                qcmodel.ConvertNULL<qc>();
                qcmodel.CheckQty<qc>();
                crudqc.Insert(qcmodel);
            }

            return qcmodel;
        }
        #endregion

        #region 构造质检明细
        /// <summary>
        /// The caller supplies the line number and the QC quantity, and the method returns the row
        /// without saving it. Copied fields come from both the receipt header view (warehouse, SKU
        /// owner) and the detail view.
        /// </summary>
        private qc_detail BuildQcDetail(v_receipt_list receiptModel, qc qcmodel, v_receipt_detail_list item
                                       , decimal LineNum, decimal ExQty)
        {
            //获取明细项
            qc_detail detail = new qc_detail()
            {
                WH_ID = receiptModel.WH_ID,
                QC_ID = qcmodel.QC_ID,
                LINE_ID = LineNum,
                QC_STATUS_SC = QcStatus.New,
                RECEIPT_ID = item.RECEIPT_ID,
                RECEIPT_LINE_ID = item.LINE_ID,
                RECEIVED_ID = "",
                OWNER_ID = item.OWNER_ID,
                SKU_OWNER_ID = receiptModel.SKU_OWNER_ID,
                SKU_ID = item.SKU_ID,
                SKU_NAME = item.SKU_NAME,
                PACK_ID = item.PACK_ID,
                UOM_ID = item.UOM_ID,
                EA_UOM_ID = item.EA_UOM_ID,
                PACK_QTY = item.PACK_QTY,
                EXPECTED_QTY = item.EXPECTED_QTY,
                QC_QTY = ExQty,
                QC_SKIP_QTY = 0,
                QCD_SKIP_QTY = 0,
                QCD_QTY = 0,
                GOOD_QTY = 0,
                DAMAGE_QTY = 0,
                HOLD_QTY = 0,
                QC_RESULT_SC = "",
                LOT = "N/A",
                KEY_LOT = "N/A",
                LOC = item.LOC,
                LPN_ID = item.LPN_ID,
                CASE_ID = item.CASE_ID,
                QCD_UDF1 = item.EXTERNAL_RECEIPT_ID,
                QCD_UDF2 = item?.EXTERNAL_LINE_ID != null ? item?.EXTERNAL_LINE_ID.ToString() : null,
                QCD_UDF3 = item.PO_ID,
                QCD_UDF4 = item?.PO_LINE_ID != null ? item?.PO_LINE_ID.ToString() : null,
                EXTERNAL_LOT = item.EXTERNAL_LOT,
                PRODUCE_DATE = item.PRODUCE_DATE,
                EXPIRE_DATE = item.EXPIRE_DATE,
                SKU_PROPERTY = item.SKU_PROPERTY,
                RECEIPT_DATE = item.RECEIPT_DATE,
                VENDOR_ID = item.VENDOR_ID,
                VOLUME = item.VOLUME,
                GROSS_WGT = item.GROSS_WGT,
                NET_WGT = item.NET_WGT,
                UNIT_PRICE = item.UNIT_PRICE,
            };

            // The same fill, null-conversion and quantity-check steps used for the QC header are
            // applied to each detail before it is returned.
            AutoFillModelData(detail);
            detail.ConvertNULL<qc_detail>();
            detail.CheckQty<qc_detail>();
            return detail;
        }

        #endregion
    }
}
