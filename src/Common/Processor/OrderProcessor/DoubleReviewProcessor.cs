/*
 * Records a second review on shipping pick lines, in the same way as the double pick. Exceute runs
 * the inherited CheckExist, then requires every line to be in Reviewed status and reviewed by
 * someone other than the logged-in user, and only then stamps that user and the current time as
 * the second reviewer. The lines come from SetProcessData or, when it was not called, from
 * relatedData.GetPicks on first access.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class DoubleReviewProcessor : ReviewProcessor
    {
        /// <summary>
        /// Null until SetProcessData or the first DPickDatas read; a list passed in before that
        /// read replaces the loaded picks.
        /// </summary>
        List<shipping_pick_detail> dPickDatas;
        DTO_LOGIN_USER_INFO loginUser;

        public DoubleReviewProcessor(IWmsWorkContext unity) : base(unity)
        {
            loginUser = UserContext.GetLoginUser();
        }

        public List<shipping_pick_detail> DPickDatas
        {
            get
            {
                if (dPickDatas == null)
                {
                    dPickDatas = relatedData.GetPicks();
                }
                return dPickDatas;
            }
        }

        public void SetProcessData(List<shipping_pick_detail> picks)
        {
            dPickDatas = picks;
        }

        private void CheckReviewStatus()
        {
            // Any one line not in Reviewed status rejects all lines; an empty list passes.
            if (DPickDatas.Any(a => a.ORDER_STATUS_SC != OrderStatus.Reviewed))
            {
                throw new BusinessException(string.Format(C.R("存在非{0}状态数据"), C.R("Review")));
            }
        }

        private void CheckReviewUser()
        {
            // Compares against REVIEWER, so the person who did the first review cannot also do the
            // second.
            if (DPickDatas.Any(a => a.REVIEWER == loginUser.UserID))
            {
                throw new BusinessException(string.Format(C.R("DOUBLE_REVIEW_NOT_EQUAL_REVIEWBY")));
            }
        }

        private void DReview()
        {
            // Every line gets the same user, but DateTime.Now is read separately for each line, so
            // the times can differ slightly.
            DPickDatas.ForEach(f =>
            {
                f.D_REVIEWED_BY = loginUser.UserID;
                f.D_REVIEWED_DATE = DateTime.Now;
            });
        }

        public void Exceute()
        {
            this.CheckExist();
            // Status and user checks come before DReview, so a rejected batch is never partly
            // stamped.
            this.CheckReviewStatus();
            this.CheckReviewUser();
            this.DReview();
        }
    }
}
