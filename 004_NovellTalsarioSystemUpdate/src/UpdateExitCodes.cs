namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// The exit codes of the updater that its launcher tells apart.
    /// </summary>
    public enum UpdateExitCodes
    {
        SUCCESS = 0,
        REBOOT_REQUIRED = SUConstants.RETURN_VALUE_REBOOT_NEEDED,
        REBOOT_CANCELLED = SUConstants.RETURN_VALUE_USER_ABORTED
    }
}
