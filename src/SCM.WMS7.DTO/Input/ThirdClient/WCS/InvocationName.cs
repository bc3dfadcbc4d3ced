/*
 * Holds one invocation name, inv_move_pick_detail, whose value equals its identifier.
 */
namespace SCM.WMS7.DTO.Input.ThirdClient.WCS
{
    public static class InvocationName
    {
        public const string inv_move_pick_detail = "inv_move_pick_detail";
    }
}
