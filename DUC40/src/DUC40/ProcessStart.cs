/*
 * Starts external processes: OpenWebsite opens only absolute http or https URLs in the default
 * handler and logs anything else, and RunMe starts a program with arguments. Every failure is
 * logged, not thrown.
 */
using System;
using ClientSupport;

namespace DUC40
{
    public static class ProcessStart
    {
        public static void OpenWebsite(string url)
        {
            try
            {
                Uri parsedUrl;
                if (Uri.TryCreate(url, UriKind.Absolute, out parsedUrl) &&
                    (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps))
                {
                    // The parsed, normalised AbsoluteUri is launched, not the raw string, and
                    // UseShellExecute lets the shell choose the browser.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(parsedUrl.AbsoluteUri) { UseShellExecute = true });
                }
                else
                {
                    Logger.Info("OpenWebsite: refused non-web URL: " + url);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public static void RunMe(string fileName, string args)
        {
            try
            {
                System.Diagnostics.Process.Start(fileName, args);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }
}
