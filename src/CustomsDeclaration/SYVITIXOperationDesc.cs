/*
 * Defines two string constants naming the review and cancel-review operations, each carrying
 * display text in a Description attribute.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Holds only const members, which callers read through the type name.
    /// </summary>
    public sealed class SYVITIXOperationDesc
    {
        /// <summary>
        /// SYVITIX 复核状态
        /// </summary>
        [System.ComponentModel.Description("CBD货品复核")]
        public const string PickReview = "PickReview";

        /// <summary>
        /// SYVITIX 取消复核状态
        /// </summary>
        [System.ComponentModel.Description("CBD货品取消复核")]
        public const string PickCancelReview = "PickCancelReview";
    }
}
