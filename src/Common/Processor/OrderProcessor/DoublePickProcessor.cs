/*
 * Records a second pick confirmation on shipping pick lines. Exceute runs the inherited
 * CheckExist, then requires every line to be in Picked status and first picked by someone other
 * than the logged-in user, and only then stamps that user and the current time on each line. The
 * lines come from SetProcessData when it is called before the first read, otherwise from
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
    public class DoublePickProcessor : PickProcessor
    {
        /// <summary>
        /// Null until SetProcessData or the first DPickDatas read; once set, later reads reuse the
        /// same list.
        /// </summary>
        List<shipping_pick_detail> dPickDatas;
        /// <summary>
        /// Captured once in the constructor, so every check and stamp on this instance uses the
        /// same user.
        /// </summary>
        DTO_LOGIN_USER_INFO loginUser;

        public DoublePickProcessor(IWmsWorkContext unity) : base(unity)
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

        private void CheckPickStatus()
        {
            // A single line in any other status rejects the whole batch; an empty list passes.
            if (DPickDatas.Any(a => a.ORDER_STATUS_SC != OrderStatus.Picked))
            {
                throw new BusinessException(string.Format(C.R("存在非{0}状态数据"), C.R("Pick")));
            }
        }

        private void DPick()
        {
            DPickDatas.ForEach(f =>
            {
                f.D_PICKED_BY = loginUser.UserID;
                f.D_PICKED_DATE = DateTime.Now;
            });
        }

        private void CheckPickUser()
        {
            // Throws if any line's first picker is the current user, so the second pick must come
            // from a different person.
            if (DPickDatas.Any(a => a.PICKED_BY == loginUser.UserID))
            {
                throw new BusinessException(string.Format(C.R("DOUBLE_PICK_NOT_EQUAL_PICKBY")));
            }
        }

        public void Exceute()
        {
            // Both checks run before DPick, so a failing check leaves no line stamped.
            this.CheckExist();
            this.CheckPickStatus();
            this.CheckPickUser();
            this.DPick();
        }
    }
}
