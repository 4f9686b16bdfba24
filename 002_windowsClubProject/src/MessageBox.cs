/*
 * Lets core code, on any thread, ask for a message to be shown to the user. Show logs the text
 * and raises ShowRequested; the app shows it as a dialog over the main window. With no handler
 * attached yet (before the main window exists) the message is only logged.
 */
using System;

namespace windowsClubProject
{
    public static class MessageBox
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MessageBox));

        public static event Action<string> ShowRequested;

        public static void Show(string text)
        {
            log.Info("Message shown: " + text);
            ShowRequested?.Invoke(text);
        }
    }
}
