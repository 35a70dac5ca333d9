using System;

namespace VpnSetup
{
    /// <summary>
    /// Runs a step whose failure must not stop the setup.
    /// </summary>
    internal static class Catch
    {
        public static T All<T>(Func<T> function, T fallback)
        {
            try
            {
                return function();
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public static void All(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }
    }
}
