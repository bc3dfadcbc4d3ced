namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public static class CopyTool
    {
        /// <summary>A deep copy of <paramref name="source"/> (serialized and read back), sharing no object with it.</summary>
        public static T DeepCopyByBinary<T>(T source)
        {
            if (source == null)
            {
                return default(T);
            }
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(source);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(text);
        }
    }
}
