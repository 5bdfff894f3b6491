using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.renviNo.Common
{
    public static class UIHelper
    {
        /// <summary>
        /// Runs action on the thread of control's window and waits for it; first waits for that window to exist.
        /// </summary>
        public static void RunOnUIThread(Control control, MethodInvoker action)
        {
            while (!control.IsHandleCreated)
            {
                Thread.Sleep(50);
            }
            control.Invoke(action);
        }
    }
}
