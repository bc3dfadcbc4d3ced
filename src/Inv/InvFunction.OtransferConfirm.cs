/*
 * Confirms one pick line of a transfer-out order and moves its quantity into the target lot and
 * location. ExecuteOtransferConfirm first checks that the order header is not closed or cancelled
 * and that the detail line still has allocated quantity and is not already confirmed. It then
 * moves the picked quantity from allocated to confirmed on the detail line and marks the pick line
 * confirmed. Next it builds the target lot attributes, taking each value from the detail line or,
 * when that value is blank, from the source lot, and resolves the target LOT and KEY_LOT. After
 * checking the target location, it saves the pick line, updates the detail line through
 * database-specific SQL, records inventory transactions and runs the inventory stored procedure,
 * in that order.
 */
using Autofac.Features.Indexed;
using Dapper;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Core.Data.Dapper;
using Quantum.Core.QueryResult;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Configs;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.StringUtils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Common.Models;
using SCM.Contract.TMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Database;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EditTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Info;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintDataSource;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.OutboundTaskSubmit;
using System;
using Quantum.FrameWorkCore.Interfaces;
using SCM.WMS7.Service.Manager;

// ReSharper disable CheckNamespace
namespace SCM.WMS7.Service.Inv
// ReSharper restore CheckNamespace
{
    public partial class InvFunction : BaseService
    {

        #region 移库出库单
        /// <summary>
        /// 根据包裹系数修改拣货明细数据
        /// </summary>
        /// <param name="detailModel"></param>
        private void ModifyQtyByPack(inv_otransfer_detail detailModel)
        {
            // 1. 包裹系数PACK_FACTOR=1时，出库单实际数量赋值出库单预计出库数量
            if (detailModel.PACK_FACTOR == (decimal)1)
            {
                // Only an exact pack factor of 1 changes anything: with 8 allocated, both the
                // actual and target quantities become 8. Any other factor leaves the detail line
                // as it was.
                detailModel.OTRANSFER_QTY = detailModel.OTRANSFER_ALLOCATED_QTY;
                detailModel.TO_OTRANSFER_QTY = detailModel.OTRANSFER_ALLOCATED_QTY;
            }
        }

        #region 移库单确认 ExecuteOtransferConfirm

        /// <summary>
        /// item supplies the pick line's GUID and the OTRANSFER_ID and LINE_ID of its detail line.
        /// userID is passed to the inventory transaction record. whInfo is used only when the
        /// session holds no warehouse. Any failed check throws a BusinessException with a resource
        /// message.
        /// </summary>
        public void ExecuteOtransferConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            inv_otransfer_opick_detail item, string userID, WHConfigQueryDTO whInfo = null)
        {
            var invLotRep = unity.Resolve<CrudRepository<inv_lot>>();
            var lotAttributeRep = unity.Resolve<CrudRepository<lot_attribute>>();
            var inv_move_orderRep = unity.Resolve<CrudRepository<inv_otransfer>>();
            var inv_move_order_detailRep = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var inv_move_order_pick_detailRep = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            // Used only to turn the Cancelled status code into its display name for the error
            // message below.
            var sysCode = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, unity);

            #region 校验 : 状态

            // 查询详情
            var detailModel = inv_move_order_detailRep.GetByID(item.OTRANSFER_ID, item.LINE_ID);
            // 查询移库单主单
            var moveOutboundOrder = inv_move_orderRep.GetByID(detailModel.OTRANSFER_ID);
            
            //不存在这个移库单的主单
            if (moveOutboundOrder == null)
            {
                throw new BusinessException(C.R("Inv_000080")); // 通过ID未查询到出库单!
            }
            // 校验出库移库单
            if (moveOutboundOrder.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed)) //关闭 -> 不可往下操作
            {
                throw new BusinessException(C.R("Inv_000102"));
            }
            // The cancelled message is a format string, and the status's display name from the
            // OTRANSFER_STATUS code set fills its placeholder.
            if (moveOutboundOrder.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled)) //取消 -> 不可往下操作
            {
                throw new BusinessException(string.Format(C.R("Inv_000116"),
                    sysCode.GetDetailName(CommonStatus.Cancelled.ToString())));
            }

            // 取出已分配数
            if (detailModel.OTRANSFER_ALLOCATED_QTY == 0)
            {
                // The allocated quantity must be nonzero here, because the picked quantity is
                // subtracted from it further down.
                throw new BusinessException(C.R("Inv_000103")); //已完成分配数量为0，不能操作
            }

            // 已完成未发运 -> 不可进行确认操作
            if (detailModel.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Confirmed))
            {
                // A detail line that is already confirmed is rejected, so confirming it a second
                // time cannot add to its confirmed quantity again.
                throw new BusinessException(C.R("Inv_000104"));
            }

            #endregion

            // The pick line is read by its GUID, while the detail line was read by order id and
            // line id.
            var pickDetail = inv_move_order_pick_detailRep.GetByID(item.GUID);

            #region 更新拣货明细-> 状态

            // A zero target quantity is filled in from the pack factor. For example, 4 picked at a
            // factor of 12 gives a target quantity of 48, and that value is what the location
            // check below uses.
            if (pickDetail.TO_OTRANSFER_QTY.GetDecValue() == decimal.Zero)
            {
                pickDetail.TO_OTRANSFER_QTY = pickDetail.OTRANSFER_QTY *
                                            detailModel.PACK_FACTOR;
            }

            #region 更新订单详情 已完成分配数OTRANSFER_ALLOCATED_QTY

            // Example: with 10 allocated and 4 picked, 6 stay allocated. Together with the next
            // step this keeps allocated plus confirmed unchanged.
            detailModel.OTRANSFER_ALLOCATED_QTY -= pickDetail.OTRANSFER_QTY;

            #endregion

            #region 更新订单详情 确认数OTRANSFER_CONFIRM_QTY

            // The picked quantity moves into the confirmed total, so 0 confirmed becomes 4 in the
            // example above.
            detailModel.OTRANSFER_CONFIRM_QTY += pickDetail.OTRANSFER_QTY;

            #endregion

            // 更新拣货明细的状态 -> 已完成
            pickDetail.OTRANSFER_STATUS_SC = InvOtransferStatus.Confirmed;

            #endregion

            // The source lot's attributes are read by the pick line's LOT and supply every target
            // value that the detail line leaves blank.
            var lotAttribute = lotAttributeRep.GetByID(pickDetail.LOT);

            // Attributes 01 to 25, factory code, storage location, external lot and SKU property
            // fall back to the source lot when the detail value is null or empty. Attributes 26 to
            // 30 fall back only on null. Dates fall back on null or DateTime.MinValue. The receipt
            // line id falls back on null or zero, and a null result then becomes 0. The receipt
            // date comes only from the source lot, and the current time is used when the lot has
            // none. Owner, SKU and pack come straight from the detail line, while LOT and KEY_LOT
            // come from the pick line.
            var sourceLotAttr = new InvOtransferDetailSaveLotData
            {
                TO_LOT_ATTR01 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR01)
                        ? lotAttribute.LOT_ATTR01
                        : detailModel.TO_LOT_ATTR01,

                TO_LOT_ATTR02 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR02)
                    ? lotAttribute.LOT_ATTR02
                    : detailModel.TO_LOT_ATTR02,

                TO_LOT_ATTR03 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR03)
                        ? lotAttribute.LOT_ATTR03
                        : detailModel.TO_LOT_ATTR03,

                TO_LOT_ATTR04 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR04)
                    ? lotAttribute.LOT_ATTR04
                    : detailModel.TO_LOT_ATTR04,

                TO_LOT_ATTR05 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR05)
                        ? lotAttribute.LOT_ATTR05
                        : detailModel.TO_LOT_ATTR05,

                TO_LOT_ATTR06 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR06)
                    ? lotAttribute.LOT_ATTR06
                    : detailModel.TO_LOT_ATTR06,

                TO_LOT_ATTR07 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR07)
                        ? lotAttribute.LOT_ATTR07
                        : detailModel.TO_LOT_ATTR07,

                TO_LOT_ATTR08 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR08)
                    ? lotAttribute.LOT_ATTR08
                    : detailModel.TO_LOT_ATTR08,

                TO_LOT_ATTR09 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR09)
                        ? lotAttribute.LOT_ATTR09
                        : detailModel.TO_LOT_ATTR09,

                TO_LOT_ATTR10 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR10)
                    ? lotAttribute.LOT_ATTR10
                    : detailModel.TO_LOT_ATTR10,

                TO_LOT_ATTR11 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR11)
                        ? lotAttribute.LOT_ATTR11
                        : detailModel.TO_LOT_ATTR11,

                TO_LOT_ATTR12 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR12)
                    ? lotAttribute.LOT_ATTR12
                    : detailModel.TO_LOT_ATTR12,

                TO_LOT_ATTR13 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR13)
                        ? lotAttribute.LOT_ATTR13
                        : detailModel.TO_LOT_ATTR13,

                TO_LOT_ATTR14 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR14)
                    ? lotAttribute.LOT_ATTR14
                    : detailModel.TO_LOT_ATTR14,

                TO_LOT_ATTR15 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR15)
                        ? lotAttribute.LOT_ATTR15
                        : detailModel.TO_LOT_ATTR15,

                TO_LOT_ATTR16 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR16)
                    ? lotAttribute.LOT_ATTR16
                    : detailModel.TO_LOT_ATTR16,

                TO_LOT_ATTR17 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR17)
                        ? lotAttribute.LOT_ATTR17
                        : detailModel.TO_LOT_ATTR17,

                TO_LOT_ATTR18 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR18)
                    ? lotAttribute.LOT_ATTR18
                    : detailModel.TO_LOT_ATTR18,

                TO_LOT_ATTR19 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR19)
                        ? lotAttribute.LOT_ATTR19
                        : detailModel.TO_LOT_ATTR19,

                TO_LOT_ATTR20 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR20)
                    ? lotAttribute.LOT_ATTR20
                    : detailModel.TO_LOT_ATTR20,

                TO_LOT_ATTR21 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR21)
                        ? lotAttribute.LOT_ATTR21
                        : detailModel.TO_LOT_ATTR21,

                TO_LOT_ATTR22 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR22)
                    ? lotAttribute.LOT_ATTR22
                    : detailModel.TO_LOT_ATTR22,

                TO_LOT_ATTR23 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR23)
                        ? lotAttribute.LOT_ATTR23
                        : detailModel.TO_LOT_ATTR23,

                TO_LOT_ATTR24 = string.IsNullOrEmpty(detailModel.TO_LOT_ATTR24)
                    ? lotAttribute.LOT_ATTR24
                    : detailModel.TO_LOT_ATTR24,

                TO_LOT_ATTR25 =
                    string.IsNullOrEmpty(detailModel.TO_LOT_ATTR25)
                        ? lotAttribute.LOT_ATTR25
                        : detailModel.TO_LOT_ATTR25,

                TO_LOT_ATTR26 = detailModel.TO_LOT_ATTR26 == null
                    ? lotAttribute.LOT_ATTR26
                    : detailModel.TO_LOT_ATTR26,

                TO_LOT_ATTR27 = detailModel.TO_LOT_ATTR27 == null
                    ? lotAttribute.LOT_ATTR27
                    : detailModel.TO_LOT_ATTR27,

                TO_LOT_ATTR28 = detailModel.TO_LOT_ATTR28 == null
                    ? lotAttribute.LOT_ATTR28
                    : detailModel.TO_LOT_ATTR28,

                TO_LOT_ATTR29 = detailModel.TO_LOT_ATTR29 == null
                    ? lotAttribute.LOT_ATTR29
                    : detailModel.TO_LOT_ATTR29,

                TO_LOT_ATTR30 = detailModel.TO_LOT_ATTR30 == null
                    ? lotAttribute.LOT_ATTR30
                    : detailModel.TO_LOT_ATTR30,

                TO_FACTORY_CODE = string.IsNullOrEmpty(detailModel.TO_FACTORY_CODE)
                    ? lotAttribute.FACTORY_CODE
                    : detailModel.TO_FACTORY_CODE,

                TO_STORAGE_LOCATION = string.IsNullOrEmpty(detailModel.TO_STORAGE_LOCATION)
                    ? lotAttribute.STORAGE_LOCATION
                    : detailModel.TO_STORAGE_LOCATION,

                TO_EXTERNAL_LOT = string.IsNullOrEmpty(detailModel.TO_EXTERNAL_LOT)
                    ? lotAttribute.EXTERNAL_LOT
                    : detailModel.TO_EXTERNAL_LOT,

                TO_SKU_PROPERTY = string.IsNullOrEmpty(detailModel.TO_SKU_PROPERTY)
                    ? lotAttribute.SKU_PROPERTY
                    : detailModel.TO_SKU_PROPERTY,

                TO_PRODUCE_DATE = (detailModel.TO_PRODUCE_DATE == null ||
                                   detailModel.TO_PRODUCE_DATE == DateTime.MinValue)
                    ? lotAttribute.PRODUCE_DATE
                    : detailModel.TO_PRODUCE_DATE,

                TO_EXPIRE_DATE = (detailModel.TO_EXPIRE_DATE == null ||
                                  detailModel.TO_EXPIRE_DATE == DateTime.MinValue)
                    ? lotAttribute.EXPIRE_DATE
                    : detailModel.TO_EXPIRE_DATE,

                TO_RECEIPT_ID = string.IsNullOrEmpty(detailModel.RECEIPT_ID)
                    ? lotAttribute.RECEIPT_ID
                    : detailModel.RECEIPT_ID,

                TO_RECEIPT_LINE_ID =
                    ((detailModel.RECEIPT_LINE_ID == null || detailModel.RECEIPT_LINE_ID == decimal.Zero)
                        ? lotAttribute.RECEIPT_LINE_ID
                        : detailModel.RECEIPT_LINE_ID).GetValueOrDefault(),

                TO_RECEIPT_DATE =
                    (lotAttribute.RECEIPT_DATE == null ||
                     lotAttribute.RECEIPT_DATE == DateTime.MinValue)
                        ? DateTime.Now
                        : (DateTime)lotAttribute.RECEIPT_DATE,

                OWNER_ID = detailModel.OWNER_ID,
                SKU_OWNER_ID = detailModel.SKU_OWNER_ID,
                SKU_ID = detailModel.SKU_ID,
                TO_OWNER_ID = detailModel.TO_OWNER_ID,
                TO_SKU_OWNER_ID = detailModel.TO_SKU_OWNER_ID,
                TO_SKU_ID = detailModel.TO_SKU_ID,
                LOT = pickDetail.LOT,
                KEY_LOT = pickDetail.KEY_LOT,
                TO_PACK_ID = detailModel.TO_PACK_ID
            };

            // Reads the system switch with a default of false. The value is passed as the last
            // argument of the lot lookup below.
            var skipCreateKeyLot = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10224", null, false);

            // Resolves the target LOT and KEY_LOT from the "TO_"-prefixed attributes built above,
            // as a TR transaction type, using the warehouse configuration.
            var checkLotAndKeyLot = sourceLotAttr.GetCheckLotAndKeyLot<InvOtransferDetailSaveLotData>(
                DTO.Enum.TransType.TR, "TO_", whInfo, null, true, false, skipCreateKeyLot);

            // The pick line keeps its source LOT and KEY_LOT and gains the resolved target ones
            // beside them.
            pickDetail.TO_KEY_LOT = checkLotAndKeyLot.KEY_LOT;
            pickDetail.TO_LOT = checkLotAndKeyLot.LOT;

            // This method saves the pick line only further down, so when this check throws, that
            // save has not yet run.
            if (string.IsNullOrEmpty(pickDetail.TO_KEY_LOT) || string.IsNullOrEmpty(pickDetail.TO_LOT))
            {
                throw new BusinessException(C.R("Inv_000106")); //目标KEYLOT和目标LOT有一个为NULL，无法进行下一步操作
            }

            #region 校验 目标库位

            var locationService = unity.Resolve<ILocationService>();

            // Qty is the pack-scaled target quantity, and LPN, case and location are the target
            // ones. KeyLot is the pick line's source KEY_LOT.
            var locStrategyData = new LocStrategyData()
            {
                
                Qty = pickDetail.TO_OTRANSFER_QTY,
                LpnId = pickDetail.TO_LPN_ID,
                CaseId = pickDetail.TO_CASE_ID,
                SkuId = pickDetail.SKU_ID,
                OwnerId = pickDetail.OWNER_ID,
                Loc = pickDetail.TO_LOC,
                KeyLot = pickDetail.KEY_LOT,
                OrderId = pickDetail.OTRANSFER_ID
            };

            // Validates the target location for a Shipped operation within a MOVE business type.
            locationService.LocValidateCheck(pickDetail.TO_LOC, LocStrategyOperationType.Shipped, LocStrategyBusinessType.MOVE, locStrategyData);


            #endregion

            // The pick line is saved with its confirmed status and target lot before the detail
            // line's status is worked out.
            inv_move_order_pick_detailRep.Update(pickDetail);

            #region 库存相关表 运算阶段

            //根据ID获取明细状态
            detailModel.OTRANSFER_STATUS_SC = invCommonMethod.GetInvOtransferDetailStatus(item.OTRANSFER_ID,
                item.LINE_ID.ToString(), unity, detailModel);

            // The current detail line is passed in so the status is computed for this order id and
            // line id.
            CacheManager.GetCache();

            // The session warehouse takes precedence. When there is none, a warehouse is built
            // from whInfo, copying only its database connection fields and ids.
            var wh = CommonHelper.GetWarehouseFromSession();

            if (wh == null && whInfo != null)
            {
                wh = new DTO_WMS_WAREHOUSE_INFO()
                {
                    WH_DATABASE = whInfo.WH_DATABASE,
                    WH_DATABASE_TYPE = whInfo.WH_DATABASE_TYPE,
                    WH_DB_LOGIN_ID = whInfo.WH_DB_LOGIN_ID,
                    WH_DB_LOGIN_PWD = whInfo.WH_DB_LOGIN_PWD,
                    WH_DB_PORT = whInfo.WH_DB_PORT,
                    WH_GID = whInfo.WH_GID,
                    WH_ID = whInfo.WH_ID
                };
            }

            // The upper-cased database type picks which IOutboundSql implementation is resolved.
            // It receives the updated detail line and the picked quantity.
            int addRes = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper()).InvOTransPickUpdateInvOTransferDetail(detailModel,(decimal)pickDetail.OTRANSFER_QTY);

            // Exactly one affected row is required. Zero rows, or more than one, throws.
            if (addRes != 1)
            {
                throw new BusinessException(C.R("Inv_000086")); // 数据不存在或者无修改,受影响行数为0!
            }

            // 更新库存相关表
            invTransRecord.SaveOtransferInvTrans(unity, _unitofWork, pickDetail, lotAttribute, checkLotAndKeyLot, userID);

            #endregion


            #region 调用 sp_Inventory 存储过程

            // Loads the source inventory lot by the pick line's LOT to read its volume, weights
            // and unit price.
            var inv_Lot_Temp = invLotRep.GetByID(pickDetail.LOT);

            // 存储过程执行之前，置inv_lot表的其他字段
            SP_INVENTORY_EXECUTE spParam = new SP_INVENTORY_EXECUTE()
            {
                P_VOLUME = inv_Lot_Temp.VOLUME,
                P_GROSS_WGT = inv_Lot_Temp.GROSS_WGT,
                P_NET_WGT = inv_Lot_Temp.NET_WGT,
                P_UNIT_PRICE = inv_Lot_Temp.UNIT_PRICE
            };

            // Runs the inventory procedure for the pick line, passing the table name
            // "inv_otransfer_opick_detail", the flag "Y", the TransferConfirm operation type and
            // the picked quantity.
            invTransRecord.ExecuteSpInventory(_unitofWork, pickDetail,"inv_otransfer_opick_detail", "Y",
                InvOperationType.TransferConfirm, pickDetail.OTRANSFER_QTY.GetDecValue());

            #endregion
        }
        #endregion
        /// <summary>
        /// Any caller can read this status, but only code inside InvFunction can set it.
        /// </summary>
        public int? InvMoveOrderStatus { get; private set; }
        #endregion
    }
}
