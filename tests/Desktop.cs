using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrilaLix.Tests
{
    /// <summary>
    /// A display of the tests' own (Xvfb, 1024x768) for the programs' windows: clicks through
    /// xdotool, and closes a window the way a window manager's close button does (WM_DELETE_WINDOW).
    /// </summary>
    public sealed class Desktop : IDisposable
    {
        public readonly string Display;
        private readonly Process mXvfb;

        public Desktop()
        {
            int number = 50;
            while (File.Exists("/tmp/.X" + number + "-lock"))
            {
                number++;
            }
            Display = ":" + number;
            mXvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -screen 0 1024x768x24 -nolisten tcp") { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X" + number); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (!mXvfb.HasExited)
            {
                mXvfb.Kill();
                mXvfb.WaitForExit();
            }
            File.Delete("/tmp/.X" + Display.Substring(1) + "-lock");
        }

        public void Click(int x, int y)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", string.Format("mousemove {0} {1} click 1", x, y)) { UseShellExecute = false };
            info.EnvironmentVariables["DISPLAY"] = Display;
            Process.Start(info).WaitForExit();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Waits until a window whose title holds title is shown; true when there is one.
        /// </summary>
        public bool WaitForWindow(string title, int seconds)
        {
            for (int i = 0; i < seconds * 4; i++)
            {
                if (Find(title) != IntPtr.Zero)
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }

        public void Close(string title)
        {
            IntPtr display = XOpenDisplay(Display);
            IntPtr window = Find(display, XDefaultRootWindow(display), title);
            // An XClientMessageEvent: its fields are C longs, pointers or padded ints, each IntPtr.Size bytes.
            byte[] e = new byte[24 * IntPtr.Size];
            Action<int, long> put = (field, value) => Array.Copy(BitConverter.GetBytes(value), 0, e, field * IntPtr.Size, IntPtr.Size);
            put(0, 33);                                                                        // ClientMessage
            put(4, window.ToInt64());
            put(5, XInternAtom(display, "WM_PROTOCOLS", false).ToInt64());
            put(6, 32);                                                                        // format
            put(7, XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64());
            XSendEvent(display, window, false, IntPtr.Zero, e);
            XFlush(display);
            XCloseDisplay(display);
        }

        private IntPtr Find(string title)
        {
            IntPtr display = XOpenDisplay(Display);
            if (display == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            IntPtr window = Find(display, XDefaultRootWindow(display), title);
            XCloseDisplay(display);
            return window;
        }

        private static IntPtr Find(IntPtr display, IntPtr window, string title)
        {
            IntPtr name;
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero)
            {
                string text = Marshal.PtrToStringAnsi(name);
                XFree(name);
                if (text.Contains(title))
                {
                    return window;
                }
            }
            IntPtr root, parent, children;
            uint count;
            XQueryTree(display, window, out root, out parent, out children, out count);
            for (int i = 0; i < count; i++)
            {
                IntPtr found = Find(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), title);
                if (found != IntPtr.Zero)
                {
                    return found;
                }
            }
            if (children != IntPtr.Zero)
            {
                XFree(children);
            }
            return IntPtr.Zero;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, byte[] e);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    }
}
