/*
 * Icon and button choices for update prompts shown to the user.
 */
namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    public enum PromptIconType
    {
        INFORMATION = 0,
        QUESTION = 1
    }

    public enum PromptButtonsType
    {
        NOW_POSTPONE = 0,
        OK = 1
    }
}
