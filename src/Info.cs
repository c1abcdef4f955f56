/*
 * Constant product, publisher, file and registry names that the installer and uninstaller share,
 * plus the running assembly's version.
 */
using System;
using System.Reflection;

namespace CyneRel
{
    internal static class Info
    {
        public const string Name = "ZalreTra PC";
        public const string Publisher = "ZalreTra";
        public const string Key = "ZalreTraPC";
        public const string Exe = "ZalreTra.exe";
        public const string Uninst = "uninstall.exe";
        public const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key;
        public static string Version { get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; } }
    }
}
