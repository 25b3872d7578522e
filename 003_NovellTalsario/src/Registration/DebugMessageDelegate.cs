/*
 * Callback signature for debug output: a message plus optional extra arguments.
 */
namespace Novell.Talsario.Registration
{
    public delegate void DebugMessageDelegate(string message, params object[] args);
}
