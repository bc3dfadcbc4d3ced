// Stand-in for another system of the suite (SCM.Contract.TMS7.Enum), which can't be had: declared from its uses in src/.
namespace SCM.Contract.TMS7.Enum
{
    public enum PtMaster
    {
        Finished,
    }
}
