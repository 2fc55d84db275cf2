/*
 * An exception that carries only a message, as CosUtils throws with the server's msg.
 */
namespace BrareTec.Utils
{
    class AKException : System.Exception
    {
        public AKException(string message) : base(message) { }
    }
}
