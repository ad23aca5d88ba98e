using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace OpenSourceControls
{
    /// <summary>
    /// Tells the user when a newer version is out. The update file reads, for example:
    /// &lt;update&gt;&lt;version&gt;1.2&lt;/version&gt;&lt;url&gt;http://...&lt;/url&gt;&lt;/update&gt;
    /// </summary>
    public static class AutoUpdateDialog
    {
        /// <summary>
        /// Reads the update file in the background and returns at once. Shows nothing when it
        /// can't be reached or read.
        /// </summary>
        public static void ShowIfUpdateAvailable(ApplicationSettingsBase settings, string url)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Version running = Assembly.GetEntryAssembly().GetName().Version;
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        XElement update = XDocument.Parse(await client.GetStringAsync(url)).Root;
                        Version latest = new Version(update.Element("version").Value);
                        string address = update.Element("url").Value;
                        if (latest > running)
                        {
                            dispatcher.Invoke(new Action(() => MessageBox.Show(
                                String.Format("Version {0} is available at {1}", latest, address),
                                "Update available", MessageBoxButton.OK, MessageBoxImage.Information)));
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
