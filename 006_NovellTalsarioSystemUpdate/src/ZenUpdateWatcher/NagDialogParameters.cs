/*
 * Carries two values together: the number of postpones left and a timeout in minutes, kept as text
 * rather than a number, with both set by the constructor through the properties.
 */
namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    class NagDialogParameters
    {
        int _postponesLeft;
        string _timeoutMinutes;


        public int postponesLeft
        {
            get { return _postponesLeft; }
            set { _postponesLeft = value; }
        }

        public string timeoutMinutes
        {
            get { return _timeoutMinutes; }
            set { _timeoutMinutes = value; }
        }

        public NagDialogParameters(int postponesLeft, string timeoutMinutes)
        {
            this.postponesLeft = postponesLeft;
            this.timeoutMinutes = timeoutMinutes;
        }
    }
}
