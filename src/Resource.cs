/*
 * Reads an assembly's embedded resource as text, as an extension method on Assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace skill.adept
{
    static class Resource
    {
        public static string GetEmbeddedResource(this Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(FormatResourceName(assembly, resourceName)))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private static string FormatResourceName(Assembly assembly, string resourceName)
        {
            // Prefixes the assembly name and turns spaces into underscores, so "Main Form.xml" in
            // assembly "Demo" becomes "Demo.Main_Form.xml".
            return assembly.GetName().Name + "." + resourceName.Replace(" ", "_");
        }
    }
}
