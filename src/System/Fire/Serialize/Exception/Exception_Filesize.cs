/*
 * An internal class with only an empty constructor and no state.
 */
namespace System.Fire.Serialize.Exception
{
    class Exception_Filesize
    {
        public Exception_Filesize()
        {
        }
    }
}
