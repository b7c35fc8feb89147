/*
 * Opens a new message in the user's default mail client through a mailto: link.
 */
using System;
using System.Diagnostics;

namespace LiveView.Infrastructure
{
    public static class DefaultEmailClient
    {
        /// <summary>
        /// Throws when no mail client is registered for mailto: links.
        /// </summary>
        public static void Open(string subject, string body)
        {
            var uri = "mailto:?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? "");
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
    }
}
