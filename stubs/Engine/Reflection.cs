// Stand-in for the game's engine: creates the classes that the parameter files name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Engine.Reflection
{
    internal static class CTypeRegistry
    {
        private static readonly List<Assembly> sAssemblies = new List<Assembly> { typeof(CTypeRegistry).Assembly };

        public static void Add(Assembly assembly)
        {
            lock (sAssemblies)
            {
                if (!sAssemblies.Contains(assembly))
                {
                    sAssemblies.Insert(0, assembly);
                }
            }
        }

        /// <summary>
        /// Creates the class of that full name, from the registered assemblies, with the given
        /// constructor arguments.
        /// </summary>
        public static T Create<T>(string className, params object[] args) where T : class
        {
            Type type = null;
            lock (sAssemblies)
            {
                foreach (Assembly assembly in sAssemblies)
                {
                    type = type ?? assembly.GetType(className);
                }
            }
            if (type == null || !typeof(T).IsAssignableFrom(type))
            {
                throw new TypeLoadException("No class " + className + " of kind " + typeof(T).Name);
            }
            try
            {
                return (T)Activator.CreateInstance(type, args);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
