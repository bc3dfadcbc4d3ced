// Stand-in for another system of the suite (SCM), which can't be had: declared from its uses in src/.
namespace SCM
{
    public static class MOB7
    {
    }
}
