using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Core.Model.Enums;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonEntityClass.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.EnumsFrameWork;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Framework.Utilities;
using Quantum.FrameWorkCore.Localization;
using Quantum.FrameWorkCore.Localization.Resource;
using Quantum.FrameWorkCore.Migrations;
using Quantum.FrameWorkCore.NetCoreUtility;
using Quantum.FrameWorkCore.Serializable;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.HtmlHelperFrw;
using Autofac;
using Dapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Nest;
using Quantum.Framework.Infrastructure.DTOs.Enum;
using SCM.Common;
using SCM.Common.DTOFramework;
using SCM.Common.Enums;
using SCM.Common.Exceptions;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.WebWork.ExceptionEx;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Exceptions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Process;
using SCM.WMS7.Resources;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Query;
using SCM.WMS7.StandardSKU.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {

#if CANNOT_COMPILE // never called; CheckToLpn, GetVinventoryList (rotation-rule stock list) and GenerateInvTransferDetail are written nowhere in the tree
        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 单货品
        /// </summary>
        /// <param name="InvDTO"></param>
        /// <returns></returns>
        public List<string> CreateInvMove(ApiInvDTO InvDTO)
        {
            CheckToLpn(InvDTO.TO_LPN);
            CheckMoveQty(InvDTO.MOVE_QTY);
            List<string> allowateToLocs = new List<string>();
            // 如果箱已经使用那么不允许使用
            if (_repo.GetByQuery<inv_lot_loc_lpn_case>(s => s.LPN_ID == InvDTO.TO_LPN && s.INV_QTY > 0).Any())
            {
                throw new BusinessException("CustomsDeclaration_000073".R());
            }
            // 如果箱子已存在没作废的移动单就不允许保存，除非此移动单已作废
            if (_repo.GetByQuery<inv_move_pick_detail>(i => i.TO_LPN_ID == InvDTO.TO_LPN && i.MOVE_STATUS_SC == InvMoveStatus.New).Any())
            {
                throw new BusinessException("CustomsDeclaration_000074".R());
            }
            // The checks above run before the transaction starts, so two concurrent calls for the
            // same box can both pass them.
            var dataTrans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var rotationRuleId = GetRotationRuleId(InvDTO.OWNER_ID, InvDTO.SKU_ID);
                var invList = GetVinventoryList(InvDTO, rotationRuleId);
                if (invList == null || !invList.Any())
                {
                    throw new BusinessException("未查询到符合条件的库存".R());
                }
                //校验可移动数量
                decimal? canMoveQty = invList.Sum(f => f.INV_QTY - f.ALLOCATED_QTY - f.PICKED_QTY - f.PUTAWAY_QTY - f.HOLD_QTY);
                decimal origalMoveQty = InvDTO.MOVE_QTY;
                if (canMoveQty < origalMoveQty)
                {
                    throw new BusinessException("库存数量少于移动数量".R());
                }
                var skuModel = _repo.Get<sku_rule>(p => p.OWNER_ID == InvDTO.OWNER_ID && p.SKU_ID == InvDTO.SKU_ID);
                //支持半衰判断是否做拣货动作
                List<inv_transfer_pick_detail> invTransferPickList = new List<inv_transfer_pick_detail>();
                // Only items flagged for shelf life go through a transfer pick first, and the move
                // details are then built from those picks rather than straight from inventory.
                if ("Y" == skuModel?.IS_SHELF_LIFE)
                {
                    //产生拣货明细，动态编辑拣单
                    var invTransferService = _unity.Resolve<InvTransferService>();
                    var invTransferEditDto = GenerateInvTransferEditDto(InvDTO.OWNER_ID);
                    invTransferService.SetData(invTransferEditDto, true, "Y");
                    var invTransferDetailList = GenerateInvTransferDetail(InvDTO, invList);
                    invTransferService.AddDetails(invTransferDetailList, "Y", "N");
                    invTransferService.AddComplatedDetails();
                    invTransferPickList = invTransferService.PickDetails;
                }
                // 初始化移动单
                var invMoveService = _unity.Resolve<InvMoveService>();
                var invMoveEditDto = GenerateMoveOrder(InvDTO.OWNER_ID);
                invMoveService.SetData(invMoveEditDto, true);
                List<InvMoveDetailEditDTO> targetMoveDetialList = null;
                // This must test the same flag as the transfer step above, because
                // invTransferPickList stays empty for other items and would yield no move details.
                if ("Y" == skuModel?.IS_SHELF_LIFE)
                {
                    targetMoveDetialList = GenerateMoveDetail(InvDTO.TO_LPN, invTransferPickList);
                }
                else
                {
                    targetMoveDetialList = GenerateMoveDetail(InvDTO.OWNER_ID, InvDTO.SKU_ID, InvDTO.TO_LPN, InvDTO.MOVE_QTY, invList);
                }
                var createRs = invMoveService.AddDetails(targetMoveDetialList); //对应PageInvMove的保存按钮事件
                if (createRs.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(createRs.First(f => f.IS_OK == "N").ERROR_MSG);
                }
                //锁定建议库位计算
                using (var id = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CalculationAdviseLoc", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                {
                    id.SetWhId(CommonMethod.GetWhGid(_unity));
                    id.Lock();
                    invMoveService.CalculationAdviseLoc();
                }
                createRs = invMoveService.AllocateMain(); //分配逻辑
                if (createRs.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(createRs.First(f => f.IS_OK == "N").ERROR_MSG);
                }
                // Every allocated target location is put on Hold within the same transaction, so a
                // failure at any point rolls back both the move and the location holds.
                allowateToLocs = invMoveService.PickDetails.Select(p => p.TO_LOC).ToList();
                var locService = _unity.Resolve<ILocationService>();
                foreach (var allowateToLoc in allowateToLocs) 
                {
                    locService.SetParam(allowateToLoc);
                    // The location status check is turned off before each update, so a target
                    // already in an unusual status does not stop the hold from being set.
                    locService.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    locService.UpdateLocationStatus(LocationStatus.Hold.ToString());
                }
                _unitofWork.Commit(true);
                dataTrans.Commit();
            }
            catch (Exception ex)
            {
                dataTrans.Rollback();
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
            }
            finally
            {
                dataTrans.Dispose();
            }
            return allowateToLocs;
        }
#endif

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 生成移动单明细
        /// </summary>
        /// <param name="toLpn"></param>
        /// <param name="invTransferPickList"></param>
        /// <returns></returns>
        private List<InvMoveDetailEditDTO> GenerateMoveDetail(string toLpn, List<inv_transfer_pick_detail> invTransferPickList)
        {
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();
            // One move detail is created per transfer pick, moving that pick's quantity from its
            // location, box and case into toLpn under the pick's target lot.
            foreach (var detail in invTransferPickList)
            {
                result.Add(new InvMoveDetailEditDTO
                {
                    MOVE_QTY = detail.TRANSFER_QTY,
                    LOC = detail.LOC,
                    LPN_ID = detail.LPN_ID,
                    CASE_ID = detail.CASE_ID,
                    LOT = detail.TO_LOT,
                    MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New,
                    TO_CASE_ID = "",
                    TO_LPN_ID = toLpn,
                    SKU_ID = detail.SKU_ID,
                    OWNER_ID = detail.OWNER_ID,
                    SKU_OWNER_ID = detail.SKU_OWNER_ID,
                    CREATED_BY = LoginUser.UserName,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_BY = LoginUser.UserName,
                    UPDATED_DATE = DateTime.Now
                });
            }
            return result;
        }

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 初始化转移单
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private InvTransferEditDTO GenerateInvTransferEditDto(string ownerId)
        {
            return new InvTransferEditDTO
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                TRANSFER_MODE_SC = "RFTransfer",
                ORDER_FROM_SC = "FromManual",
                TRANSFER_REASON_SC = "Normal"
            };
        }

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 获取轮库原则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private string GetRotationRuleId(string ownerId, string skuId)
        {
            // The item-level rotation rule wins; the owner's rule is used only when the item's
            // rule is missing or empty, and null is returned if neither exists.
            string result = _repo.Get<sku_rule>(w => w.OWNER_ID == ownerId && w.SKU_ID == skuId)?.ROTATION_RULE_ID;
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            result = _repo.Get<owner>(w => w.OWNER_ID == ownerId)?.ROTATION_RULE_ID;
            return result;
        }

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 产生移动明细
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLpn"></param>
        /// <param name="origalMoveQty"></param>
        /// <param name="invList"></param>
        /// <returns></returns>
        private List<InvMoveDetailEditDTO> GenerateMoveDetail(string ownerId, string skuId, string toLpn, decimal origalMoveQty, List<vinventory> invList)
        {
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();
            decimal moveQty = origalMoveQty;
            foreach (var inv in invList)
            {
                // Once the requested quantity is covered, the remaining rows are skipped, so no
                // detail with a zero quantity is produced after the target is met.
                if (moveQty <= 0)
                {
                    break;
                }
                InvMoveDetailEditDTO invMoveDetailEditDTO = new InvMoveDetailEditDTO();
                // Each inventory row's movable quantity is on-hand minus allocated, picked,
                // putaway and held.
                decimal invCanMoveQty = (inv.INV_QTY - inv.ALLOCATED_QTY - inv.PICKED_QTY - inv.PUTAWAY_QTY - inv.HOLD_QTY);
                decimal currentQty = 0;
                // Rows are consumed in the order returned by GetVinventoryList, so that order
                // decides which stock is split first. Example: request 10, rows with 4 and 8
                // movable give details of 4 and 6, and the loop then stops.
                if (moveQty > invCanMoveQty)//还需要移动，取当前库存最大值
                {
                    moveQty -= invCanMoveQty;
                    currentQty = invCanMoveQty;
                }
                else//使用当前库存剩余
                {
                    currentQty = moveQty;
                    moveQty -= moveQty;
                }

                invMoveDetailEditDTO.MOVE_QTY = currentQty;
                invMoveDetailEditDTO.LOC = inv.LOC;
                invMoveDetailEditDTO.LPN_ID = inv.LPN_ID;
                invMoveDetailEditDTO.CASE_ID = inv.CASE_ID;
                invMoveDetailEditDTO.LOT = inv.LOT;
                invMoveDetailEditDTO.MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New;
                invMoveDetailEditDTO.TO_CASE_ID = "";
                invMoveDetailEditDTO.TO_LPN_ID = toLpn;
                invMoveDetailEditDTO.SKU_ID = skuId;
                invMoveDetailEditDTO.OWNER_ID = ownerId;
                invMoveDetailEditDTO.SKU_OWNER_ID = ownerId;
                invMoveDetailEditDTO.CREATED_BY = LoginUser.UserName;
                invMoveDetailEditDTO.CREATED_DATE = DateTime.Now;
                invMoveDetailEditDTO.UPDATED_BY = LoginUser.UserName;
                invMoveDetailEditDTO.UPDATED_DATE = DateTime.Now;
                result.Add(invMoveDetailEditDTO);
            }
            return result;
        }

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 初始化移动单
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private InvMoveEditDTO GenerateMoveOrder(string ownerId)
        {
            return new InvMoveEditDTO
            {
                MOVE_MODE_SC = "RFMove",
                MOVE_STATUS_SC = SCM.WMS7.DTO.Enum.InvMoveStatus.New,
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_DATE = DateTime.Now,
                WH_ID = _whModel.WH_GID,
                CREATED_BY = LoginUser.UserName,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = LoginUser.UserName,
                UPDATED_DATE = DateTime.Now
            };
        }

        /// <summary>
        /// 根据分拣互动箱货品数量，移动业务货品-分配按照拆箱处理
        /// 校验移动数量
        /// </summary>
        /// <param name="moveQty"></param>
        private void CheckMoveQty(decimal moveQty)
        {
            // Negative quantities are rejected here as well as zero.
            if (moveQty <= 0)
            {
                throw new BusinessException("移动数量不能为0".R());
            }
        }
    }
}
