/*
 * Turns a configured class string into a new object. Only the text after the last ';' is used as
 * the class name, and a platform name, when given, is spliced in before its last segment. FindType
 * then searches the assemblies already loaded, then the ZALNERO*.dll files of the install folder.
 * The object is built with the type's public parameterless constructor. A name that is found
 * nowhere is logged, when a log is given, and then thrown.
 */
using System;
using System.IO;
using System.Reflection;
using ZALNERO.Interfaces;

namespace ZALNERO.RapidIdentityAPI
{
    /// <summary>
    /// Creates a class named as "Library.dll;Namespace.Class". With a platform, the class is
    /// "Namespace.Platform.Class" of "Library.Platform.dll". The class is looked up by its full name
    /// in the loaded assemblies, then in the assemblies of the install folder.
    /// </summary>
    public static class ClassLoader
    {
        public static object InstantiateAPI(string apiLibraryAndClassName, string platformName, ILog log)
        {
            if (string.IsNullOrEmpty(apiLibraryAndClassName))
            {
                throw new ArgumentException("no class name given");
            }

            string[] parts = apiLibraryAndClassName.Split(';');
            string className = parts[parts.Length - 1].Trim();

            if (!string.IsNullOrEmpty(platformName))
            {
                int dot = className.LastIndexOf('.');
                // Example: "Lib.dll;Acme.Auth.Api" with platform "Win" becomes
                // "Acme.Auth.Win.Api". With no dot, dot is -1, so "Api" becomes "Win.Api".
                className = className.Substring(0, dot + 1) + platformName + "." + className.Substring(dot + 1);
            }

            Type type = FindType(className);

            if (type == null)
            {
                if (log != null)
                {
                    log.Error("ClassLoader: class not found: " + className);
                }
                throw new TypeLoadException("class not found: " + className);
            }

            // Throws when the type is abstract or has no public parameterless constructor.
            return Activator.CreateInstance(type);
        }

        static Type FindType(string className)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(className, false);
                if (type != null)
                {
                    return type;
                }
            }

            foreach (string file in Directory.GetFiles(Utilities.InstallFolder(), "ZALNERO*.dll"))
            {
                try
                {
                    // LoadFrom keeps each file it reads loaded in the process, even when that file
                    // lacks the type. Files that are not .NET assemblies are skipped, and any
                    // other load error propagates.
                    Type type = Assembly.LoadFrom(file).GetType(className, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch (BadImageFormatException)
                {
                }
            }

            return null;
        }
    }
}
