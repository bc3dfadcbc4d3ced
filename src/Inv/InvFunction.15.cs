/*
 * Places a hold on stock by inserting an inv_hold row and a matching hold transaction record, then
 * running the inventory update with the held quantity. Both overloads follow the same path. They
 * resolve services from the work context and fill the SKU name. They find the inventory row by
 * lot, location, LPN and case, and throw when it is missing or the hold exceeds its available
 * quantity. Then they stamp hold fields on the DTO, map it to the entity and insert. The first
 * overload inserts directly. The second queues inserts on a UnitOfWorkWrap and can skip the lookup
 * when holding all stock.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Ext;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Sql;
using SCM.WMS7.Service.ControlPoint;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        #region [库存持有操作]

        public void ExecuteInvHold(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitofWork, InvHoldEditDTO item, string userID)
        {
            var invRepo = unity.Resolve<CrudRepository<Model.Models.inv_hold>>();
            var vInvRepo = unity.Resolve<CrudRepository<Model.Models.vinventory>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            // A missing SKU is tolerated: SKU_NAME keeps the caller's value and WH_ID later
            // becomes null through sku?.WH_ID.
            var sku = skuRepository.GetByID(item.SKU_OWNER_ID, item.SKU_ID);
            if (sku != null)
            {
                item.SKU_NAME = sku.SKU_NAME;
            }
            // Only the first matching inventory row is used.
            var invObj = vInvRepo.GetByQuery(q => q.LOT == item.LOT && q.LOC == item.LOC && q.LPN_ID == item.LPN_ID && q.CASE_ID == item.CASE_ID).FirstOrDefault();
            if (invObj == null)
                throw new BusinessException(C.R("Inv_000107"));
            // A hold equal to the available quantity passes, so holding 5 of 5 succeeds while
            // holding 6 of 5 throws.
            if (item.HOLD_QTY.GetDecValue() > invObj.AVAILABLE_QTY.GetDecValue())
                throw new BusinessException(C.R("Inv_000108"));

            // A new hold starts with nothing released and in Hold status.
            item.UNHOLD_QTY = 0;
            item.HOLD_STATUS_SC = HoldStatus.Hold;
            // A caller-supplied HOLD_ID is kept, and only an empty one draws the next number from
            // the INV_HOLD sequence.
            if (string.IsNullOrEmpty(item.HOLD_ID))
                item.HOLD_ID = nextNumGenService.GenNextNumStr("INV_HOLD");
            item.HOLD_BY = userID;
            item.HOLD_DATE = DateTime.Now;
            item.UPDATED_BY = userID;
            var inv_hold = WmsAutoMapper.Mapper.Map<InvHoldEditDTO, Model.Models.inv_hold>(item);
            AutoFillModelData(inv_hold);
            // The location keys are copied from the inventory row found, so the stored hold
            // matches the stock that was checked rather than the DTO's own values.
            inv_hold.LOT = invObj.LOT;
            inv_hold.KEY_LOT = invObj.KEY_LOT;
            inv_hold.LOC = invObj.LOC;
            inv_hold.LPN_ID = invObj.LPN_ID;
            inv_hold.CASE_ID = invObj.CASE_ID;
            inv_hold.WH_ID = sku?.WH_ID;
            CommonMethod.ConvertNULL(inv_hold, true);
            AutoFillModelData(inv_hold);

            invRepo.Insert(inv_hold);

            item.CheckQty();

            //创建库存持有操作记录
            invTransRecord.InsertInvHoldTrans(unity,_unitofWork, inv_hold,null,invObj);

            // The inventory update runs only after the hold row and its transaction record have
            // been created, using the held quantity and the Hold operation type.
            invTransRecord.ExecuteSpInventory(_unitofWork, item, "InvHoldEditDTO", "N", InvOperationType.Hold,
                    item.HOLD_QTY.GetDecValue());

        }

        public void ExecuteInvHold(IWmsWorkContext unity, UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWork, InvHoldEditDTO item, string userId, Model.Models.lot_attribute lot, bool isAllInv = false)
        {
            var invRepo = unity.Resolve<CrudRepository<Model.Models.inv_hold>>();
            var vInvRepo = unity.Resolve<CrudRepository<Model.Models.vinventory>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var owner = unity.Resolve<CacheOwnerInfo>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            // The SKU is looked up through cached owner data, and only when the caller left
            // SKU_NAME empty.
            if (string.IsNullOrEmpty(item.SKU_NAME))
            {
                var sku = owner.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                if (sku != null)
                {
                    item.SKU_NAME = sku.SKU_NAME;
                }
            }
            vinventory invObj = null;
            // When holding all inventory, the lookup and both quantity checks are skipped.
            // HOLD_QTY is taken from the DTO's AVAILABLE_QTY, and invObj stays null, so the
            // location keys keep their mapped DTO values.
            if (!isAllInv)
            {
                invObj = vInvRepo.GetByQuery(q =>
                        q.LOT == item.LOT && q.LOC == item.LOC && q.LPN_ID == item.LPN_ID && q.CASE_ID == item.CASE_ID)
                    .FirstOrDefault();
                if (invObj == null)
                    throw new BusinessException(C.R("Inv_000107"));
                if (item.HOLD_QTY.GetDecValue() > invObj.AVAILABLE_QTY.GetDecValue())
                    throw new BusinessException(C.R("Inv_000108"));
            }
            else
            {
                item.HOLD_QTY = item.AVAILABLE_QTY;
            }

            // A caller-supplied HOLD_IDENTITY is kept; an empty one falls back to this service's
            // HoldIdentity.
            if (string.IsNullOrEmpty(item.HOLD_IDENTITY))
            {
                item.HOLD_IDENTITY = this.HoldIdentity;
            }
            item.UNHOLD_QTY = 0;
            item.HOLD_STATUS_SC = HoldStatus.Hold;
            if (string.IsNullOrEmpty(item.HOLD_ID))
                item.HOLD_ID = nextNumGenService.GenNextNumStr("INV_HOLD");
            item.HOLD_BY = userId;
            item.HOLD_DATE = DateTime.Now;
            item.UPDATED_BY = userId;
            var invHold = WmsAutoMapper.Mapper.Map<InvHoldEditDTO, Model.Models.inv_hold>(item);
            AutoFillModelData(invHold);
            if (invObj != null)
            {
                invHold.LOT = invObj.LOT;
                invHold.KEY_LOT = invObj.KEY_LOT;
                invHold.LOC = invObj.LOC;
                invHold.LPN_ID = invObj.LPN_ID;
                invHold.CASE_ID = invObj.CASE_ID;
            }

            // The warehouse comes from the work context here, not from the SKU as in the other
            // overload.
            invHold.WH_ID = CommonMethod.GetWhGid(unity);
            CommonMethod.ConvertNULL(invHold, true);
            AutoFillModelData(invHold);

            unitofWork.Insert(invHold);

            //创建库存持有操作记录
            unitofWork.Insert(invTransRecord.BuildInvHoldTrans(unity, unitofWork.UnitOfWork, invHold, lot, invObj));

            // Passing the wrap's ExecuteSql as updateSql routes the inventory update SQL through
            // the same wrap as the queued inserts.
            invTransRecord.ExecuteSpInventory(unitofWork.UnitOfWork, item, "InvHoldEditDTO", "N", InvOperationType.Hold,
                 item.HOLD_QTY.GetDecValue(), updateSql: unitofWork.ExecuteSql);

        }
        #endregion
    }
}
