// Stand-in for another system of the suite (SCM.Contract.ConvertValue), which can't be had: declared from its uses in src/.
namespace SCM.Contract.ConvertValue
{
    public enum ContainerStatus
    {
        PartPicked,
        Picked,
        PackagedMergedPallet,
        集货单打印,
    }
}
