/*
 * Confirms an inventory transfer and turns the confirmed stock into a move order, and also holds
 * the order checks and the scan-shipping entry points of this service.
 * SetTransferConfirmAndCreateMoveParam stores the request in instance fields and clears the
 * per-run state. TransferConfirmAndCreateMove then loads the transfer header, its matching lines
 * and their open pick details, and splits the requested quantity across those pick details. It
 * checks the scanned serials, builds the move header and detail DTOs, and in one database
 * transaction confirms the picks, inserts the serial records and processes the move. The steps
 * pass data only through shared fields, so each one depends on the fields the steps before it have
 * filled.
 */
using AutoMapper;
using Quantum.Applications;
using SCM.Contract;
using SCM.Contract.Common.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.DTO;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Common.Const;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.IDAL;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.AutoMapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.Service.Push.DataSync;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 订单服务
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region CheckOrderExist 检查出库订单是否存在
        
        /// <summary>
        /// 检查出库订单是否存在
        /// </summary>
        private void CheckOrderExist()
        {
            // _order and _orderId must already be loaded; the other order checks read _order, so
            // this check has to run before them.
            if (_order == null)
            {
                throw new BusinessException(C.R("出库订单[" + _orderId + "]不存在"));
            }
        }
        #endregion

        #region CheckRequestShipDate 检查发货日期
        /// <summary>
        /// 检查发货日期
        /// </summary>
        private void CheckRequestShipDate()
        {
            // The check applies only when a request ship date is set, is not DateTime.MinValue,
            // and setting SYS-10044 is switched on for the order's owner.
            if (_order.REQUEST_SHIP_DATE != null && (_order.REQUEST_SHIP_DATE != DateTime.MinValue)
                && CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10044", _order.OWNER_ID))
            {
                // Only the date parts are compared, so shipping on the requested day still passes:
                // a request date of day 10 allows shipping up to day 10 and rejects it from day
                // 11.
                if (DateTime.Now.Date > _order.REQUEST_SHIP_DATE.Value.Date)
                {
                    throw new BusinessException(C.R("当前日期大于[要求发货日期] 不允许发货"));
                }
            }
        }
        #endregion

        #region CheckOrderDetail 检查订单数量,数量相等才允许发货
        /// <summary>
        ///  检查订单数量,数量相等才允许发货
        /// </summary>
        private void CheckOrderDetail(List<shipping_order_detail> details)
        {
            // 1.检查订单明细是否为空
            if (!details.Any())
            {
                // An empty detail list is rejected before the quantity rule, which would otherwise
                // pass with a count of 0 against a sum of 0.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("出库订单" + _orderId + ",明细不存在"));
            }

            // 2.明细行数须等于订单数量之和
            if (!(details.Count == details.Sum(n => n.ORDER_QTY)))
            {
                // The number of detail rows must equal the total ORDER_QTY, so in effect each row
                // stands for one unit. For example, three rows of quantity 1 (sum 3) pass, while
                // two rows of quantities 1 and 2 (count 2, sum 3) throw.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("出库订单" + _orderId + ",明细不满足指定序列号发货"));
            }
        }
        #endregion

        #region SetInvTransfer 获取转移单对象

        /// <summary>
        /// 获取转移单对象
        /// </summary>
        private void SetInvTransfer()
        {
            // _invtransferModel may be null here; CheckInvTransferExist turns that into a business
            // error before any later step dereferences it.
            _invtransferModel = _repo.GetByID<inv_transfer>(_transactionId);
        }
        #endregion

        #region SetInvMove 获取库存转移移动对象
        /// <summary>
        /// 获取库存转移移动对象
        /// </summary>
        private void SetInvMove()
        {
            // Looks for a move already linked to this transfer through EXTERNAL_MOVE_ID2; a null
            // result makes BuildInvMoveEditDto start a new move instead of editing this one.
            _invMoveModel = _repo.Get<inv_move>(n => n.EXTERNAL_MOVE_ID2 == _transactionId);
        }
        #endregion

        #region SetInvTransferPickDetail 获取库存转移单拣货明细
        /// <summary>
        ///  获取库存转移单拣货明细
        /// </summary>
        private void SetInvTransferPickDetail()
        {
            // Restricts the pick details to the transfer lines that matched the SKU, source
            // location and both SKU properties.
            var lineIds = _invTransferDetail.Select(n => n.LINE_ID);
            // Only pick details in these four statuses can still be confirmed; pick details in any
            // other status are left out.
            var canPickConfirmStatus = new List<int>
            {
                InvTransferStatus.Allocated,
                InvTransferStatus.PartConfirmed,
                InvTransferStatus.PartAllocated
                ,InvTransferStatus.New
            };
            // The rows keep the order the repository returns them in, and that order decides which
            // pick details absorb the quantity first in BuildInvTransferPickDetailQueryDTO.
            var model = _repo.GetQueryableByQuery<inv_transfer_pick_detail>(
                    n => n.TRANSFER_ID == _transactionId && lineIds.Contains(n.LINE_ID)
                    && canPickConfirmStatus.Contains(n.TRANSFER_STATUS_SC))
                .ToList();
            _transferPickDetails = model;
        }
        #endregion

        #region BuildInvMoveEditDto 生成库存移动EditDto
        /// <summary>
        /// 生成库存移动EditDto
        /// </summary>
        private void BuildInvMoveEditDto()
        {
            if (_invMoveModel == null)
            {
                // A new move takes the transfer's external id and the transfer id as its two
                // external keys, and uses the transfer's SKU_OWNER_ID for both owner fields.
                _moveEdit = new DTO.Edit.InvMoveEditDTO()
                {
                    EXTERNAL_MOVE_ID = _invtransferModel.EXTERNAL_TRANSFER_ID,
                    EXTERNAL_MOVE_ID2 = _transactionId,
                    OWNER_ID = _invtransferModel.SKU_OWNER_ID,
                    SKU_OWNER_ID = _invtransferModel.SKU_OWNER_ID,
                    MOVE_MODE_SC = "OrderMove",
                };
            }
            else
            {
                _moveEdit = new DTO.Edit.InvMoveEditDTO();
                // An existing move is copied into the edit DTO, so processing updates that move
                // rather than creating a second one.
                WmsAutoMapper.Mapper.Map(_invMoveModel, _moveEdit);
            }
        }
        #endregion

        #region BuildInvMoveDetailEditDto 生成库存移动明细EditDto
        /// <summary>
        /// 生成库存移动明细EditDto
        /// </summary>
        private void BuildInvMoveDetailEditDto()
        {
            // Builds one move detail for every pick query entry, grouped so each group shares one
            // transfer line.
            _moveDetails = new List<DTO.Edit.InvMoveDetailEditDTO>();
            foreach (var line in _pickQuery.GroupBy(n => n.LINE_ID))
            {
                // First throws if no transfer line matches, but the pick details were filtered by
                // the LINE_IDs of _invTransferDetail, so each group key has a line.
                inv_transfer_detail transferLine = _invTransferDetail.First(n => n.LINE_ID == line.Key);

                foreach (var item in line) //同一转移明细行的PICK DETAIL
                {
                    DTO.Edit.InvMoveDetailEditDTO moveDetail = new DTO.Edit.InvMoveDetailEditDTO();
                    WmsAutoMapper.Mapper.Map(transferLine, moveDetail);
                    // The moved quantity comes from the pick entry, which
                    // BuildInvTransferPickDetailQueryDTO may have trimmed below the pick detail's
                    // own quantity.
                    moveDetail.MOVE_QTY = item.TRANSFER_QTY;
                    moveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                    // Records the transfer line id with no decimals, so 12.0 becomes "12"; a null
                    // LINE_ID gives null.
                    moveDetail.MOVED_UDF1 = line.Key?.ToString("F0");
                    // Location, LPN and case come from the transfer's FROM_ side, while the SKU
                    // property, lot, lot attributes and dates come from its TO_ side.
                    moveDetail.SKU_PROPERTY = transferLine.TO_SKU_PROPERTY;
                    moveDetail.LOC = transferLine.FROM_LOC;
                    moveDetail.LPN_ID = transferLine.FROM_LPN_ID;
                    moveDetail.CASE_ID = transferLine.FROM_CASE_ID;
                    moveDetail.LOT = transferLine.TO_LOT;
                    moveDetail.KEY_LOT = transferLine.TO_KEY_LOT;
                    moveDetail.LOT_ATTR01 = transferLine.TO_LOT_ATTR01;
                    moveDetail.LOT_ATTR02 = transferLine.TO_LOT_ATTR02;
                    moveDetail.LOT_ATTR03 = transferLine.TO_LOT_ATTR03;
                    moveDetail.LOT_ATTR04 = transferLine.TO_LOT_ATTR04;
                    moveDetail.LOT_ATTR05 = transferLine.TO_LOT_ATTR05;
                    moveDetail.LOT_ATTR06 = transferLine.TO_LOT_ATTR06;
                    moveDetail.LOT_ATTR07 = transferLine.TO_LOT_ATTR07;
                    moveDetail.LOT_ATTR08 = transferLine.TO_LOT_ATTR08;
                    moveDetail.LOT_ATTR09 = transferLine.TO_LOT_ATTR09;
                    moveDetail.LOT_ATTR10 = transferLine.TO_LOT_ATTR10;
                    moveDetail.LOT_ATTR11 = transferLine.TO_LOT_ATTR11;
                    moveDetail.LOT_ATTR12 = transferLine.TO_LOT_ATTR12;
                    moveDetail.LOT_ATTR13 = transferLine.TO_LOT_ATTR13;
                    moveDetail.LOT_ATTR14 = transferLine.TO_LOT_ATTR14;
                    moveDetail.LOT_ATTR15 = transferLine.TO_LOT_ATTR15;
                    moveDetail.EXPIRE_DATE = transferLine.TO_EXPIRE_DATE;
                    moveDetail.EXTERNAL_LOT = transferLine.TO_EXTERNAL_LOT;
                    moveDetail.PRODUCE_DATE = transferLine.TO_PRODUCE_DATE;
                    // Clears the line id that the mapper copied from the transfer line, so it is
                    // not kept as the move detail's own line id.
                    moveDetail.LINE_ID = 0;
                    // Every detail moves to the single target location given in the parameters.
                    moveDetail.TO_LOC = _toLoc;
                    _moveDetails.Add(moveDetail);
                }
            }
        }
        #endregion

        #region BuildInvTransferPickDetailQueryDTO 生成库存转移拣货明细queryDTO
        /// <summary>
        /// 生成库存转移拣货明细queryDTO
        /// </summary>
        private void BuildInvTransferPickDetailQueryDTO()
        {
            // Spreads _transferQty greedily over the pick details in query order and stops as soon
            // as nothing is left.
            _pickQuery = new List<DTO.Query.InvTransferPickDetailQueryDTO>();
            foreach (inv_transfer_pick_detail model in _transferPickDetails)
            {
                var pickQueryModel = WmsAutoMapper.Mapper.Map(model, new InvTransferPickDetailQueryDTO());

                pickQueryModel.TO_LOC = _toLoc;
                // With _transferQty 5 and pick details of 3 and 4: the first entry keeps 3 and
                // leaves 2; the second is trimmed to 2 and the loop stops. If the request is
                // larger than all pick details together, every entry is taken in full and some
                // quantity remains. A request of 0 yields one entry trimmed to 0.
                if (_transferQty > pickQueryModel.TRANSFER_QTY)
                {
                    // The full pick detail is taken, and the remaining quantity is reduced by it
                    // before the loop moves on.
                    _transferQty = CommonMethod.GetDecReduce(_transferQty, pickQueryModel.TRANSFER_QTY);
                }
                else
                {
                    pickQueryModel.TRANSFER_QTY = _transferQty;
                    _transferQty = 0;
                }
                _pickQuery.Add(pickQueryModel);
                if (_transferQty == 0)
                    break;
            }
        }
        #endregion

        #region CheckInvTransferDetailExist 检查转移单明细是否存在
        /// <summary>
        /// 检查转移单明细是否存在
        /// </summary>
        private void CheckInvTransferDetailExist()
        {
            // The message repeats every filter value used to load the lines, so the caller can see
            // which combination found nothing.
            if (!_invTransferDetail.Any())
            {
                throw new BusinessException("库存转移单" + _transactionId + ",货位"
                    + _fromLoc + ",货品" + _skuId + ",来源货品属性" + _fromSkuProperty
                    + ",目标货品属性" + _toSkuProperty + ",明细数据不存在或已删除");
            }
        }
        #endregion

        #region CheckTransferQty 检查数量
        /// <summary>
        /// 检查数量
        /// </summary>
        private void CheckTransferQty()
        {
            // The requested quantity may not exceed the allocated quantity summed over all matched
            // lines: allocations of 2 and 3 allow up to 5, and 6 throws.
            var moveConfirmQty = _transferQty;
            var moveActualQty = _invTransferDetail.Sum(n => n.TRANSFER_ALLOCATED_QTY);
            if (moveConfirmQty > moveActualQty)
            {
                throw new BusinessException(string.Format("转移数量{0},不能大于分配数量", _transferQty));
            }
        }
        #endregion

        #region CheckInvTransferExist 检查转移单主表是否存在
        /// <summary>
        /// 检查转移单主表是否存在
        /// </summary>
        private void CheckInvTransferExist()
        {
            // Must run right after SetInvTransfer, because the later steps read _invtransferModel
            // without checking it for null.
            if (_invtransferModel == null)
            {
                throw new BusinessException("库存转移单" + _transactionId + ",数据不存在或已删除");
            }
        }

        #endregion

        #region ResetTransferConfirmAndCreateMove 重置临时变量
        /// <summary>
        /// 重置临时变量
        /// </summary>
        private void ResetTransferConfirmAndCreateMove()
        {
            // Clears the results of a previous call so that none of them leak into the next one.
            // _invTransferSerial and _createInvMoveOperation are not cleared here, so an operation
            // assigned once is reused by later calls.
            _invtransferModel = null;
            _invTransferDetail = null;
            _transferPickDetails = null;
            _pickQuery = null;
            _moveDetails = null;
            _invMoveModel = null;
            _moveEdit = null;
            _addInvTransferSerials = null;
            _addInvSerials = null;
        }
        #endregion

        #region SetTransferConfirmAndCreateMoveParam 设置参数值
        /// <summary>
        /// 设置参数值
        /// </summary>
        public void SetTransferConfirmAndCreateMoveParam(string transactionId, string skuId, string fromLoc, string toLoc,
            decimal transferQty, string fromSkuProperty, string toSkuProperty, SerialNOQueryDTO SerialNoQueryDto = null, string serialNo = null)
        {
            // Must be called before TransferConfirmAndCreateMove, which reads only these fields
            // and takes no arguments.
            _transactionId = transactionId;
            _fromLoc = fromLoc;
            _toLoc = toLoc;
            _skuId = skuId;
            _transferQty = transferQty;
            _fromSkuProperty = fromSkuProperty;
            _toSkuProperty = toSkuProperty;
            _serialNo = serialNo;
            _serialNoQueryDto = SerialNoQueryDto;
            // Resetting last means this call's parameters are kept while the loaded data from
            // earlier runs is dropped.
            ResetTransferConfirmAndCreateMove();
        }
        #endregion

        #region TransferConfirmAndCreateMove 转移确认并生成移动单
        /// <summary>
        /// Confirms _transferQty of the transfer's lines for the SKU, source location and the two
        /// SKU properties set by SetTransferConfirmAndCreateMoveParam, records the scanned serials,
        /// and moves the transferred stock to _toLoc with a confirmed move order, in one
        /// transaction.
        /// </summary>
        public InvTransferQueryDTO TransferConfirmAndCreateMove()
        {
            // Every load, check and DTO build runs before the transaction opens, so a failure in
            // these steps writes nothing.
            SetInvTransfer();
            CheckInvTransferExist();
            _invTransferDetail = _repo.GetByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == _transactionId && n.FROM_LOC == _fromLoc
                && n.SKU_ID == _skuId && n.FROM_SKU_PROPERTY == _fromSkuProperty && n.TO_SKU_PROPERTY == _toSkuProperty);
            CheckInvTransferDetailExist();
            CheckTransferQty();
            SetInvTransferPickDetail();
            BuildInvTransferPickDetailQueryDTO();
            // Loads the transfer's existing serials; CheckSerialNo and BuildInvTransferSerial both
            // read them, so this must come before both.
            setInvTransferSerial();
            CheckSerialNo();
            SetInvMove();
            BuildInvMoveEditDto();
            BuildInvMoveDetailEditDto();
            // When no operation was assigned, the move order is created directly in Confirmed
            // status.
            _createInvMoveOperation = _createInvMoveOperation ?? new DTO.Api.CreateInvMoveOperation
            {
                IsCreateMoveOrder = true,
                MoveOrderStatus = InvMoveStatus.Confirmed
            };
            var invTransferService = _unity.Resolve<SCM.WMS7.Service.Inv.InvTransferService>();
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The confirming service receives the already loaded transfer header and then
                    // confirms the trimmed pick entries.
                    invTransferService.SetData(_invtransferModel, 0);
                    var syncResults = invTransferService.ManualConfirm(_pickQuery);
                    // If any sync result has IS_OK "N", the whole run is aborted; its distinct
                    // error messages are joined with commas into one exception.
                    if (syncResults.Any(n => n.IS_OK == "N"))
                        throw new BusinessException(string.Join(",", syncResults.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct().ToList()));
                    // The serial records are built only after the confirm succeeds, and
                    // BuildInvSerial needs the list that BuildInvTransferSerial produces.
                    BuildInvTransferSerial();
                    BuildInvSerial();
                    if (_addInvTransferSerials != null && _addInvTransferSerials.Any())
                        _repo.BatchInsert(_addInvTransferSerials.ToArray());
                    if (_addInvSerials != null && _addInvSerials.Any())
                        _repo.BatchInsert(_addInvSerials.ToArray());
                    ProcessInvMove();
                    // The unit of work is committed first and then the explicit database
                    // transaction, so both sets of writes land together.
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception)
                {
                    // Any exception rolls back both the unit of work and the transaction, then is
                    // rethrown unchanged to the caller.
                    Rollback(_unitofWork, transaction);
                    throw;
                }
            }
            // Reads the header again after the commit, so the caller sees the transfer as it now
            // stands.
            return WmsAutoMapper.Mapper.Map(_repo.GetByID<inv_transfer>(_transactionId), new InvTransferQueryDTO());
        }
        #endregion

        #region  CheckSerialNo 检查序列号是否存在
        /// <summary>
        ///  检查序列号是否存在
        /// </summary>
        private void CheckSerialNo()
        {
            // Without a serial DTO there are no serials to check, and both serial-building steps
            // skip as well.
            if (_serialNoQueryDto == null)
            {
                return;
            }

            var serialNos = _serialNoQueryDto.SerialList.Select(n => n.SERIAL_NO);
            // A serial counts as a duplicate only if this transfer already holds it for the same
            // SKU; serials recorded under other SKUs of the transfer do not collide.
            if (_invTransferSerial.Any(n => serialNos.Contains(n.SERIAL_NO) && n.SKU_ID == _skuId))
            {
                string serials = string.Join(",", _invTransferSerial.Where(n => serialNos.Contains(n.SERIAL_NO) && n.SKU_ID == _skuId)
                    .Select(n => n.SERIAL_NO).ToList());
                throw new BusinessException("货主[" + _invtransferModel.OWNER_ID + "],货品[" + _skuId + "]" + ",序列号" + serials + ",已经存在");
            }
        }
        #endregion

        #region BuildInvTransferSerial 生成库存移动序列号
        /// <summary>
        /// 生成库存移动序列号
        /// </summary>
        private void BuildInvTransferSerial()
        {
            if (_serialNoQueryDto == null)
            {
                return;
            }
            _addInvTransferSerials = new List<inventory_transfer_serial>();
            inventory_transfer_serial transferSerial;
            // New line ids continue after the highest line id of any serial already on the
            // transfer: with an existing maximum of 7, the new ones become 8, 9 and so on.
            decimal maxLineId = _invTransferSerial.Count > 0 ? _invTransferSerial.Max(m => m.LINE_ID) : 0;

            decimal remainderNumber = 0;
            foreach (var pickDetail in _transferPickDetails)
            {
                // The room left on a pick detail is its full TRANSFER_QTY minus the pack
                // quantities already recorded for that line. This uses _transferPickDetails, not
                // the trimmed amounts in _pickQuery.
                remainderNumber = pickDetail.TRANSFER_QTY.GetValueOrDefault() - _invTransferSerial.Where(n => n.TRANSFER_ID == pickDetail.TRANSFER_ID && n.ORDER_LINE_ID == pickDetail.LINE_ID).Sum(n => n.PACK_QTY).GetValueOrDefault();
                if (remainderNumber == 0)
                    continue;
                // The filter is applied again for every pick detail; because used serials get
                // PACK_QTY 0, each scanned serial is assigned at most once.
                foreach (var serial in _serialNoQueryDto.SerialList.Where(n => n.PACK_QTY > 0).ToList())
                {
                    // A serial that does not fit is skipped and may still fit a later pick detail.
                    // With 2 left and pack quantities 1, 3 and 1, the first and third serials are
                    // taken and the second is not.
                    if (remainderNumber < serial.PACK_QTY)
                    {
                        continue;
                    }
                    transferSerial = new inventory_transfer_serial();
                    transferSerial.Extend(pickDetail);
                    transferSerial.SKU_PROPERTY = _toSkuProperty;
                    transferSerial.LOC = _toLoc;
                    transferSerial.SERIAL_FROM = _serialNo;
                    transferSerial.SERIAL_NO = serial.SERIAL_NO;
                    transferSerial.SERIAL_STATUS = InvSerialStatus.New;
                    transferSerial.PACK_QTY = serial.PACK_QTY;
                    // Only serials whose SERIAL_TYPE is not "0" carry their own external lot,
                    // expiry date and QR code onto the record.
                    if (serial.SERIAL_TYPE != "0")
                    {
                        transferSerial.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                        transferSerial.EXPIRE_DATE = serial.EXPIRE_DATE;
                        transferSerial.SERIAL_QR_CODE = serial.SERIAL_QR_CODE;
                        transferSerial.SKU_PROPERTY = _toSkuProperty;
                    }

                    transferSerial.LINE_ID = ++maxLineId;
                    remainderNumber = CommonMethod.GetDecReduce(remainderNumber, serial.PACK_QTY);
                    // Changes the caller's SerialList entry in place, which marks the serial as
                    // used for the remaining pick details.
                    serial.PACK_QTY = 0;
                    AutoFillModelData(transferSerial);
                    _addInvTransferSerials.Add(transferSerial);
                }

            }
        }
        #endregion

        #region BuildInvSerial 生成库存序列号
        /// <summary>
        /// 生成库存序列号
        /// </summary>
        private void BuildInvSerial()
        {
            if (_serialNoQueryDto == null)
            {
                return;
            }
            // This list is not null here, because BuildInvTransferSerial returns early under the
            // same condition and otherwise creates it.
            var serailNos = _addInvTransferSerials.Select(n => n.SERIAL_NO);
            var ownerId = _invtransferModel.OWNER_ID;
            // The serials are loaded with tracking, so the SKU_PROPERTY change in the else branch
            // goes through the data context when the run commits.
            var serialList = _repo.GetByQuery<inv_serial>(n => n.OWNER_ID == ownerId && n.SKU_ID == _skuId
                           && serailNos.Contains(n.SERIAL_NO), asNoTracking: false);
            _addInvSerials = new List<inv_serial>();
            inv_serial serial;
            foreach (var invTransferSerial in _addInvTransferSerials)
            {
                serial = serialList.FirstOrDefault(n => n.SERIAL_NO == invTransferSerial.SERIAL_NO);
                // Serial numbers not yet known for this owner and SKU get a new record with a
                // fresh GUID; known ones only take the target SKU property.
                if (serial == null)
                {
                    serial = new inv_serial();
                    serial.Extend(invTransferSerial);
                    serial.SERIAL_GUID = CommonMethod.GenerateGUID();
                    AutoFillModelData(serial);
                    _addInvSerials.Add(serial);
                }
                else
                {
                    serial.SKU_PROPERTY = _toSkuProperty;
                }
            }
        }
        #endregion
        #region setInvTransferSerial 获取invTransferSerial
        private void setInvTransferSerial()
        {
            if (_serialNoQueryDto == null)
            {
                return;
            }
            // Loads the serials of every SKU on the transfer; the duplicate check narrows them to
            // _skuId itself.
            _invTransferSerial = _repo.GetQueryableByQuery<inventory_transfer_serial>(n => n.TRANSFER_ID == _transactionId).ToList();
        }
        #endregion

        #region 扫描序列号/IMEI发货接口
        /// <summary>
        /// Stores the serial uniqueness mode and the BOM flag in fields, where the scan-shipping
        /// paths can read them.
        /// </summary>
        public void SetScanSerialAndShippedBySkuPamam(string judgeSerialUniqueMode, bool isBomShipped = false)
        {
            _judgeSerialUniqueMode = judgeSerialUniqueMode;
            _isBomShipped = isBomShipped;
        }

        /// <summary>
        /// 扫描发货
        /// </summary>
        public string ScanSerialAndShippedBySkuNew(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc,
            bool isSerial, string serialNo, string airframeCode, string checkCode, bool isAssignSerialShip)
        {
            // Shipping with assigned serials is only allowed for goods that are tracked by serial
            // number.
            if (isAssignSerialShip && !isSerial)
            {
                throw new BusinessException(C.R("非序列号货品不能指定序列号发货"));
            }

            // Serial-tracked goods go through the serial and check-code path, while other goods
            // ship by SKU with the airframe code.
            if (isSerial)
            {
                return ScanSerialAndShippedBySku(orderId, skuId, skuLot, serialNo, checkCode, isAssignSerialShip);
            }
            else
            {
                return ShippedBySkuNew(orderId, skuId, skuLot, airframeCode);
            }
        }



        /// <summary>
        /// 扫描发货
        /// </summary>
        public string ScanSerialAndShippedBySkuNew2(string orderId, string skuId, LotAttributeDTO skuLot, string fromLoc,
            bool isSerial, string serialNo, string airframeCode, string checkCode, bool isAssignSerialShip)
        {
            // Applies the same rule and the same routing as ScanSerialAndShippedBySkuNew, but
            // sends the call to the second variants of both shipping methods.
            if (isAssignSerialShip && !isSerial)
            {
                throw new BusinessException(C.R("非序列号货品不能指定序列号发货"));
            }

            if (isSerial)
            {
                return ScanSerialAndShippedBySku2(orderId, skuId, skuLot, serialNo, checkCode, isAssignSerialShip);
            }
            else
            {
                return ShippedBySkuNew2(orderId, skuId, skuLot, airframeCode);
            }
        }



        #endregion
    }
}
