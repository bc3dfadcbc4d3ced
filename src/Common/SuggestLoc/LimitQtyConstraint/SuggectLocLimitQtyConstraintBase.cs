/*
 * Base for a singly linked chain of quantity limits. Each link computes its own limit from the
 * shared location data and the request, and GetLimitQty returns the smallest limit along the
 * chain. A link that yields zero records its message and ends the walk there. InvaildMsg returns
 * the first message found from the head downward, so read it after GetLimitQty.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint
{
    public abstract class SuggectLocLimitQtyConstraintBase
    {
        #region 构造函数
        public SuggectLocLimitQtyConstraintBase(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request)
        {
            this.locInvVaildition = locInvVaildition;
            this.request = request;
        }
        #endregion

        #region 属性
        protected decimal LimitQty { get; private set; }
        public string InvaildMsg
        {
            get
            {
                if (string.IsNullOrEmpty(invaildMsg))
                {
                    if (next == null)
                        return null;
                    return next.InvaildMsg;
                }
                return invaildMsg;
            }
            private set => invaildMsg = value;
        }
        #endregion

        #region 抽象函数
        protected abstract decimal GetLimitQty(SuggestLocRequestDTO request);
        protected abstract void SetLimitInValidMsg();
        #endregion
        #region  public方法
        /// <summary>
        /// With links 50, 20 and 0, the third sets its message and returns 0, the second returns
        /// min(20, 0) and the head returns min(50, 0), so the result is 0. A zero link never calls
        /// its successor.
        /// </summary>
        public decimal GetLimitQty()
        {
            LimitQty = GetLimitQty(request);
            if (LimitQty == 0 || next == null)
            {
                if (LimitQty == 0)
                {
                    SetLimitInValidMsg();
                }
                return LimitQty;
            }

            return Math.Min(LimitQty, next.GetLimitQty());
        }

        protected void SetInvaildMsg(string msg)
        {
            InvaildMsg = msg;
        }


        public void SetNext(SuggectLocLimitQtyConstraintBase next)
        {
            this.next = next;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// Returns 0 when total is 0, totalQty when sigle is 0, and otherwise total / sigle; for
        /// example 100 and 25 give 4.
        /// </summary>
        protected decimal GetSuplureQty(decimal total,decimal sigle,decimal totalQty)
        {
            if (total == 0)
            {
                return 0;
            }
            if (sigle == 0)
            {
                return totalQty;
            }
            return total / sigle;
        }


        #endregion
        /// <summary>
        /// Next link in the chain, or null on the last link; the builder links the constraints
        /// through SetNext.
        /// </summary>
        protected SuggectLocLimitQtyConstraintBase next;
        protected ILocInvVailditionProvide locInvVaildition;
        protected SuggestLocRequestDTO request;
        string invaildMsg;
    }
}
