// Stand-in for another system of the suite (SCM.Contract.Common.Enums), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Common.Enums
{
    public enum MoveMode
    {
        STMove,
    }
}
