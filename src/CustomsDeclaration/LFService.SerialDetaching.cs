/*
 * Moves inventory serial records (inv_serial) from one packaging level to another, and checks the
 * work order that drives the move. Each conversion method takes the QR codes in FromSerialDatas
 * and finds the serial rows whose bottle, set, carton or pallet field matches them. It writes
 * ToSerialData.QR_CODE into the target level's field, moves SKU and owner to the target's, and
 * commits through _unitofWork. Callers first store an assembly, disassembly or VAS order through a
 * SetXxxOrder overload, then call the matching XxxOrderSerialDetaching method. That method checks
 * the scanned data and the order's existence and status, copies the order's SKU into
 * _serialDetachingData for assembly and VAS orders, and then calls ExecSerialDetaching. Which
 * order field is non-null also picks branches inside the conversion methods, so the three order
 * fields are state shared across calls.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Linq.Expressions;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 序列号拆装服务
    /// </summary>
    public partial class LFService : BaseService, ILFService, IAppService
    {
        /// <summary>
        /// 瓶到套
        /// </summary>
        private void BottleToSet(bool reverse)
        {
            // The target set's QR code; it becomes LOT_ATTR04 on every matched bottle row.
            var toSerialNo = ToSerialData.QR_CODE;

            // Bottle-level sources are matched on SERIAL_NO, so each scanned QR code selects that
            // bottle's own row; a scan with no row simply adds nothing to inv_serials.
            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.SERIAL_NO))
                                   .ToList();

            // When reverse is true, no row is changed and only the commit at the end runs.
            if (!reverse)
            {
                // 组装 | 拆装
                if (_assemblyOrder != null || _disassemblyOrder != null)
                {
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        // Joining a set detaches the bottle from any carton and pallet, so both
                        // higher levels are cleared before the new set code is written.
                        f.CARTON_NUMBER = null;
                        // LPN_ID is cleared with _nullVal, while CARTON_NUMBER is set to null.
                        f.LPN_ID = _nullVal;
                        f.LOT_ATTR04 = toSerialNo;
                        // LOT_ATTR05 holds the SKU the row had before its first conversion and is
                        // only written while empty. For example, a bottle of SKU A moved into a
                        // set of SKU B gets LOT_ATTR05 = A and SKU_ID = B, and a later move to SKU
                        // C leaves LOT_ATTR05 at A.
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        // SKU and owner always end equal to the target's; the comparison only
                        // skips assignments that would change nothing.
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        // Each row is passed to Update inside the loop; the single Commit after
                        // the branches finishes the whole batch.
                        _repo.Update(f);
                    });
                }
                // 增值
                else if (_vasOrder != null)
                {
                    // Same field changes as the assembly/disassembly branch: carton and pallet
                    // cleared, new set code, target SKU and owner.
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        f.CARTON_NUMBER = null;
                        f.LPN_ID = _nullVal;
                        f.LOT_ATTR04 = toSerialNo;
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        _repo.Update(f);
                    });
                }
            }
            // Commit runs even when reverse is true or no order branch matched.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 瓶到箱
        /// </summary>
        private void BottleToCarton(bool reverse = false)
        {
            // The target carton's QR code; it becomes CARTON_NUMBER on each matched bottle.
            var toSerialNo = ToSerialData.QR_CODE;

            // Bottles are matched on SERIAL_NO, as in BottleToSet.
            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.SERIAL_NO))
                                   .ToList();

            // No order field is tested here, so the same update runs for assembly, disassembly and
            // VAS alike.
            if (!reverse)
            {
                // 组装 | 拆装
                inv_serials.ForEach(f =>
                {
                    // Captured before the disassembly branch can overwrite SKU_ID, so LOT_ATTR05
                    // receives the bottle's SKU as it was when loaded.
                    var skuID = f.SKU_ID;

                    // For a disassembly order, the row first takes SKU, name and owner from
                    // _serialDetachingData. SKU and owner are then still replaced by
                    // ToSerialData's where they differ, so only SKU_NAME keeps the value from this
                    // step when the two disagree.
                    if (_disassemblyOrder != null)
                    {
                        f.SKU_ID = _serialDetachingData.SKU_ID;
                        f.SKU_NAME = _serialDetachingData.SKU_NAME;
                        f.OWNER_ID = _serialDetachingData.OWNER_ID;
                    }

                    // The pallet link is cleared but LOT_ATTR04 is left alone, so the bottle keeps
                    // its set code inside the carton.
                    f.LPN_ID = _nullVal;
                    f.CARTON_NUMBER = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    // Staged per row; persisted by the Commit below.
                    _repo.Update(f);
                });
            }

            // Runs even when reverse is true and nothing was changed.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 瓶到托
        /// </summary>
        private void BottleToPallet(bool reverse = false)
        {
            // The target pallet's QR code; it becomes LPN_ID on each matched bottle.
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.SERIAL_NO))
                                   .ToList();

            // Runs for any order type, with no branch on the order fields.
            if (!reverse)
            {
                // 组装 | 拆装 
                inv_serials.ForEach(f =>
                {
                    var skuID = f.SKU_ID;

                    // Only the pallet link changes; CARTON_NUMBER and LOT_ATTR04 stay, so the
                    // bottle keeps its carton and set on the new pallet.
                    f.LPN_ID = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    _repo.Update(f);
                });
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// 套到套
        /// </summary>
        private void SetToSet(bool reverse)
        {
            // The new set code written into LOT_ATTR04.
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Set-level sources are matched on LOT_ATTR04, so one scanned set code brings in every
            // bottle row carrying it. For example, two scanned sets of three bottles each yield
            // six rows.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.LOT_ATTR04))
                                   .ToList();

            // Runs regardless of which order field is set.
            if (!reverse)
            {
                // 组装 | 拆装 | 增值
                inv_serials.ForEach(f =>
                {
                    var skuID = f.SKU_ID;

                    // Same detachment as BottleToSet: carton and pallet are cleared, and every
                    // bottle of the old sets takes the new set code.
                    f.CARTON_NUMBER = null;
                    f.LPN_ID = _nullVal;
                    f.LOT_ATTR04 = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    _repo.Update(f);
                });
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// 套到箱
        /// </summary>
        private void SetToCarton(bool reverse)
        {
            // The target carton's QR code, written into CARTON_NUMBER.
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Matched on LOT_ATTR04, so all bottles of each scanned set move together.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.LOT_ATTR04))
                                   .ToList();

            if (!reverse)
            {
                // 组装
                if (_assemblyOrder != null)
                {
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        // LOT_ATTR04 is kept, so bottles stay grouped under their set inside the
                        // new carton.
                        f.CARTON_NUMBER = toSerialNo;
                        f.LPN_ID = _nullVal;
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        _repo.Update(f);
                    });
                }
                // 拆装 | 增值
                else if (_disassemblyOrder != null || _vasOrder != null)
                {
                    // Same updates as the assembly branch above.
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        f.CARTON_NUMBER = toSerialNo;
                        f.LPN_ID = _nullVal;
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        _repo.Update(f);
                    });
                }
            }

            // Commit runs whether or not any branch updated rows.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 套到托
        /// </summary>
        private void SetToPallet(bool reverse)
        {
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Matched on LOT_ATTR04; every bottle of each scanned set is moved.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.LOT_ATTR04))
                                   .ToList();

            if (!reverse)
            {
                // 组装 | 拆装 
                inv_serials.ForEach(f =>
                {
                    var skuID = f.SKU_ID;

                    // Only the pallet link is written; carton and set codes are left as they were.
                    f.LPN_ID = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    _repo.Update(f);
                });
            }

            // Runs even when reverse is true.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 箱到箱
        /// </summary>
        private void CartonToCarton(bool reverse)
        {
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Carton-level sources are matched on CARTON_NUMBER, which pulls in every bottle row
            // of each scanned carton.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.CARTON_NUMBER))
                                   .ToList();

            if (!reverse)
            {
                // 组装
                if (_assemblyOrder != null)
                {
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        // Rows move to the new carton with their set codes unchanged and their
                        // pallet link cleared.
                        f.CARTON_NUMBER = toSerialNo;
                        f.LPN_ID = _nullVal;
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        _repo.Update(f);
                    });
                }
                // 拆装 | 增值
                else if (_disassemblyOrder != null || _vasOrder != null)
                {
                    // Same field changes as the assembly branch.
                    inv_serials.ForEach(f =>
                    {
                        var skuID = f.SKU_ID;

                        f.CARTON_NUMBER = toSerialNo;
                        f.LPN_ID = _nullVal;
                        if (string.IsNullOrEmpty(f.LOT_ATTR05))
                        {
                            f.LOT_ATTR05 = skuID;
                        }
                        if (f.SKU_ID != ToSerialData.SKU_ID)
                        {
                            f.SKU_ID = ToSerialData.SKU_ID;
                        }
                        if (f.OWNER_ID != ToSerialData.OWNER_ID)
                        {
                            f.OWNER_ID = ToSerialData.OWNER_ID;
                        }
                        _repo.Update(f);
                    });
                }
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// 箱到托
        /// </summary>
        private void CartonToPallet(bool reverse)
        {
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Matched on CARTON_NUMBER, so whole cartons move onto the pallet.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.CARTON_NUMBER))
                                   .ToList();

            if (!reverse)
            {
                // 组装 | 拆装 
                inv_serials.ForEach(f =>
                {
                    var skuID = f.SKU_ID;

                    // Carton and set codes stay; only the pallet changes.
                    f.LPN_ID = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    _repo.Update(f);
                });
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// 托到托
        /// </summary>
        private void PalletToPallet(bool reverse)
        {
            var toSerialNo = ToSerialData.QR_CODE;

            var fromsSerialNos = FromSerialDatas.Select(s => s.QR_CODE).ToList();
            // Pallet-level sources are matched on LPN_ID, selecting every bottle row on each
            // scanned pallet.
            var inv_serials = _repo.GetQueryableByQuery<inv_serial>(q => fromsSerialNos.Contains(q.LPN_ID))
                                   .ToList();

            if (!reverse)
            {
                // 组装 | 拆装 
                inv_serials.ForEach(f =>
                {
                    var skuID = f.SKU_ID;

                    // Every bottle on the old pallets moves to the new one and keeps its carton
                    // and set.
                    f.LPN_ID = toSerialNo;
                    if (string.IsNullOrEmpty(f.LOT_ATTR05))
                    {
                        f.LOT_ATTR05 = skuID;
                    }
                    if (f.SKU_ID != ToSerialData.SKU_ID)
                    {
                        f.SKU_ID = ToSerialData.SKU_ID;
                    }
                    if (f.OWNER_ID != ToSerialData.OWNER_ID)
                    {
                        f.OWNER_ID = ToSerialData.OWNER_ID;
                    }
                    _repo.Update(f);
                });
            }

            _unitofWork.Commit();
        }
        #region 组装工单序列号分拆

        /// <summary>
        /// Whatever the lookup by id returns is stored; a null result is rejected later by
        /// CheckAssemblyOrderExist, not here.
        /// </summary>
        public void SetAssemblyOrder(string orderid)
        {
            SetAssemblyOrder(_repo.GetByID<assembly_order>(orderid));
        }

        /// <summary>
        /// Storing the order also steers branch choice in the conversion methods, which test which
        /// order field is non-null.
        /// </summary>
        public void SetAssemblyOrder(assembly_order order)
        {
            _assemblyOrder = order;
        }

        /// <summary>
        /// Must run before CheckAssemblyOrderStatus, which reads ASSEMBLY_STATUS from the stored
        /// order.
        /// </summary>
        private void CheckAssemblyOrderExist()
        {
            if (_assemblyOrder == null)
            {
                throw new BusinessException("组装工单不存在".R());
            }
        }

        /// <summary>
        /// status lists the allowed codes. In the message, {0} is the current status's display name
        /// and {1} the order id, and the composed text is passed through R() again.
        /// </summary>
        private void CheckAssemblyOrderStatus(params int[] status)
        {
            if (!status.Contains(_assemblyOrder.ASSEMBLY_STATUS))
            {
                // Turns the current status code into its display name for the error message.
                var setting = new SysCodeSetting(SysCodeSetting.ASSEMBLY_STATUS, _unity);
                throw new BusinessException(string.Format("组装单：{1}," + "不是[{0}]状态".R(), setting.GetDetailName(_assemblyOrder.ASSEMBLY_STATUS.ToString()), _assemblyOrder.ASSEMBLY_ID).R());
            }
        }

        /// <summary>
        /// Overwrites any earlier owner, SKU and name in _serialDetachingData with the order
        /// header's values.
        /// </summary>
        private void SetAssemblyOrderSku()
        {
            _serialDetachingData.OWNER_ID = _assemblyOrder.OWNER_ID;
            _serialDetachingData.SKU_ID = _assemblyOrder.SKU_ID;
            _serialDetachingData.SKU_NAME = _assemblyOrder.SKU_NAME;
        }

        /// <summary>
        /// Checks run in a fixed order: scanned data first, then existence, then status, because
        /// the status check reads the order's fields.
        /// </summary>
        public void AssemblyOrderSerialDetaching()
        {
            CheckSerialDetachingDatas();
            CheckAssemblyOrderExist();
            // Only part-picked, picked and partly assembled orders may be detached.
            CheckAssemblyOrderStatus(new int[]
            {
                AssemblyOrderStatus.PartPicked,
                AssemblyOrderStatus.Picked,
                AssemblyOrderStatus.PartAssemlby
            });
            // Runs after validation and before ExecSerialDetaching, so the order's SKU is in place
            // when detaching starts.
            SetAssemblyOrderSku();

            ExecSerialDetaching();
        }

        #endregion

        #region 拆装工单序列号分拆

        public void SetDisassemblyOrder(string orderid)
        {
            // As with assembly orders, a null lookup result is only rejected by
            // CheckDisassemblyOrderExist.
            SetDisassemblyOrder(_repo.GetByID<disassembly_order>(orderid));
        }

        public void SetDisassemblyOrder(disassembly_order order)
        {
            // A non-null value here selects the disassembly branches in the conversion methods,
            // for example the SKU copy in BottleToCarton.
            _disassemblyOrder = order;
        }

        private void CheckDisassemblyOrderExist()
        {
            if (_disassemblyOrder == null)
            {
                throw new BusinessException("拆装工单不存在".R());
            }
        }

        /// <summary>
        /// Same message layout as the assembly check: status display name at {0}, order id at {1}.
        /// </summary>
        private void CheckDisassemblyOrderStatus(params int[] status)
        {
            if (!status.Contains(_disassemblyOrder.DISASSEMBLY_STATUS))
            {
                var setting = new SysCodeSetting(SysCodeSetting.DISASSEMBLY_STATUS, _unity);
                throw new BusinessException(string.Format("拆装单：{1}," + "不是[{0}]状态".R(), setting.GetDetailName(_disassemblyOrder.DISASSEMBLY_STATUS.ToString()), _disassemblyOrder.DISASSEMBLY_ID).R());
            }
        }

        private void SetDisassemblyOrderSku()
        {
            _serialDetachingData.OWNER_ID = _disassemblyOrder.OWNER_ID;
            _serialDetachingData.SKU_ID = _disassemblyOrder.SKU_ID;
            _serialDetachingData.SKU_NAME = _disassemblyOrder.SKU_NAME;
        }

        /// <summary>
        /// Unlike the assembly and VAS paths, this path calls no SetXxxOrderSku method, so
        /// _serialDetachingData keeps whatever SKU it already held.
        /// </summary>
        public void DisassemblyOrderSerialDetaching()
        {
            CheckSerialDetachingDatas();
            CheckDisassemblyOrderExist();
            // Allowed states are part-picked, picked and partly disassembled.
            CheckDisassemblyOrderStatus(new int[]
            {
                DisassemblyOrderStatus.PartPicked,
                DisassemblyOrderStatus.Picked,
                DisassemblyOrderStatus.PartDisassemlby
            });

            ExecSerialDetaching();
        }

        #endregion

        #region 增值工单序列号分拆

        public void SetVasOrder(string orderid)
        {
            // A null lookup result is stored and later rejected by CheckVasOrderExist.
            SetVasOrder(_repo.GetByID<vas_order>(orderid));
        }

        public void SetVasOrder(vas_order order)
        {
            _vasOrder = order;
        }

        private void CheckVasOrderExist()
        {
            if (_vasOrder == null)
            {
                throw new BusinessException("增值工单不存在".R());
            }
        }

        /// <summary>
        /// Compares VAS_STATUS_SC against the allowed codes and builds the message with status name
        /// at {0} and order id at {1}.
        /// </summary>
        private void CheckVasOrderStatus(params int[] status)
        {
            if (!status.Contains(_vasOrder.VAS_STATUS_SC))
            {
                var setting = new SysCodeSetting(SysCodeSetting.DISASSEMBLY_STATUS, _unity);
                throw new BusinessException(string.Format("增值单：{1}," + "不是[{0}]状态".R(), setting.GetDetailName(_vasOrder.VAS_STATUS_SC.ToString()), _vasOrder.VAS_ORDER_ID).R());
            }
        }

        private void SetVasOrderSku()
        {
            // Takes the first detail row returned for the order; any other detail rows are not
            // consulted.
            var orderDetail = _repo.GetQueryableByQuery<vas_order_detail>(q => q.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID)
                                   .FirstOrDefault();
            // An order without detail rows cannot supply a SKU, so detaching stops with a business
            // error before any serial row is touched.
            if (orderDetail == null)
            {
                throw new BusinessException("增值明细不存在".R());
            }

            _serialDetachingData.OWNER_ID = orderDetail.OWNER_ID;
            _serialDetachingData.SKU_ID = orderDetail.SKU_ID;
            _serialDetachingData.SKU_NAME = orderDetail.SKU_NAME;
        }

        public void VasOrderSerialDetaching()
        {
            CheckSerialDetachingDatas();
            CheckVasOrderExist();
            // Allowed states are part-picked, picked and partly processed.
            CheckVasOrderStatus(new int[]
            {
                VasStatus.PartPicked,
                VasStatus.Picked,
                VasStatus.PartVas
            });

            // Can still throw when no detail row exists, so ExecSerialDetaching only runs with a
            // resolved SKU.
            SetVasOrderSku();
            ExecSerialDetaching();
        }

        #endregion
    }
}
