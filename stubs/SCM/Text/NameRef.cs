// Stand-in for another system of the suite (SCM.Text), which can't be had: declared from its uses in src/.
namespace SCM.Text
{
    public class NameRef<T1, T2>
    {
    }
}
