// Does the launcher's part: loads the plug-in, resolves its exports and runs one command a line
// from standard input.
using System;
using System.Reflection;
using Avira.Core;
using Avira.Messaging;
using Avira.VPN.Core;
using Avira.VPN.Core.DiContainer;
using FendaLix;

// Prints sign-in state and profile changes as events arrive and maps each input line to one
// authenticator or dashboard call, stopping the GUI controller when input ends. The load has to
// come before any Resolve, since the container shown here searches only assemblies already loaded
// and gives null for a contract that nothing loaded exports.
Assembly.Load(new AssemblyName("FendaLix"));
var authenticator = DiContainer.Resolve<IAuthenticator>();
var dashboard = DiContainer.Resolve<IDashboardAccessor>();
var guiController = DiContainer.Resolve<ILauncherGuiController>();
var statusReporter = DiContainer.Resolve<IStatusReporter>();
var users = DiContainer.Resolve<IUserManagementController>();

guiController.Initialize();
statusReporter.Start(0);
authenticator.AccessTokenChanged += (s, e) => Console.WriteLine(authenticator.IsAuthenticated() ? "signed in" : "signed out");
// The interface declares no members, so the event is found by name; the handler must be an
// EventHandler<EventArgs<UserProfileData>> to match the event's type.
users.GetType().GetEvent("UserProfileChanged").AddEventHandler(users, new EventHandler<EventArgs<UserProfileData>>(
    (s, e) => Console.WriteLine("profile changed: " + e.Value.FirstName + " " + e.Value.LastName)));

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        // Matching is case-sensitive, so "Login" falls through to the command list.
        switch (line.Trim())
        {
            case "login":
                var url = authenticator.GetInAppLoginUrl();
                Console.WriteLine(url);
                // With the account server shown, loading this page issues the tokens for the login
                // state, so it must come before the wait.
                await HttpAsyncHelper.Get(url);
                authenticator.WaitForInAppLoginToken();
                break;
            case "token":
                Console.WriteLine(authenticator.AccessToken);
                break;
            case "refresh":
                authenticator.RefreshAccessToken();
                break;
            case "profile":
                // Read by reflection for the same reason; a null profile prints "no profile".
                var profile = (UserProfileData)users.GetType().GetProperty("UserProfile").GetValue(users);
                Console.WriteLine(profile == null ? "no profile" : profile.FirstName + " " + profile.LastName);
                break;
            case "dashboard":
                dashboard.OpenDashboard();
                break;
            case "upgrade":
                dashboard.Upgrade();
                break;
            case "register":
                dashboard.Register();
                break;
            case "logout":
                dashboard.Logout();
                break;
            case "ftu":
                Console.WriteLine(dashboard.GetFtuUrl());
                break;
            default:
                Console.WriteLine("commands: login, token, refresh, profile, dashboard, upgrade, register, logout, ftu");
                break;
        }
    }
    catch (Exception ex)
    {
        // Only the message is logged, and the loop goes on to the next line.
        Log.Error(ex.Message);
    }
}

guiController.Stop();
