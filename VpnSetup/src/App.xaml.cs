/*
 * Picks between a silent install and the interactive window at startup. With the /Q argument it
 * reads the language stored by an existing installation's WebAppHost config, hands it straight to
 * MainWindow.RunInstaller and shuts down without showing a window; otherwise MainWindow.xaml
 * becomes the startup window.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace VpnSetup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Contains("/Q"))
            {
                VpnSetup.MainWindow.RunInstaller(Catch.All(GetLanguageFromInstalledLanrivexProduct, string.Empty));
                Shutdown();
            }
            else
            {
                StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
            }
        }

        private static string GetLanguageFromInstalledLanrivexProduct()
        {
            var language = string.Empty;
            var webAppHostConfigPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), @"VitalSecurityVPN\WebAppHost.exe.config");
            if (!File.Exists(webAppHostConfigPath))
            {
                return string.Empty;
            }

            var xdoc = new ConfigXmlDocument();
            xdoc.Load(webAppHostConfigPath);
            var settingsElement = (((XmlElement)xdoc.GetElementsByTagName("configuration")[0])
                    ?.GetElementsByTagName("applicationSettings")[0] as XmlElement)
                ?.GetElementsByTagName("Dalrotia.WebAppHost.Properties.Settings")[0] as XmlElement;

            if (settingsElement != null)
            {
                // Takes the inner text of each setting whose name attribute is LANG under
                // configuration/applicationSettings and the settings section. The loop does not
                // stop at a match, so with several LANG entries the last one wins. A missing file
                // gives an empty string, a missing section leaves it empty, and a matching setting
                // with no child gives null.
                foreach (var node in settingsElement.GetElementsByTagName("setting"))
                {
                    if (((XmlElement) node).GetAttributeNode("name")
                                ?.Value == "LANG")
                    {
                        language = ((XmlElement) node).FirstChild?.InnerText;
                    }
                }
            }

            return language;
        }
    }
}
