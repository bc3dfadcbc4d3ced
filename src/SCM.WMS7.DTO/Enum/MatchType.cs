namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How a consumables match rule matches (consumables_match_rule_setting.CONSUMABLES_MATCH_TYPE, stored as
    /// the member's ordinal): PACKING counts the consumables per packed carton, 包材需求关系 by the packing-material
    /// demand relation. The tree does not show the stored ordinals; they follow this order.</summary>
    public enum MatchType
    {
        PACKING,
        包材需求关系,
    }
}
