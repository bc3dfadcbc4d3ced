namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Resource keys of the customer services' messages (read through C.R).
    /// </summary>
    public static class Msg
    {
        /// <summary>No packing plan found.</summary>
        public const string GET_PACK_PLAN_NOT_FIND = nameof(GET_PACK_PLAN_NOT_FIND);
    }
}
