/*
 * Creates an ICopy handler for a table name through CommonMethod.MakeInstance, passing "Copy" and
 * objs along, and returns null when the name is null or empty or no handler comes back.
 */
namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    public class MultiWhCopyFactory
    {
        public static ICopy CreateInstance(string tblName, params object[] objs)
        {
            if (string.IsNullOrEmpty(tblName))
                return null;

            ICopy handler = CommonMethod.MakeInstance<ICopy>(null, tblName, "Copy", objs);
            if (handler == null)
                return null;

            return handler;
        }
    }
}
