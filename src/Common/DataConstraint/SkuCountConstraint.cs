/*
 * Compares a count supplied by the subclass against a limit, using an operator string set by Init.
 */
namespace SCM.WMS7.Service.Common.DataConstraint
{
    public abstract class SkuCountConstraint : IDataConstraint
    {
        protected abstract int GetCount(string data);
        string operation;
        int count;
        public void Init(string operation, int count)
        {
            this.operation = operation;
            this.count = count;
        }

        public bool IsAvailable(string data)
        {
            int locSkuCount = GetCount(data);
            // Only "=", "==", "≥" and "≤" are recognised; any other operator, including null
            // before Init, returns false. Example: a count of 3 with "≤" and 5 is available.
            switch (operation)
            {
                case "=":
                case "==":
                    return locSkuCount == count;
                case "≥":
                    return locSkuCount >= count;
                case "≤":
                    return locSkuCount <= count;
            }
            return false;
        }
    }
}
