namespace Novell.Talsario.SystemUpdate.PreReqs
{
    /// <summary>
    /// The result of one prerequisite check; NOT_FOUND means the prerequisites file sets no
    /// prerequisite of that kind.
    /// </summary>
    public enum PrerequisiteStatus
    {
        SUCCESS,
        FAILURE,
        NOT_FOUND
    }
}
