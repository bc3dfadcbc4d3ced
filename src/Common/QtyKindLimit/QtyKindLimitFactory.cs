namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    /// <summary>
    /// Makes the calculator for a number of kinds (lots) an allocation may take.
    /// </summary>
    public class QtyKindLimitFactory:IQtyKindLimitFactory
    {
        private readonly Quantum.Framework.IWmsWorkContext unity;

        public QtyKindLimitFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// One kind: the single kind that covers the target; two kinds: one kind when that is
        /// enough, else the pair that covers it.
        /// </summary>
        public IQtyKindLimit Create(int kindQty)
        {
            switch (kindQty)
            {
                case 1:
                    return new QtyOneKindLimit();
                case 2:
                    return new QtyTwoKindLimit(new QtyOneKindLimit());
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(kindQty), kindQty, "Only one or two kinds are supported.");
            }
        }
    }
}
