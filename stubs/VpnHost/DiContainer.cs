// Stand-in for the VPN launcher that loads the plug-in: its export attribute and container.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Avira.VPN.Core.DiContainer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(Type contractType)
        {
            ContractType = contractType;
        }

        public Type ContractType { get; }
    }

    public static class DiContainer
    {
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        /// <summary>
        /// The one instance of the class that the loaded assemblies export as T, made on the first
        /// call; default(T) where nothing exports T.
        /// </summary>
        public static T Resolve<T>()
        {
            lock (instances)
            {
                object instance;
                if (!instances.TryGetValue(typeof(T), out instance))
                {
                    var type = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .SelectMany(a => a.GetTypes())
                        .FirstOrDefault(t => t.GetCustomAttributes(typeof(ExportAttribute), false)
                            .Any(e => ((ExportAttribute)e).ContractType == typeof(T)));
                    if (type == null)
                    {
                        return default(T);
                    }

                    instance = Activator.CreateInstance(type, true);
                    instances[typeof(T)] = instance;
                }

                return (T)instance;
            }
        }
    }
}
