/*
 * Picks the reader for the last passage used from the putaway type.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using StringExtension;

    /// <summary>
    /// 上架时获取最后一次分配的巷道
    /// </summary>
    public class PutawayPassageFactory
    {
        private IWmsWorkContext unity;

        public PutawayPassageFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Matches the exact strings "Receipt" and "Move". Any other value, including null, gives
        /// PutawayPassageNone, so passage ordering starts at 1.
        /// </summary>
        public IPutawayPassage CreatePutawayPassage(string putawayType)
        {
            IPutawayPassage putawayPassage = null;
            switch (putawayType)
            {
                case "Receipt":
                    putawayPassage = new PutawayPassageReceipt(unity);
                    break;
                case "Move":
                    putawayPassage = new PutawayPassageMove(unity);
                    break;
                default:
                    putawayPassage = new PutawayPassageNone(unity);
                    break;
            }
            return putawayPassage;
        }
    }
}
