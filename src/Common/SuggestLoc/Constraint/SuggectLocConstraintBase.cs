/*
 * Gives every location constraint the same shape. Subclasses get the location-inventory provider
 * and the request through this constructor and set _nowConstraintName in their own constructor. On
 * failure they record a reason with SetInvaildMsg before IsValid returns false.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    public abstract class SuggectLocConstraintBase
    {
        protected ILocInvVailditionProvide locInvVaildition;
        protected SuggestLocRequestDTO request;
        /// <summary>
        /// Stays null unless a subclass constructor assigns it; ConstraintName returns it
        /// unchanged.
        /// </summary>
        protected string _nowConstraintName;
        /// <summary>
        /// 是否验证通过
        /// </summary>
        /// <returns></returns>
        public abstract bool IsValid();
        public SuggectLocConstraintBase(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request)
        {
            this.locInvVaildition = locInvVaildition;
            this.request = request;
        }
        /// <summary>
        /// 验证通过返回为null
        /// 否则返回验证失败原因
        /// </summary>
        public string InvaildMsg { get; private set; }
        /// <summary>
        /// Each call overwrites the earlier message, and nothing sets it back to null, so a later
        /// passing IsValid call on the same instance leaves the old text in place.
        /// </summary>
        protected void SetInvaildMsg(string msg)
        {
            this.InvaildMsg = msg;
        }
        public string ConstraintName => _nowConstraintName;
    }
}
