/*
 * Declares no members, so an instance carries no query values.
 */
namespace SCM.WMS7.DTO.Base
{
    public class SonyOrderReviewQuery
    {
    }
}
