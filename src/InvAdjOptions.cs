/*
 * Carries one settable string option, AdjType, which stays null until assigned.
 */
namespace SCM.WMS7.Service
{
    public class InvAdjOptions
    {
        public string AdjType { get; set; }
    }
}
