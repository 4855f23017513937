// Stand-in for the install SDK's libraries: only the members the tool calls.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Sage.Install.SparrowSDK.Libraries
{
    public static class StdLib
    {
        // The folder that holds the running program.
        public static string ExecutingAssemblyPath()
        {
            return AppContext.BaseDirectory;
        }
    }

    public static class StrMan
    {
        // Replaces each [Name] with the environment variable Name, leaving names that are not set
        // as written, and turns each \ into this system's directory separator.
        public static string ExpVar(string sValue)
        {
            string sExpanded = Regex.Replace(sValue, @"\[([^\]]+)\]", delegate (Match m)
            {
                string sVar = Environment.GetEnvironmentVariable(m.Groups[1].Value);
                return sVar == null ? m.Value : sVar;
            });

            return sExpanded.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
