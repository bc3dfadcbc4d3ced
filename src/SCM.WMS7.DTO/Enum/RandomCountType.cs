namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The types of a random count rule (inv_random_count_rule.INV_RANDOM_COUNT_TYPE, compared through OrdinalCode()): the
    /// system random count, whose ratio and digit type are required, is stored as "10" (InvRandomCountRuleService); the
    /// tree stores no code for the others, which follow with values of their own.
    /// </summary>
    public enum RandomCountType
    {
        SYSTEM = 10,
        SKUByDaysNoINDatesWithBinBalance,
        MANUAL,
    }
}
