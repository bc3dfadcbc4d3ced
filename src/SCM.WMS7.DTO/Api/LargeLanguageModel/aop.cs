namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    /// <summary>
    /// A field of a module as shown to the language model: its display name and its field name.
    /// </summary>
    public class aop<T1, T2>
    {
        public aop()
        {
        }

        public aop(T1 name, T2 field)
        {
            Name = name;
            Field = field;
        }

        public T1 Name { get; set; }

        public T2 Field { get; set; }
    }
}
