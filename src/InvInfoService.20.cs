/*
 * Moves a set of inventory serials into a new lot and runs a few serial and transfer helpers.
 * InvSerialTransferMove finds the stock rows the serials sit in and builds one serial-type
 * transfer from them. It has InvTransferServiceNew create and confirm that transfer, then reads
 * that service's ProcessData to get the transfer id and target lots. BuildSerialDetail turns the
 * serials into transfer lines, and each serial is rewritten to its new lot, all inside one
 * database transaction. The other members are a serial ledger lookup that reports only open
 * serials, a future-receipt-date check, a distinct SKU count for an adjustment and a
 * warehouse-scoped pick-task lock.
 */
using SCM.WMS7.DTO.Enum;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query.Inv;
using SCM.WMS7.Model.Common.Const;
using Quantum.Framework.Core.NetCore.Utils;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Cloud;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 序列号移库

        /// <summary>
        /// Builds and confirms one transfer for the given serial GUIDs. serialId must resolve to at
        /// least one serial, or First throws. The owner and lot template come from the first serial
        /// and SKU. All serials must share one KEY_LOT, or a BusinessException is raised.
        /// </summary>
        public void  InvSerialTransferMove(List<string> serialId, LotAttributeDTO lotAttrDTO)
        {
            // Each serial is one unit, so a detail's quantity is the number of serials it covers.
            var singleQty = 1;
            var serialList = _repo.GetByIDsAsync<inv_serial>(c => c.SERIAL_GUID, serialId).Result;
            var ownerId = serialList.First().OWNER_ID;
            var invmove = new InvTransferEditDTO
            {
                TRANSFER_TYPE_SC = "Serial",
                TRANSFER_MODE_SC = "OrderTransfer",
                ORDER_FROM_SC = "FromManual",
                TRANSFER_REASON_SC = "Normal",
                OWNER_ID = ownerId,
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };
            var skuIds = serialList.Select(c => c.SKU_ID).Distinct().ToList();
            var skus = _repo.GetByQuery<sku>(c=>c.OWNER_ID==ownerId&&skuIds.Contains(c.SKU_ID));
            var templateIds = skus.Select(c => c.LOT_TEMPLATE_ID).Distinct().ToList();
            // Only the first template id among the SKUs is used, and only its active, mandatory
            // fields are copied to the target.
            var YtemplateDatas = _repo.GetByQuery<lot_template_detail>(c => c.LOT_TEMPLATE_ID == templateIds.First()&&c.IS_ACTIVE=="Y"&&c.LOT_ATTR_MANDATORY_KEY=="Y");
            if(serialList.GroupBy(c=>c.KEY_LOT).Count()>1)
                throw new BusinessException("请选择相同关键批次号序列号进行转移");

            List<vinv_lot_loc_lpn_case> invDatas = new List<vinv_lot_loc_lpn_case>();
            var KEY_LOT = serialList.First().KEY_LOT;
           // Candidate source rows are those with positive stock in the serials' shared key lot.
           var invData = _repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(c=>c.INV_QTY>0&&c.KEY_LOT==KEY_LOT,true);
           var caseIds = serialList.Select(c => c.CASE_ID).Distinct().ToList();
           var lpnIds= serialList.Select(c => c.LPN_ID).Distinct().ToList();
           var locs= serialList.Select(c => c.LOC).Distinct().ToList();
           var nextQuery = true;
           // Narrowing falls through by precision. Rows on the serials' cases are used if any
           // match; otherwise rows on their LPNs, then on their locations, and otherwise every row
           // of the key lot. If even one serial's case matches, only case rows are kept, so a
           // serial stored elsewhere must then find its SKU among those rows.
           if (invData.Any(c => caseIds.Contains(c.CASE_ID)))
           {
               invDatas = invData.Where(c => caseIds.Contains(c.CASE_ID)).ToList();
               nextQuery = false;
           }
           else if(invData.Any(c => lpnIds.Contains(c.LPN_ID)&& nextQuery))
           {
               invDatas = invData.Where(c => lpnIds.Contains(c.LPN_ID)).ToList();
               nextQuery = false;
           }
           else if(invData.Any(c => locs.Contains(c.LOC)&& nextQuery))
           {
               invDatas = invData.Where(c => locs.Contains(c.LOC)).ToList();
               nextQuery = false;
           }
           else
           {
               invDatas = invData.ToList();
           }
           if (invDatas.Count == 0)
            {
                throw new BusinessException("未查找到库存信息");
            }
            var yTemplateDatas = WmsAutoMapper.Mapper.Map<List<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(YtemplateDatas);

            var listInvtransferDetail = new List<InvTransferDetailEditDTO>();
            var serialSourceRows = new Dictionary<inv_serial, vinv_lot_loc_lpn_case>();
            foreach (var _serial in serialList)
            {
                // A row with the serial's own LOT and SKU is preferred. Otherwise any row of that
                // SKU with stock left is used, and if none exists a shortage error names the SKU.
                var invDataDetail = invDatas.FirstOrDefault(c => c.INV_QTY > 0&&c.LOT==_serial.LOT&&c.SKU_ID == _serial.SKU_ID);
                if (invDataDetail == null)
                {
                    invDataDetail = invDatas.FirstOrDefault(c => c.INV_QTY > 0 && c.SKU_ID == _serial.SKU_ID);
                    if (invDataDetail == null)
                    {
                        throw new BusinessException($"货品{_serial.SKU_ID}库存不足");
                    }
                }
                InvTransferDetailEditDTO t = new InvTransferDetailEditDTO();
                // The three Extend calls, plain and with the FROM_ and TO_ prefixes, fill the
                // detail from the chosen stock row, so source and target start alike before the
                // lot attributes below change the target.
                t.Extend(invDataDetail);
                t.Extend(invDataDetail, "FROM_");
                t.Extend(invDataDetail, "TO_");
                t.EA_UOM_ID = invDataDetail.UOM_ID;
                t.TRANSFER_QTY = singleQty;
                t.TRANSFER_ALLOCATED_QTY = 0;
                t.TRANSFER_CONFIRM_QTY = 0;
                t.TRANSFER_STATUS_SC = 10;
                // For each mandatory field with a non-empty value in lotAttrDTO, the TO_ field is
                // set. PRODUCE_DATE and EXPIRE_DATE go through DateTime.Parse, which throws on
                // text it cannot read.
                foreach (var p in yTemplateDatas)
                {
                    var invValue = CommonMethod.GetValue<LotAttributeDTO>(lotAttrDTO,p.LOT_ATTR_FIELD);
                    if (!string.IsNullOrEmpty(invValue))
                    {
                        if (p.LOT_ATTR_FIELD == "PRODUCE_DATE" || p.LOT_ATTR_FIELD == "EXPIRE_DATE")
                        {
                            CommonMethod.SetValue(t, "TO_"+p.LOT_ATTR_FIELD, DateTime.Parse(invValue));
                        }
                        else
                        {
                            CommonMethod.SetValue(t, "TO_" + p.LOT_ATTR_FIELD, invValue);
                        }
                    }
                }
                listInvtransferDetail.Add(t);
                // The source row is kept per serial for the LOT lookup after confirmation. The
                // in-memory INV_QTY is lowered so later serials move on once a row runs out. For
                // example, a row with 2 units serves two serials, and a third of the same SKU
                // takes another row or fails.
                serialSourceRows[_serial] = invDataDetail;
                invDataDetail.INV_QTY -= 1;
            
            }

            // Details are merged per source location, lot, LPN and case. The first detail of each
            // group carries the group's count, so three serials from one case and lot become a
            // single detail with TRANSFER_QTY 3.
            var fromGroupData = listInvtransferDetail.GroupBy(c => new {c.FROM_LOC, c.FROM_LOT, c.FROM_LPN_ID, c.FROM_CASE_ID});

            foreach (var u in fromGroupData)
            {
                var item = u.First();
                item.TRANSFER_QTY = u.Count();
                invmove.InvTransferDetails.Add(item);
            }
          

            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
              
                    var invTransferServiceNew = pubunity.Resolve<InvTransferServiceNew>();

                    // ProcessData is read only after CreateAndOneClickConfirm. Its first entry
                    // supplies the TRANSFER_ID for every serial line and the TO_KEY_LOT for every
                    // serial.
                    invTransferServiceNew.CreateAndOneClickConfirm(invmove);

                    var data1 = invTransferServiceNew.ProcessData;
                    var invtransferPickDetial = data1.First();
                    var serialDetails = BuildSerialDetail(invtransferPickDetial.TRANSFER_ID, serialList);

                    // One inventory_transfer_serial row is inserted per serial, numbered by
                    // BuildSerialDetail.
                    _repo.BatchInsert(serialDetails.ToArray());

                    foreach (var serial in serialList)
                    {
                        // A serial's new LOT is the TO_LOT of the processed row whose LOT matches
                        // the stock row the serial was taken from. It becomes null when no row matches.
                        serial.LOT = data1.FirstOrDefault(x => x.LOT == serialSourceRows[serial].LOT)?.TO_LOT;
                        serial.KEY_LOT = invtransferPickDetial.TO_KEY_LOT;

                        // The same lot attributes written to the transfer's TO_ fields are written
                        // to the serial's unprefixed fields, so the serial matches its new lot.
                        foreach (var p in yTemplateDatas)
                        {
                            var invValue = CommonMethod.GetValue<LotAttributeDTO>(lotAttrDTO, p.LOT_ATTR_FIELD);
                            if (!string.IsNullOrEmpty(invValue))
                            {
                                if (p.LOT_ATTR_FIELD == "PRODUCE_DATE" || p.LOT_ATTR_FIELD == "EXPIRE_DATE")
                                {
                                    CommonMethod.SetValue(serial, p.LOT_ATTR_FIELD, DateTime.Parse(invValue));
                                }
                                else
                                {
                                    CommonMethod.SetValue(serial, p.LOT_ATTR_FIELD, invValue);
                                }
                            }
                        }
                    }

                    // The unit of work is saved before the database transaction commits, so its
                    // changes fall inside the transaction.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception)
                {
                    // Any failure resets the unit of work and rolls back. A failure during that
                    // cleanup is only logged, and throw then rethrows the first exception with its
                    // stack intact.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }

                    throw;
                }
            }
        }
        #endregion
        #region 构建序列号明细
        /// <summary>
        /// Makes one transfer serial row per inv_serial, copied from it, tied to transferId and
        /// given LINE_ID 1, 2, 3 and so on in list order.
        /// </summary>
        public List<inventory_transfer_serial> BuildSerialDetail(string transferId, List<inv_serial> list)
        {
            var ls = new List<inventory_transfer_serial>();
            var LineId = 1;
            foreach (var item in list)
            {
                var serial = new inventory_transfer_serial();
                serial.Extend(item);
                serial.TRANSFER_ID = transferId;
                serial.LINE_ID = LineId;
                ls.Add(serial);
                LineId++;
            }
            return ls;
        }
        #endregion

        #region 获取序列号账本信息

        /// <summary>
        /// 序列号账本: the owner's serials of the SKU, of the status given (every status when
        /// SERIAL_STATUS is empty)
        /// </summary>
        private List<InvSerialQueryDTO> GetInvSerialAllQuery(InvSerialApiEditDTO serialDto)
        {
            var serials = Resolve<CrudRepository<inv_serial>>().GetByQuery(s => s.OWNER_ID == serialDto.OWNER_ID && s.SKU_ID == serialDto.SKU_ID, true, false);
            if (!string.IsNullOrEmpty(serialDto.SERIAL_STATUS))
            {
                // The status is compared as text, through the enum's ToString, against the
                // requested value.
                serials = serials.Where(s => s.SERIAL_STATUS.ToString() == serialDto.SERIAL_STATUS).ToList();
            }
            return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>(serials);
        }

        /// <summary>
        /// 获取序列号账本信息，序列号必须是开放状态
        /// </summary>
        /// <param name="serialDto">序列号查询实体</param>
        /// <returns>序列号账本信息</returns>
        public ApiResult<List<InvSerialQueryDTO>> GetInvSerialFilterQuery(InvSerialApiEditDTO serialDto)
        {
            // The result starts as a failure with resultCode 99, so every path that only sets msg
            // returns a failure.
            var res = new ApiResult<List<InvSerialQueryDTO>>
            {
                resultCode = 99,
                flag = false
            };
            //查询所有状态
            serialDto.SERIAL_STATUS = "";
            var invSerialQuery = GetInvSerialAllQuery(serialDto);
            if (invSerialQuery.Any())
            {
                // With exactly one serial found, it succeeds only when that serial is Open.
                // Otherwise the message names its actual status.
                if (invSerialQuery.Count == 1)
                {
                    var first = invSerialQuery.First();
                    if (first.SERIAL_STATUS != InvSerialStatus.Open)
                    {
                        res.msg = C.R("序列号" + first.SERIAL_NO + "不是" + InvSerialStatus.Open + "(开放)状态，是" +
                                      first.SERIAL_STATUS + "状态");
                    }
                    else
                    {
                        res.resultCode = 0;
                        res.flag = true;
                        res.data = invSerialQuery;
                    }
                }
                else
                {
                    // With several serials, only the Open ones are returned, and the call fails
                    // when none are Open.
                    var querryWithSerialStatus =
                        invSerialQuery.Where(s => s.SERIAL_STATUS == InvSerialStatus.Open).ToList();
                    if (querryWithSerialStatus.Any())
                    {
                        res.resultCode = 0;
                        res.flag = true;
                        res.data = querryWithSerialStatus;
                    }
                    else
                    {
                        res.msg = C.R("货主" + invSerialQuery.First().OWNER_ID + ",货品" +
                                      invSerialQuery.First().SKU_ID + "没有查询到" + InvSerialStatus.Open + "(开放)状态的序列号");
                    }
                }
            }
            else
            {
                res.msg = C.R("货主" + serialDto.OWNER_ID + ",货品" +
                              serialDto.SKU_ID + "没有查询到符合条件的序列号");
            }

            return res;
        }
        #endregion

      

        #region CG
        /// <summary>
        /// Returns false as soon as any transfer has a RECEIPT_DATE later than the local clock. It
        /// returns true for an empty list or when every date is now or earlier.
        /// </summary>
        public bool GetReceiptDate(List<InvTransferDataQueryDTO> invTransfers)
        {
            foreach (var invTransfer in invTransfers)
            {
                if (invTransfer.RECEIPT_DATE > DateTime.Now)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region 转储报表统计
        public int GetTOTAL_SKU_CLASS_COUNT(string invadj)
        {
            // Counts distinct SKU_IDs across the detail lines of the adjustment with this ADJ_ID,
            // so two lines of one SKU count once.
            return _inv_adj_detailRepository.GetByQuery(a => a.ADJ_ID == invadj).Select(a => a.SKU_ID).Distinct()
                .Count();
        }
        #endregion

        #region 上架
        /// <summary>
        /// Takes the "PickTask" lock limited to the current warehouse id. Lock decides what happens
        /// if the lock is already held, and locker is disposed when the using block ends.
        /// </summary>
        private void CheckWavePickTaskDoing(IWmsWorkContext unity)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask"))
            {
                //仓库Id
                locker.SetWhId(unity.GetWhGid());

                //设置关联条件（是否对wh进行锁定）
                locker.SetRelatedCondition(true);

                locker.Lock();
            }
        }
        #endregion

    }

}
