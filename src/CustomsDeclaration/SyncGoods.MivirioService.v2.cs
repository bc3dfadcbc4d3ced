/*
 * Loads LPN detail rows for a set of case IDs into shared state and validates them against a
 * status, a single owner and the expected quantities of a receipt. It can then stamp them with a
 * matched status, the login user and one timestamp. SetLpnDetails must run first, because every
 * check and the update read _lpnDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class MivirioService : IMivirioService
    {
        private CrudRepositoryBase _repo;

        private Quantum.Framework.IWmsWorkContext _unity;

        private UnitOfWork<scmwmsContext> _unitOfWork;

        private Common.EFEx.UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        private List<string> _caseIds;

        private List<lpn_detail> _lpnDetails;

        private DTO_LOGIN_USER_INFO _loginUser;

        /// <summary>
        /// Replaces _lpnDetails with every row whose CASE_ID is in caseIds, loaded without
        /// tracking.
        /// </summary>
        private void SetLpnDetails(List<string> caseIds)
        {
            _lpnDetails = _repo.GetByQuery<lpn_detail>(n => caseIds.Contains(n.CASE_ID), isNoTracking: true);
        }

        /// <summary>
        /// An empty list passes, and the message lists each failing case ID once.
        /// </summary>
        private void CheckLpnDetailStatus(int status)
        {
            if (_lpnDetails.Any(n => n.STATUS != status))
            {
                var caseArr = string.Join(",", _lpnDetails.Where(n => n.STATUS != status).Select(n => n.CASE_ID).Distinct());

                throw new BusinessException(C.R("LPN_DETAIL") + "-" + C.R("CASE_ID") + "-" + caseArr + ",非开放状态");
            }
        }

        /// <summary>
        /// Passes only when all rows share one owner equal to ownerId, so rows {A, A} pass for A
        /// but {A, B} throw. An empty list yields null, which fails unless ownerId is null.
        /// </summary>
        private void CheckLpnDetailOwner(string ownerId)
        {
            var ownerIdArr = _lpnDetails.Select(n => n.OWNER_ID).Distinct();

            if (ownerIdArr.Count() > 1 || ownerIdArr.FirstOrDefault() != ownerId)
            {
                throw new BusinessException(C.R("LPN_DETAIL") + "-" + C.R("CASE_ID") + "-" + C.R("OWNER_ID") + ",不一致");
            }
        }

        private void CheckLpnDetailQty(ReceiptEditDTO editDTO)
        {
            foreach (var lpnDetail in _lpnDetails.GroupBy(n => new { n.CASE_ID, n.SKU_ID }))
            {
                if (lpnDetail.Sum(n => n.QTY) != editDTO.ReceiptDetailList.Where(n => n.SKU_ID == lpnDetail.Key.SKU_ID && n.CASE_ID == lpnDetail.Key.CASE_ID).Sum(n => n.EXPECTED_QTY))
                {
                    throw new BusinessException(lpnDetail.Key.SKU_ID + "-" + lpnDetail.Key.CASE_ID + ",数据不匹配");
                }
            }
        }

        public void UpdateLpnDetails(CacheReceiptRelatedData releatedData)
        {
            var status = EnumExtensions.Ordinal(LpnDetailStatus.已匹配SKU);
            // Read once so every row gets the same UPDATED_DATE.
            var now = DateTime.Now;

            foreach (var lpnDetail in _lpnDetails)
            {
                lpnDetail.STATUS = status;
                lpnDetail.UPDATED_BY = _loginUser.UserID;
                lpnDetail.UPDATED_DATE = now;
            }
        }

        /// <summary>
        /// Fills ORDER_FROM_SC only when null or empty and returns the same instance.
        /// </summary>
        private ShippingOrderEditDTO FullOrderInfo(ShippingOrderEditDTO order)
        {
            if (string.IsNullOrEmpty(order.ORDER_FROM_SC))
            {
                order.ORDER_FROM_SC = "FromEdi";
            }

            return order;
        }
    }
}
