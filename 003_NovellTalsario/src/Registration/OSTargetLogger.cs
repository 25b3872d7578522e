namespace Novell.Talsario.Registration
{
    /// <summary>
    /// Where the OS target parser writes its debug lines; the host adds its logger.
    /// </summary>
    public class OSTargetLogger
    {
        public static DebugMessageDelegate DebugMessage;
    }
}
