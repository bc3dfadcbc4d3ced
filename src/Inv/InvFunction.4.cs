/*
 * Confirms one pick line of an inventory transfer. It checks the transfer header and detail states
 * and can split the pick line when only part of it is confirmed. It moves the quantity from
 * allocated to confirmed, fills in the target lot attributes from the picked source lot, and gets
 * the target LOT and KEY_LOT. It then checks the destination location and saves the result through
 * the repositories, a database-specific detail update, the transaction record and the inventory
 * stored procedure, in that order. Private helpers use reflection to compare FROM_/TO_ attribute
 * sets, treating null values through IsNull.
 */
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels.Auth;
using Quantum.FrameWorkCore.CommonModels.Dependency;
using Quantum.FrameWorkCore.CommonModels.Login;
using Quantum.FrameWorkCore.Cache.Configuration;
using Quantum.FrameWorkCore.Cache.Attributes;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Model.IRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repository;
using Quantum.FrameWorkCore.DI;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ResultModel;
using SCM.WMS7.DTO.DataView;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Request;
using Quantum.Framework;
using Quantum.Framework.ConfigurationCache;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicLinqEx;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService.Commons;
using Quantum.FrameWorkCore.Convert;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.WmsCloudModels;
using SCM.WMS7.DTO.ViewQuery;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Service.Receiving;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存调整功能
    /// </summary>
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// 移动确认(自动)
        /// </summary>
        public void ExecuteTransferConfirm(IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork, inv_transfer_pick_detail item, string userID, decimal? partQty = null, bool IS_RETURN_CONFIRM = false)
        {
            var invLotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var invTransferRepository = unity.Resolve<CrudRepository<inv_transfer>>();
            var invTransferDetailRepository = unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var invTransferPickDetailRepository = unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();

            var comm = unity.Resolve<InvCommonMethod>();
            var transCommand = unity.Resolve<InvTransRecord>();
            var locationService = _unity.Resolve<ILocationService>();

            // The detail is read by its composite key of TRANSFER_ID and LINE_ID taken from the
            // pick item. The header is then read through the detail's own TRANSFER_ID.
            var invTransferDetailQuery = invTransferDetailRepository.GetByID(new object[]
            {
                item.TRANSFER_ID,
                item.LINE_ID
            });

            // transferQty is the quantity confirmed in this call. It starts as the pick line's
            // full TRANSFER_QTY and drops to partQty when the line is split. It is the value later
            // passed to the database-specific detail update.
            decimal transferQty = 0;

            var invTransferQuery = invTransferRepository.GetByID(new object[]
            {
                invTransferDetailQuery.TRANSFER_ID
            });
            if (invTransferQuery == null)
            {
                throw new BusinessException(C.R("Inv_000080"));
            }
            // The guards run in order: a closed header, CheckAfterFlag, a detail with nothing
            // allocated, and a detail already Confirmed. The last guard skips the InvMove transfer
            // type, so an InvMove detail can take further pick-line confirms after it reaches
            // Confirmed.
            if (invTransferQuery.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Closed))
            {
                throw new BusinessException(C.R("Inv_000102"));
            }
            CheckAfterFlag(invTransferQuery);
            if (invTransferDetailQuery.TRANSFER_ALLOCATED_QTY == 0M)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
            if (invTransferQuery.TRANSFER_TYPE_SC != "InvMove" && invTransferDetailQuery.TRANSFER_STATUS_SC.Equals(InvTransferStatus.Confirmed))
            {
                throw new BusinessException(C.R("Inv_000104"));
            }
            var invTransferPickDetailQuery = invTransferPickDetailRepository.GetByID(new object[]
            {
                item.GUID
            });
            // TRANSFER_QTY must be set on the pick line, because reading .Value on a null nullable
            // decimal throws InvalidOperationException.
            transferQty = invTransferPickDetailQuery.TRANSFER_QTY.Value;
            //当明细数量较多时，拆分确认
            if (partQty != null && partQty.Value > 0)
            {
                // A partQty that is null, zero or negative confirms the whole pick line. A partQty
                // larger than the line's quantity is rejected. A partQty equal to it confirms the
                // whole line without a split.
                if (partQty.Value > transferQty)
                {
                    throw new BusinessException(C.R("InvFunction_00007"));
                }

                if (partQty.Value < transferQty)
                {
                    // Split example: the pick line holds 10 and partQty is 4. A mapped duplicate
                    // with a fresh GUID, quantity 6 and status New is inserted for later
                    // confirmation. The current line is cut to 4 and confirmed below.
                    var remainQty = transferQty - partQty.Value;
                    var newDetail = WmsAutoMapper.Mapper.Map<inv_transfer_pick_detail, inv_transfer_pick_detail>(invTransferPickDetailQuery);
                    newDetail.GUID = Guid.NewGuid().ToString("N");
                    newDetail.TRANSFER_QTY = remainQty;
                    newDetail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                    invTransferPickDetailRepository.Insert(newDetail);

                    transferQty = partQty.Value;
                    invTransferPickDetailQuery.TRANSFER_QTY = partQty.Value;
                }
            }

            // Moves the confirmed quantity from allocated to confirmed on the detail. For example,
            // allocated 10 and confirmed 0 with a pick quantity of 4 become allocated 6 and
            // confirmed 4. With nullable decimals, a null on either side makes the result null.
            invTransferDetailQuery.TRANSFER_ALLOCATED_QTY -= invTransferPickDetailQuery.TRANSFER_QTY;
            invTransferDetailQuery.TRANSFER_CONFIRM_QTY += invTransferPickDetailQuery.TRANSFER_QTY;
            invTransferPickDetailQuery.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;

            // If CheckFromAndToValue returns true, the confirm stops before any target attributes
            // are resolved.
            if (CheckFromAndToValue(invTransferDetailQuery, invTransferDetailQuery))
            {
                throw new BusinessException(C.R("Inv_000105"));
            }

            // Target attributes are resolved on a separate inv_transfer_detail built by MapData,
            // so the TO_ fields of invTransferDetailQuery keep their values. In the code shown,
            // this copy feeds only CheckToLotAttr and the lot lookup.
            var invTransferDetail = CommonMethod.MapData(invTransferDetailQuery, new inv_transfer_detail());
            // fromLotAttr holds the attributes of the lot that was actually picked. It is the
            // fallback source for every blank target attribute below.
            var fromLotAttr = lotAttributeRepository.GetByID(invTransferPickDetailQuery.LOT);
            // A string attribute takes the source lot's value only when both TO_ and FROM_ are
            // blank. If TO_ is empty but FROM_ is "A", the target stays empty. If TO_ is "B", the
            // target is "B". If both are empty, the source lot's value is used.
            invTransferDetail.TO_LOT_ATTR01 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR01) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR01) ? fromLotAttr.LOT_ATTR01 : invTransferDetailQuery.TO_LOT_ATTR01;
            invTransferDetail.TO_LOT_ATTR02 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR02) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR02) ? fromLotAttr.LOT_ATTR02 : invTransferDetailQuery.TO_LOT_ATTR02;
            invTransferDetail.TO_LOT_ATTR03 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR03) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR03) ? fromLotAttr.LOT_ATTR03 : invTransferDetailQuery.TO_LOT_ATTR03;
            invTransferDetail.TO_LOT_ATTR04 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR04) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR04) ? fromLotAttr.LOT_ATTR04 : invTransferDetailQuery.TO_LOT_ATTR04;
            invTransferDetail.TO_LOT_ATTR05 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR05) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR05) ? fromLotAttr.LOT_ATTR05 : invTransferDetailQuery.TO_LOT_ATTR05;
            invTransferDetail.TO_LOT_ATTR06 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR06) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR06) ? fromLotAttr.LOT_ATTR06 : invTransferDetailQuery.TO_LOT_ATTR06;
            invTransferDetail.TO_LOT_ATTR07 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR07) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR07) ? fromLotAttr.LOT_ATTR07 : invTransferDetailQuery.TO_LOT_ATTR07;
            invTransferDetail.TO_LOT_ATTR08 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR08) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR08) ? fromLotAttr.LOT_ATTR08 : invTransferDetailQuery.TO_LOT_ATTR08;
            invTransferDetail.TO_LOT_ATTR09 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR09) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR09) ? fromLotAttr.LOT_ATTR09 : invTransferDetailQuery.TO_LOT_ATTR09;
            invTransferDetail.TO_LOT_ATTR10 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR10) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR10) ? fromLotAttr.LOT_ATTR10 : invTransferDetailQuery.TO_LOT_ATTR10;
            invTransferDetail.TO_LOT_ATTR11 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR11) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR11) ? fromLotAttr.LOT_ATTR11 : invTransferDetailQuery.TO_LOT_ATTR11;
            invTransferDetail.TO_LOT_ATTR12 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR12) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR12) ? fromLotAttr.LOT_ATTR12 : invTransferDetailQuery.TO_LOT_ATTR12;
            invTransferDetail.TO_LOT_ATTR13 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR13) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR13) ? fromLotAttr.LOT_ATTR13 : invTransferDetailQuery.TO_LOT_ATTR13;
            invTransferDetail.TO_LOT_ATTR14 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR14) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR14) ? fromLotAttr.LOT_ATTR14 : invTransferDetailQuery.TO_LOT_ATTR14;
            invTransferDetail.TO_LOT_ATTR15 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR15) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR15) ? fromLotAttr.LOT_ATTR15 : invTransferDetailQuery.TO_LOT_ATTR15;
            invTransferDetail.TO_LOT_ATTR16 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR16) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR16) ? fromLotAttr.LOT_ATTR16 : invTransferDetailQuery.TO_LOT_ATTR16;
            invTransferDetail.TO_LOT_ATTR17 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR17) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR17) ? fromLotAttr.LOT_ATTR17 : invTransferDetailQuery.TO_LOT_ATTR17;
            invTransferDetail.TO_LOT_ATTR18 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR18) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR18) ? fromLotAttr.LOT_ATTR18 : invTransferDetailQuery.TO_LOT_ATTR18;
            invTransferDetail.TO_LOT_ATTR19 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR19) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR19) ? fromLotAttr.LOT_ATTR19 : invTransferDetailQuery.TO_LOT_ATTR19;
            invTransferDetail.TO_LOT_ATTR20 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR20) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR20) ? fromLotAttr.LOT_ATTR20 : invTransferDetailQuery.TO_LOT_ATTR20;
            invTransferDetail.TO_LOT_ATTR21 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR21) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR21) ? fromLotAttr.LOT_ATTR21 : invTransferDetailQuery.TO_LOT_ATTR21;
            invTransferDetail.TO_LOT_ATTR22 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR22) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR22) ? fromLotAttr.LOT_ATTR22 : invTransferDetailQuery.TO_LOT_ATTR22;
            invTransferDetail.TO_LOT_ATTR23 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR23) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR23) ? fromLotAttr.LOT_ATTR23 : invTransferDetailQuery.TO_LOT_ATTR23;
            invTransferDetail.TO_LOT_ATTR24 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR24) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR24) ? fromLotAttr.LOT_ATTR24 : invTransferDetailQuery.TO_LOT_ATTR24;
            invTransferDetail.TO_LOT_ATTR25 = string.IsNullOrEmpty(invTransferDetailQuery.TO_LOT_ATTR25) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_LOT_ATTR25) ? fromLotAttr.LOT_ATTR25 : invTransferDetailQuery.TO_LOT_ATTR25;
            // Attributes 26 to 30 are tested only against null, not emptiness. A non-null value in
            // either TO_ or FROM_ keeps the TO_ value, even when that value is null.
            invTransferDetail.TO_LOT_ATTR26 = invTransferDetailQuery.TO_LOT_ATTR26 != null || invTransferDetailQuery.FROM_LOT_ATTR26 != null ? invTransferDetailQuery.TO_LOT_ATTR26 : fromLotAttr.LOT_ATTR26;
            invTransferDetail.TO_LOT_ATTR27 = invTransferDetailQuery.TO_LOT_ATTR27 != null || invTransferDetailQuery.FROM_LOT_ATTR27 != null ? invTransferDetailQuery.TO_LOT_ATTR27 : fromLotAttr.LOT_ATTR27;
            invTransferDetail.TO_LOT_ATTR28 = invTransferDetailQuery.TO_LOT_ATTR28 != null || invTransferDetailQuery.FROM_LOT_ATTR28 != null ? invTransferDetailQuery.TO_LOT_ATTR28 : fromLotAttr.LOT_ATTR28;
            invTransferDetail.TO_LOT_ATTR29 = invTransferDetailQuery.TO_LOT_ATTR29 != null || invTransferDetailQuery.FROM_LOT_ATTR29 != null ? invTransferDetailQuery.TO_LOT_ATTR29 : fromLotAttr.LOT_ATTR29;
            invTransferDetail.TO_LOT_ATTR30 = invTransferDetailQuery.TO_LOT_ATTR30 != null || invTransferDetailQuery.FROM_LOT_ATTR30 != null ? invTransferDetailQuery.TO_LOT_ATTR30 : fromLotAttr.LOT_ATTR30;

            // Factory code, storage location, external lot and SKU property follow the same
            // blank-on-both-sides rule as the string lot attributes.
            invTransferDetail.TO_FACTORY_CODE = string.IsNullOrEmpty(invTransferDetailQuery.TO_FACTORY_CODE) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_FACTORY_CODE) ? fromLotAttr.FACTORY_CODE : invTransferDetailQuery.TO_FACTORY_CODE;
            invTransferDetail.TO_STORAGE_LOCATION = string.IsNullOrEmpty(invTransferDetailQuery.TO_STORAGE_LOCATION) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_STORAGE_LOCATION) ? fromLotAttr.STORAGE_LOCATION : invTransferDetailQuery.TO_STORAGE_LOCATION;
            invTransferDetail.TO_EXTERNAL_LOT = string.IsNullOrEmpty(invTransferDetailQuery.TO_EXTERNAL_LOT) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_EXTERNAL_LOT) ? fromLotAttr.EXTERNAL_LOT : invTransferDetailQuery.TO_EXTERNAL_LOT;
            invTransferDetail.TO_SKU_PROPERTY = string.IsNullOrEmpty(invTransferDetailQuery.TO_SKU_PROPERTY) && string.IsNullOrEmpty(invTransferDetailQuery.FROM_SKU_PROPERTY) ? fromLotAttr.SKU_PROPERTY : invTransferDetailQuery.TO_SKU_PROPERTY;
            // For the dates, null and DateTime.MinValue both count as unset. If TO_PRODUCE_DATE
            // and FROM_PRODUCE_DATE are both MinValue, the source lot's PRODUCE_DATE is used. If
            // either one holds a real date, TO_PRODUCE_DATE is kept.
            invTransferDetail.TO_PRODUCE_DATE = invTransferDetailQuery.TO_PRODUCE_DATE != null && invTransferDetailQuery.TO_PRODUCE_DATE != DateTime.MinValue || invTransferDetailQuery.FROM_PRODUCE_DATE != null && invTransferDetailQuery.FROM_PRODUCE_DATE != DateTime.MinValue ? invTransferDetailQuery.TO_PRODUCE_DATE : fromLotAttr.PRODUCE_DATE;
            invTransferDetail.TO_EXPIRE_DATE = invTransferDetailQuery.TO_EXPIRE_DATE != null && invTransferDetailQuery.TO_EXPIRE_DATE != DateTime.MinValue || invTransferDetailQuery.FROM_EXPIRE_DATE != null && invTransferDetailQuery.FROM_EXPIRE_DATE != DateTime.MinValue ? invTransferDetailQuery.TO_EXPIRE_DATE : fromLotAttr.EXPIRE_DATE;
            invTransferDetail.TO_RECEIPT_DATE = invTransferDetailQuery.TO_RECEIPT_DATE != null && invTransferDetailQuery.TO_RECEIPT_DATE != DateTime.MinValue || invTransferDetailQuery.FROM_RECEIPT_DATE != null && invTransferDetailQuery.FROM_RECEIPT_DATE != DateTime.MinValue ? invTransferDetailQuery.TO_RECEIPT_DATE : fromLotAttr.RECEIPT_DATE;
            // The pack check pairs TO_PACK_ID with the unprefixed PACK_ID instead of a FROM_
            // field.
            invTransferDetail.TO_PACK_ID = string.IsNullOrEmpty(invTransferDetailQuery.TO_PACK_ID) && string.IsNullOrEmpty(invTransferDetailQuery.PACK_ID) ? fromLotAttr.PACK_ID : invTransferDetailQuery.TO_PACK_ID;
            invTransferDetail.OWNER_ID = invTransferDetailQuery.OWNER_ID;
            invTransferDetail.SKU_OWNER_ID = invTransferDetailQuery.SKU_OWNER_ID;
            invTransferDetail.SKU_ID = invTransferDetailQuery.SKU_ID;
            // Owner, SKU, FROM_LOT and FROM_KEY_LOT come from the detail and the pick line, so the
            // lot lookup starts from the lot that was actually picked.
            invTransferDetail.FROM_LOT = invTransferPickDetailQuery.LOT;
            invTransferDetail.FROM_KEY_LOT = invTransferPickDetailQuery.KEY_LOT;
            // GetCheckLotAndKeyLot reads the TO_-prefixed fields to produce the target LOT and
            // KEY_LOT. The flag passed to it comes from CheckToLotAttr and is true when every
            // FROM_/TO_ pair that names a LotAttributeDTO property holds equal values.
            var lotAttrDto = CommonMethod.GetCheckLotAndKeyLot(
                                invTransferDetail,
                                TransType.TR,
                                "TO_",
                                null,
                                unity,
                                CheckToLotAttr(invTransferDetail),
                                true);
            invTransferPickDetailQuery.TO_KEY_LOT = lotAttrDto.KEY_LOT;
            invTransferPickDetailQuery.TO_LOT = lotAttrDto.LOT;

            // A return confirm takes the destination location from the caller's item, replacing
            // the one stored on the pick line.
            if (IS_RETURN_CONFIRM)
            {
                invTransferPickDetailQuery.TO_LOC = item.TO_LOC;
            }

            //发现为空直接异常
            if (string.IsNullOrEmpty(invTransferPickDetailQuery.TO_KEY_LOT) || string.IsNullOrEmpty(invTransferPickDetailQuery.TO_LOT))
            {
                throw new BusinessException(C.R("Inv_000106"));
            }

            //库位保存前校验
            locationService.LocValidateCheck(invTransferPickDetailQuery.TO_LOC, LocStrategyOperationType.InvTransBeforeSave, LocStrategyBusinessType.UL, new LocStrategyData()
            {
                Qty = invTransferPickDetailQuery.TRANSFER_QTY,
                LpnId = invTransferPickDetailQuery.TO_LPN_ID,
                CaseId = invTransferPickDetailQuery.TO_CASE_ID,
                SkuId = invTransferPickDetailQuery.SKU_ID,
                OwnerId = invTransferPickDetailQuery.OWNER_ID,
                Loc = invTransferPickDetailQuery.TO_LOC,
                KeyLot = invTransferPickDetailQuery.KEY_LOT,
                OrderId = invTransferPickDetailQuery.TRANSFER_ID
            });

            // The pick line is saved after the empty-lot guard and the destination location check.
            // That check receives the quantity being confirmed (partQty after a split) and the
            // source KEY_LOT, not the new TO_KEY_LOT.
            invTransferPickDetailRepository.Update(invTransferPickDetailQuery);

            // The detail status is recomputed by InvCommonMethod from the transfer ID, the line ID
            // as a string, and the already-adjusted detail.
            invTransferDetailQuery.TRANSFER_STATUS_SC = comm.GetInvTransferDetailStatus(item.TRANSFER_ID, item.LINE_ID.ToString(), unity, invTransferDetailQuery);

            //判断仓库类型
            var cacheManager = CacheManager.GetCache();
            // The session warehouse's database type, uppercased, is the key used to resolve the
            // IOutboundSql implementation for this warehouse.
            var warehouseModel = CommonHelper.GetWarehouseFromSession();
            var dataSync = unity.Resolve<IOutboundSql>(warehouseModel.WH_DATABASE_TYPE.ToUpper());
            // The database-specific update receives the detail and the confirmed quantity. Any
            // affected-row count other than exactly 1 aborts the confirm.
            if (dataSync.InvTransferPickUpdateInvTransferDetail(invTransferDetailQuery, transferQty) != 1)
            {
                throw new BusinessException(C.R("Inv_000086"));
            }

            //执行事务
            transCommand.SaveTransferInvTrans(unity, _unitofWork, invTransferPickDetailQuery, lotAttrDto);

            // The inv_lot row of the source LOT supplies the volume, gross and net weight and unit
            // price passed as stored procedure parameters. It is read after SaveTransferInvTrans
            // has run.
            var lot_Attribute = invLotRepository.GetByID(new object[]
            {
                invTransferPickDetailQuery.LOT
            });
            SP_INVENTORY_EXECUTE exDto = new SP_INVENTORY_EXECUTE();
            exDto.P_VOLUME = lot_Attribute.VOLUME;
            exDto.P_GROSS_WGT = lot_Attribute.GROSS_WGT;
            exDto.P_NET_WGT = lot_Attribute.NET_WGT;
            exDto.P_UNIT_PRICE = lot_Attribute.UNIT_PRICE;
            //执行新库存存储过程
            transCommand.ExecuteSpInventory(
                _unitofWork,
                invTransferPickDetailQuery,
                "inv_transfer_pick_detail",//固定写法
                "Y",
                InvOperationType.TransferConfirm,
                CommonMethod.GetDecValue(invTransferPickDetailQuery.TRANSFER_QTY), exDto);
        }

        #region Private Method
        /// <summary>
        /// Returns true when the detail's target lot attributes equal its source ones. It checks
        /// each FROM_ property whose suffix is a LotAttributeDTO property name against its TO_
        /// counterpart. FROM_ properties without a matching DTO name or TO_ property are skipped.
        /// </summary>
        private bool CheckToLotAttr(inv_transfer_detail detail)
        {
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(inv_transfer_detail)).Where(w => w.Name.StartsWith("FROM_") || w.Name.StartsWith("TO_")).ToList();
            var extensionProperty = ReflectionTool.GetPropertyInfosFromCache(typeof(LotAttributeDTO)).Select(s => s.Name).ToList();

            foreach (var item in properties.Where(w => w.Name.StartsWith("FROM_")))
            {
                var lotfield = item.Name.Replace("FROM_", "");
                if (extensionProperty.Contains(lotfield))
                {
                    var value = properties.FirstOrDefault(f => f.Name == $"TO_{lotfield}");
                    // Both values are passed through IsNull using the FROM_ property's type, then
                    // compared as strings. For example, a null FROM_LOT_ATTR01 and an empty
                    // TO_LOT_ATTR01 both become "" and count as equal. The first mismatch returns
                    // false at once.
                    if (value != null && IsNull(item.GetValue(detail), item.PropertyType).ToString() != IsNull(value.GetValue(detail), item.PropertyType).ToString())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检查来源辅助属性和目标辅助属性是否有变化
        /// </summary>
        private bool CheckToLotAttr(inv_transfer_detail from, inv_transfer_detail to)
        {
            // Compares every TO_ property of two detail objects, not FROM_ against TO_, using
            // object.Equals after IsNull. It returns false at the first differing pair and true
            // when all pairs match.
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(inv_transfer_detail)).Where(w => w.Name.StartsWith("TO_")).ToList();
            foreach (var item in properties)
            {
                if (!object.Equals(IsNull(item.GetValue(from), item.PropertyType), IsNull(item.GetValue(to), item.PropertyType)))
                {
                    return false;
                }
            }
            return true;
        }

        private object IsNull(object obj, Type type)
        {
            if (obj == null)
            {
                if (type == typeof(string))
                {
                    return "";
                }
                else if (type == typeof(decimal) || type == typeof(decimal?))
                {
                    return 0.0m;
                }
                else if (type == typeof(int) || type == typeof(int?))
                {
                    return 0;
                }
                else if (type == typeof(DateTime) || type == typeof(DateTime?))
                {
                    return DateTime.MinValue;
                }
            }
            return obj;
        }
        #endregion
    }
}
