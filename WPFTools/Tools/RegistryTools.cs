using System;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace WPFTools.Tools
{
    /// <summary>
    /// Favourites kept under HKEY_CURRENT_USER\Software\NorbeVex\&lt;App&gt;, one key per program or
    /// driver.
    /// </summary>
    public static class RegistryTools
    {
        const string Root = @"Software\NorbeVex\";

        static object Get(string App, string Name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Root + App))
                return key?.GetValue(Name);
        }

        static void Set(string App, string Name, object Value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Root + App))
                key.SetValue(Name, Value);
        }

        static string Get(string App, string Name, string Default)
        {
            string value = Get(App, Name) as string;
            return value != null ? value : Default;
        }

        static void Set(string App, string Name, IFormattable Value)
        {
            Set(App, Name, Value.ToString(null, CultureInfo.InvariantCulture));
        }

        /// <summary>The last IP address used for a driver, or "" when none is stored.</summary>
        public static string GetFavIP(string App)
        {
            return Get(App, "IP", "");
        }

        public static void SetFavIP(string IPAddress, string App)
        {
            Set(App, "IP", IPAddress);
        }

        /// <summary>The folder of the last file used, or My Documents.</summary>
        public static string GetPath(string App)
        {
            return Get(App, "Path", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }

        /// <summary>Stores the folder of FileName.</summary>
        public static void SetPath(string FileName, string App)
        {
            Set(App, "Path", Path.GetDirectoryName(FileName));
        }

        /// <summary>Time span in seconds, 60 when none is stored.</summary>
        public static double GetFavSpan(string App)
        {
            return double.Parse(Get(App, "Span", "60"), CultureInfo.InvariantCulture);
        }

        public static void SetFavSpan(double Span, string App)
        {
            Set(App, "Span", Span);
        }

        /// <summary>A colour as four bytes A, R, G, B, or null when none is stored.</summary>
        public static byte[] GetColor(string Name, string App)
        {
            return Get(App, Name) as byte[];
        }

        public static void SetColor(byte[] Color, string Name, string App)
        {
            Set(App, Name, Color);
        }

        /// <summary>A FontObject string, or null when none is stored.</summary>
        public static string GetFont(string App)
        {
            return Get(App, "Font", null);
        }

        public static void SetFont(string App, string Font)
        {
            Set(App, "Font", Font);
        }

        public static WindowState GetFavState(string App)
        {
            return (WindowState)Enum.Parse(typeof(WindowState), Get(App, "State", "Normal"));
        }

        public static void SetFavState(string App, WindowState State)
        {
            Set(App, "State", State.ToString());
        }

        public static Point GetFavLocation(string App)
        {
            return Point.Parse(Get(App, "Location", "100,100"));
        }

        public static void SetFavLocation(string App, Point Location)
        {
            Set(App, "Location", Location);
        }

        public static Size GetFavSize(string App)
        {
            return Size.Parse(Get(App, "Size", "1100,700"));
        }

        public static void SetFavSize(string App, Size Size)
        {
            Set(App, "Size", Size);
        }

        /// <summary>Whether to warn before data is lost; on unless "False" is stored.</summary>
        public static bool GetNag(string App)
        {
            return Get(App, "Nag", "True") != "False";
        }

        public static void SetNag(bool Nag, string App)
        {
            Set(App, "Nag", Nag.ToString());
        }
    }
}
