namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a replenishment task (replenishment.REPLENISHMENT_STATUS_SC and the pick
    /// lines' REPLENISHMENT_STATUS, string columns). The code stores and compares
    /// <c>X.ToString()</c> and <c>X.GetHashCode().ToString()</c> with the stored codes and declares
    /// arrays of this type, so each member is a value whose text is its code: 10 开放 (New),
    /// 20 已指派 (Assign), 30 已领取 (Get), open tasks IN ('10','20','30'), done NOT IN (40,150),
    /// 150 and 160 the closed ends. Confirm is the completion (40) beside Cancel;
    /// NewAllocated (待分配, before New) has no code shown and takes 5.
    /// </summary>
    public struct ReplenishmentStatus
    {
        public static readonly ReplenishmentStatus NewAllocated = new ReplenishmentStatus(5);
        public static readonly ReplenishmentStatus New = new ReplenishmentStatus(10);
        public static readonly ReplenishmentStatus Assign = new ReplenishmentStatus(20);
        public static readonly ReplenishmentStatus Get = new ReplenishmentStatus(30);
        public static readonly ReplenishmentStatus Conmplete = new ReplenishmentStatus(40);
        public static readonly ReplenishmentStatus Confirm = new ReplenishmentStatus(40);
        public static readonly ReplenishmentStatus Closed = new ReplenishmentStatus(150);
        public static readonly ReplenishmentStatus Cancel = new ReplenishmentStatus(160);

        private readonly int _value;

        public ReplenishmentStatus(int value)
        {
            _value = value;
        }

        public override string ToString() => _value.ToString();

        public override int GetHashCode() => _value;

        public override bool Equals(object obj) => obj is ReplenishmentStatus other && other._value == _value;
    }
}
