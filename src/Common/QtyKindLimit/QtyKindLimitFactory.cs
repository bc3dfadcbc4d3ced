namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    /// <summary>
    /// Holds the work context given at construction; no factory method is defined here.
    /// </summary>
    public class QtyKindLimitFactory:IQtyKindLimitFactory
    {
        private readonly Quantum.Framework.IWmsWorkContext unity;

        public QtyKindLimitFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
