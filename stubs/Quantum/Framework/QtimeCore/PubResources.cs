// Stand-in for the maker's framework (Quantum.Framework.QtimeCore), which can't be had: resource keys. There are no resource
// texts in this build, so each key's value is its own name (pass it to C.R to show it).
namespace Quantum.Framework.QtimeCore
{
    public static class PubResources
    {
        public const string AbnormalData = nameof(AbnormalData);
        public const string PostingDetaislCantNotRevokeReview = nameof(PostingDetaislCantNotRevokeReview);
    }
}
