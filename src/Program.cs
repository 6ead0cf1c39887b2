/*
 * Starts the loader window on an STA thread after subscribing handlers for unhandled exceptions on
 * any thread and on the UI thread, then blocks in the message loop until that window closes.
 */
using System;
using System.Windows.Forms;

namespace PelmeTix.DEX.WWPLoader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch
            {
            }
        } // static void Main()

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        } // static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)

        /// <summary>
        /// For exceptions escaping UI-thread event handlers, this shows only the message text, with
        /// no stack trace, and lets the message loop continue.
        /// </summary>
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "ThreadException", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    } // static class Program
} // namespace PelmeTix.DEX.WWPLoader
