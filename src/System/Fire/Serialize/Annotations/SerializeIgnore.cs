namespace System.Fire.Serialize.Annotations
{
    /// <summary>
    /// Marks a property that the serializer is to leave out; it carries no settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeIgnore : Attribute
    {
        public SerializeIgnore()
        {
        }
    }
}
