namespace System.Fire.Serialize.Annotations
{
    /// <summary>
    /// Marks a field that the serializer is to leave out; it carries no settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SerializeIgnore : Attribute
    {
        public SerializeIgnore()
        {
        }
    }
}
