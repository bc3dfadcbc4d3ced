namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Holds one Tuple5 by reference, so that the same row can key a dictionary (identity
    /// equality) while its values change.
    /// </summary>
    public class HasTuple5<T1, T2, T3, T4, T5>
    {
        public HasTuple5(Tuple5<T1, T2, T3, T4, T5> tuple)
        {
            Tuple = tuple;
        }

        public Tuple5<T1, T2, T3, T4, T5> Tuple { get; set; }
    }
}
