using System;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Lets a console program handle Ctrl+C and Ctrl+Break itself. The handler answers true when
    /// it handled the event (the program goes on), false to let the default action end the program.
    /// </summary>
    public static class ConsoleControl
    {
        public enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1
        }

        public delegate bool Handler(CtrlType ctrlType);

        public static void SetHandler(Handler handler)
        {
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                CtrlType type = e.SpecialKey == ConsoleSpecialKey.ControlBreak ? CtrlType.CTRL_BREAK_EVENT : CtrlType.CTRL_C_EVENT;
                e.Cancel = handler(type);
            };
        }
    }
}
