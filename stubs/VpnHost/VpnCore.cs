// Stand-in for the VPN launcher's contracts that the plug-in implements, and its settings and shell.
using System;
using System.Threading.Tasks;
using Avira.Core;

namespace Avira.VPN.Core
{
    public interface IAuthenticator
    {
        string AccessToken { get; }

        event EventHandler AccessTokenChanged;

        bool IsAuthenticated();

        string GetInAppLoginUrl();

        void WaitForInAppLoginToken(int timeout = 300000);

        void RefreshAccessToken();
    }

    public interface IDashboardAccessor
    {
        string GetFtuUrl();

        void Logout();

        void OpenDashboard();

        void Register();

        void Upgrade();
    }

    public interface IVpnProvider
    {
    }

    public interface ILauncherGuiController
    {
        void Initialize();

        void Stop();

        void SetVpnProvider(IVpnProvider vpnProvider);
    }

    public interface IStatusReporter
    {
        void Start(int delayTimeout);
    }

    /// <summary>
    /// The profile's type is the plug-in's, so the launcher reaches it by reflection.
    /// </summary>
    public interface IUserManagementController
    {
    }

    /// <summary>
    /// Kept in memory for the process.
    /// </summary>
    public static class ProductSettings
    {
        public static string AccessToken { get; set; }

        public static string RefreshToken { get; set; }

        public static DateTime TokenExpiration { get; set; }

        public static string ProductLanguage { get; set; } = "en-US";

        public static string UserProfile { get; set; }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run unawaited and logs the exception that it ends with.
        /// </summary>
        public static void CatchAll(this Task task)
        {
            task.ContinueWith(t => Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public static class DesktopShell
    {
        /// <summary>
        /// Stands in for opening the default browser.
        /// </summary>
        public static void ShellExecute(string address)
        {
            Console.WriteLine(address);
        }
    }
}
