using System.Windows.Forms;

namespace BrilaLix.renviNo.Common
{
    public static class UIHelper
    {
        /// <summary>
        /// Runs action on the thread of control's window (whose handle exists) and waits for it.
        /// </summary>
        public static void RunOnUIThread(Control control, MethodInvoker action)
        {
            control.Invoke(action);
        }
    }
}
