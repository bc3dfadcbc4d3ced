using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.DTO.Inv.MoveSave
{
    /// <summary>
    /// Logger of the interface commits of inventory documents (called in the background once a
    /// move has allocated lines; it is handed only the id, no work context, so it logs and saves nothing).
    /// </summary>
    public static class InterfaceCommitLogger
    {
        /// <summary>Writes a business log line (under the move id) that move <paramref name="moveId"/> was committed to the interface.</summary>
        public static void CommitMove(string moveId)
        {
            LogEx.LogInfoByTransactionId($"Interface commit: inv_move {moveId} allocated", moveId, false, true);
        }
    }
}
