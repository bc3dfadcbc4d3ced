/*
 * Records one pallet (LPN) against a single ASN receipt line. The request is validated first, then
 * a lock named "Palletized" keyed by the LPN is taken, and the receipt line, its lot attributes
 * and the receipt's process settings are checked. Inside a database transaction it inserts a
 * receipt_detail_lpn row, updates the line status and quantity, and logs the operation. After
 * commit it runs the receipt-level status update, then rebuilds palletized totals from every
 * pallet row on the receipt and returns them as a summary object.
 */
using System;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Query.Out;
using SCM.RoleManage.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Strategy;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api.Receipt;
using Dapper;
using SCM.Contract.WebApi;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.IService;
using FunctionStatusProxyService;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Billing;
using Quantum.QPlatForm.Log.Service;
using SCM.WMS7.DTO.Api.Billing;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Message;
using SCM.WMS7.DTO.Message;
using SCM.Contract.Message.QueueDispatch;
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.Framework.Infrastructure.ObjectPool;
using Quantum.Framework.Core.StandardLib.Serializers;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService: Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IMLILYService
    {
        /// <summary>
        /// 栈板上架
        /// </summary>
        /// <param name="palletizedDTO">栈板上架</param>
        /// <returns>栈板上架成功</returns>
        public object ReceivingCodeDisk(ReceivingPalletizedDTO palletizedDTO)
        {
            #region 前置验证

            // Basic input checks come before the lock, because the lpn is both the lock key and
            // the LPN_ID written later, and a non-positive qty would insert an empty or negative
            // pallet row.
            if (palletizedDTO == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000161"));
            }
            if (string.IsNullOrEmpty(palletizedDTO.lpn))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000162"));
            }
            if (palletizedDTO.qty <= 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000163"));
            }

            #endregion

            #region 上架实体锁

            // The using block spans validation, the write and the summary, so the lock is disposed
            // only after the result object is built. NoWait is the lock condition passed here.
            using (var _lock = QuantumLockManagerProxy.GetQuantumLockManager("Palletized", palletizedDTO.lpn,
                null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id is attached to the lock before Lock() is called.
                _lock.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(_unity));
                _lock.Lock();

                #region 参数验证（条码、数量、ASN、关键信息、过程检查）

                #region 参数验证（物料、收货明细锁LOT）

                //查询ASN收货明细信息
                var receiptDetail = _repo.Get<receipt_detail>(r => palletizedDTO.receiptId == r.RECEIPT_ID &&
                                                                   palletizedDTO.lineId == r.LINE_ID, false);
                if (receiptDetail == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000164"));
                }
                // This only compares the request with the line's expected quantity. Quantities
                // already palletized are added in the transaction below: with 100 expected, qty
                // 120 fails here, while qty 60 with 50 already palletized passes here and fails
                // there.
                if (receiptDetail.EXPECTED_QTY < palletizedDTO.qty)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000165"));
                }
                if (!string.IsNullOrEmpty(palletizedDTO.lpn))
                {
                    // Any inventory record already carrying this LPN rejects the request, so a
                    // barcode in stock cannot be palletized again.
                    var haveLpn = _repo.GetByQuery<vinventory>(v => v.LPN_ID == palletizedDTO.lpn);
                    if (haveLpn.Any())
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000166"));
                    }
                }

                //查询ASN收货LOT属性
                var receiptLot = _repo.Get<receipt_detail_lot>(r => palletizedDTO.receiptId == r.RECEIPT_ID &&
                                                                    palletizedDTO.lineId == r.LINE_ID, false);
                // A line without a lot row fails with the same message as a missing receipt line.
                if (receiptLot == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000164"));
                }
                // The SKU is compared only when the request supplies one; an empty skuId skips the
                // check. The message with both values is logged before it is thrown.
                if (!string.IsNullOrEmpty(palletizedDTO.skuId) && palletizedDTO.skuId != receiptDetail.SKU_ID)
                {
                    string msg = "物料编号不匹配，单据：" + receiptDetail.SKU_ID + "，提交信息：" + palletizedDTO.skuId;
                    LogEx.LogError(msg);
                    throw new BusinessException(msg);
                }
                // LOT_ATTR01 and LOT_ATTR02 follow the same rule: they are checked only when
                // lotDto is present and that attribute is non-empty.
                if (palletizedDTO.lotDto != null && !string.IsNullOrEmpty(palletizedDTO.lotDto.LOT_ATTR01) &&
                         palletizedDTO.lotDto.LOT_ATTR01 != receiptLot.LOT_ATTR01)
                {
                    string msg = "销售单号不匹配，单据：" + receiptLot.LOT_ATTR01 + "，提交信息：" + palletizedDTO.lotDto.LOT_ATTR01;
                    LogEx.LogError(msg);
                    throw new BusinessException(msg);
                }
                if (palletizedDTO.lotDto != null && !string.IsNullOrEmpty(palletizedDTO.lotDto.LOT_ATTR02) &&
                     palletizedDTO.lotDto.LOT_ATTR02 != receiptLot.LOT_ATTR02)
                {
                    string msg = "销售行号不匹配，单据：" + receiptLot.LOT_ATTR02 + "，提交信息：" + palletizedDTO.lotDto.LOT_ATTR02;
                    LogEx.LogError(msg);
                    throw new BusinessException(msg);
                }
                #endregion



                #region 数量、ASN、关键信息、过程检查

                //验证单据是否可做收货栈板上架
                var receiptHeader = _repo.GetByID<receipt>(palletizedDTO.receiptId);
                if (receiptHeader == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000167"));
                }
                var processmodel = _repo.GetByID<receipt_process>(palletizedDTO.receiptId);
                var processList = _repo.GetByQuery<receipt_process_list>(d =>
                    d.RECEIPT_ID == processmodel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized)
                    .FirstOrDefault();
                // The receipt's process settings must have IS_RECEIPT_PALLETIZED set to "Y" for
                // palletizing to be allowed.
                if (!processmodel.IS_RECEIPT_PALLETIZED.Equals("Y"))
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000168"),
                        palletizedDTO.receiptId));
                }

                //检查做单类型为验证模式
                try
                {
                    // Any exception from the receipt-step check is rewrapped with the receipt id
                    // and the original message.
                    _inboundfunction.CheckReceiptStatus(_unity, palletizedDTO.receiptId, ReceiptStep.Palletized,
                        false);
                }
                catch (Exception ex)
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000169"),
                        palletizedDTO.receiptId, ex.Message));
                }

                // A receipt still in New status whose process requires arrival registration cannot
                // be palletized yet.
                int status = receiptHeader.RECEIPT_STATUS_SC;
                if (status.Equals(ReceiptStatus.New) && processmodel.IS_RECEIPT_ARRIVAL.Equals("Y"))
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000170"));
                }
                #endregion

                #endregion

                #region 主业务执行

                string line_id;
                // The explicit transaction holds the pallet insert, the line update and the
                // operation log together.
                var trans = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    #region 收货ASN栈板信息维护

                    // Existing pallet quantity for this line is summed, a null sum (no rows)
                    // counts as 0, and the request is added. With 100 expected and 40 + 30 already
                    // palletized, qty 30 gives 100 and passes, while qty 31 gives 101 and fails.
                    var totalQty = _repo.GetByQuery<receipt_detail_lpn>(r =>
                                        palletizedDTO.receiptId == r.RECEIPT_ID &&
                                        palletizedDTO.lineId == r.RECEIPT_LINE_ID)
                                    .Sum(s => s.PALLETIZED_QTY) ?? 0;
                    totalQty += palletizedDTO.qty;

                    //收货数量 < 单据数量
                    if (totalQty > receiptDetail.EXPECTED_QTY)
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000165"));
                    }
                    //插入收货栈板表
                    var palletmodel = new receipt_detail_lpn();
                    //获取LOT详细信息,然后再获取ASN栈板信息
                    var lotModel = _repo.GetByID<receipt_detail_lot>(palletizedDTO.receiptId, palletizedDTO.lineId);
                    if (lotModel != null)//把收货属性表中的拉到栈板表
                    {
                        palletmodel = lotModel.MapData<receipt_detail_lot, receipt_detail_lpn>(new receipt_detail_lpn());
                    }
                    palletmodel = receiptDetail.MapData<receipt_detail, receipt_detail_lpn>(palletmodel);

                    if (palletizedDTO.lotDto != null)//把前端传的栈板，主要关键属性更新到栈板表
                    {
                        palletmodel.Extend(palletizedDTO.lotDto);
                    }
                    palletmodel.LOC = palletizedDTO.loc;
                    palletmodel.RECEIPT_LINE_ID = receiptDetail.LINE_ID;
                    // "N" marks the pallet as not yet received.
                    palletmodel.IS_RECEIVED = "N";//是否已收货
                    palletmodel.LPN_ID = palletizedDTO.lpn;//容器编号 码盘的时候把条码传了进来
                    // LINE_ID is a newly generated number for the pallet row, while
                    // RECEIPT_LINE_ID links it back to the receipt line.
                    palletmodel.LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN");//行编号
                    palletmodel.PALLETIZED_QTY = palletizedDTO.qty;

                    AutoFillModelData(palletmodel);
                    _repo.Insert(palletmodel);
                    // The generated pallet line id is kept to be returned as LpnId.
                    line_id = palletmodel.LINE_ID;
                    #endregion

                    #region 修改收货单状态

                    // & 修改收货明细状态
                    if (receiptDetail.EXPECTED_QTY > totalQty)
                    {
                        receiptDetail.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                    }
                    else
                    {
                        receiptDetail.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;//全部栈板上架
                    }

                    // The SQL helper is resolved by the warehouse database type in upper case.
                    // Unless exactly one row is updated, it throws inside the try, which rolls
                    // everything back.
                    if (_unity.Resolve<IOutboundSql>(_whModel.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptDetail, palletizedDTO.qty) != 1)
                        throw new BusinessException(C.R("CustomsDeclaration_000171"));

                    // The operation record is written inside the same transaction as the pallet
                    // row.
                    _incommonmethod.ReceiptOperation(receiptHeader.RECEIPT_ID,
                        C.R("Processor_BillingVoucher_000011"), C.R("Processor_DetailProcessor_000001"), C.R("CustomsDeclaration_000172"),
                        _unity, _unitofWork);

                    // The unit of work is committed before the database transaction, so its
                    // pending changes are flushed while the transaction is still open.
                    _unitofWork.Commit(true);
                    trans.Commit();
                    #endregion

                }
                catch (Exception ex)
                {
                    // Every failure, including the business checks above, is rolled back and
                    // rethrown as a single wrapped message.
                    trans.Rollback();
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000173"), ex.Message));
                }
                finally
                {
                    // The transaction is disposed on both the success path and the failure path.
                    trans.Dispose();
                }

                #endregion

                #region 后置逻辑

                // This runs after commit and outside the transaction, so its work is not undone if
                // it fails, and the pallet insert stays.
                _incommonmethod.UpdateReceiptStatusAsync(receiptHeader.RECEIPT_ID,
                    ReceiptStep.Palletized, _whModel, false);
                #endregion

                #region 返回操作结果

                // The receipt is reloaded so the status read below reflects the update just made
                // rather than a cached copy.
                var receipt = _repo.Get<receipt>(r => palletizedDTO.receiptId == r.RECEIPT_ID, false);
                _repo.Reload(receipt);

                //获取单据详情 
                var receiptDetailList = _repo.GetByQuery<receipt_detail>(r => palletizedDTO.receiptId == r.RECEIPT_ID, true);

                // Each line's PALLETIZED_QTY is recomputed from its pallet rows, replacing the
                // value loaded with the line.
                receiptDetailList.ForEach(b => b.PALLETIZED_QTY =
                    _repo.GetByQuery<receipt_detail_lpn>(r => r.RECEIPT_ID == b.RECEIPT_ID &&
                                                              r.RECEIPT_LINE_ID == b.LINE_ID)
                        .Sum(r => r.PALLETIZED_QTY));

                var tb = receiptDetailList.FirstOrDefault(r => r.LINE_ID == palletizedDTO.lineId);
                var isReceiptPalletized = receipt.RECEIPT_STATUS_SC == ReceiptStatus.Palletized;    //ASN
                var isReceiptLinePalletized = tb.RECEIPT_STATUS_SC == ReceiptStatus.Palletized;  //ASN收货明细
                var palletizedQty = tb.PALLETIZED_QTY;                 //ASN收货明细上架数量
                // This is the quantity still to palletize on this line, for example 100 expected
                // minus 70 palletized leaves 30.
                var lineNeedPalletizedQty = tb.EXPECTED_QTY - tb.PALLETIZED_QTY;// 该物料未上架的数量
                // Lines without pallet rows count as 0 in the receipt-wide total.
                var sumPalletizedQty = receiptDetailList.Sum(r => r.PALLETIZED_QTY ?? 0); // 总上架的数量
                var totalExpectedQty = receipt.TOTAL_EXPECTED_QTY;
                var LpnId = line_id;
                // LpnId carries the generated pallet line id, not the submitted lpn barcode.
                return new { isReceiptPalletized, isReceiptLinePalletized, palletizedQty , 
                    lineNeedPalletizedQty, sumPalletizedQty , totalExpectedQty , LpnId };
                #endregion
            }

            #endregion
        }

    }
}
