/*
 * Contract for one prerequisite check: evaluates a prerequisites file and exposes its name and
 * failure text.
 */
namespace Novell.Talsario.SystemUpdate.PreReqs
{
    public interface IPrereqChecker
    {
        PrerequisiteStatus HasPrereqMet(string prereqsFile);

        string Name { get; }

        string PrereqFailureMessage { get; }
    }
}
