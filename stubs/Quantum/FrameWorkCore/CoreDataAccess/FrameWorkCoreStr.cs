// Stand-in for the maker's framework (Quantum.FrameWorkCore.CoreDataAccess), which can't be had: resource keys. There are no resource
// texts in this build, so each key's value is its own name (pass it to C.R to show it).
namespace Quantum.FrameWorkCore.CoreDataAccess
{
    public static class FrameWorkCoreStr
    {
        public const string ContainerNotPickComplete = nameof(ContainerNotPickComplete);
        public const string CaseAlreadyLoaded = nameof(CaseAlreadyLoaded);
        public const string OrderNotExist = nameof(OrderNotExist);
        public const string OrderNotInShipped = nameof(OrderNotInShipped);
        public const string OrderWithinNoPickedItem = nameof(OrderWithinNoPickedItem);
        public const string QtyOfPickedCaseNotMatch = nameof(QtyOfPickedCaseNotMatch);
        public const string InconsistentWtId = nameof(InconsistentWtId);
        public const string CustomerNotFind = nameof(CustomerNotFind);
        public const string ContainerTypeCodeMapping = nameof(ContainerTypeCodeMapping);
        public const string NotExistContainerTypeCode = nameof(NotExistContainerTypeCode);
        public const string BarCodeExists = nameof(BarCodeExists);
        public const string Overreceiving = nameof(Overreceiving);
        public const string InconsistencyWithTheOriginalNumberOfBoxes = nameof(InconsistencyWithTheOriginalNumberOfBoxes);
        public const string InconsistentClientNumber = nameof(InconsistentClientNumber);
        public const string WeightError = nameof(WeightError);
    }
}
