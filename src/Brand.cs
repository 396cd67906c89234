/*
 * Static constants give the launcher its server identity, social and support links, update config
 * locations, game executable and option file paths, download and startup defaults, and its colour
 * palette. Every member is const or static readonly, so callers read the values directly and
 * nothing here changes at run time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace L2Update
{
    // The client's identity and style.
    static class Brand
    {
        public const string Version = "1.0.0.0";

        public const string ServerName = "Torlavel";
        public const string Site = "https://torlavel.example";
        public const string Vk = "";
        public const string Telegram = "https://t.me/Torlavel";
        public const string Discord = "https://discord.gg/INVITE_CODE";
        public const string Support = "https://t.me/Torlavel";

        // update config locations
        public static readonly string[] ConfigUrls = {
            "https://updates.example/torlavel/interlude/config.xml"
        };

        // PLAY button destination exe
        public const string GameExe = "system\\l2.exe";
        public const string GameArgs = "";

        // client-side option files
        public const string OptionIni = "system\\Option.ini";
        public const string FpsIni = "system\\SmartGuard.ini";

        /// <summary>
        /// These three values are const, so the compiler bakes them into every place that reads
        /// them, and a change takes effect only after rebuilding.
        /// </summary>
        public const int DownloadThreads = 8;
        public const bool AutoCheckOnStart = true;
        public const bool CloseOnLaunchDefault = true;

        // Navigation strip: key, url, icon.
        public static readonly string[][] Nav =
        {
            new[]{"Nav_Home", "https://torlavel.example/", "nav_home.png"},
            new[]{"Nav_Reg", "https://torlavel.example/sign-up", "nav_reg.png"},
            new[]{"Nav_Donate", "https://torlavel.example/donations", "nav_donate.png"},
            new[]{"Nav_About", "https://torlavel.example/", "nav_about.png"},
            new[]{"Nav_Forum", "https://forum.torlavel.example", "nav_forum.png"}
        };

        /// <summary>
        /// The colours are static readonly rather than const because Color is a struct, which C#
        /// cannot declare const. The three-argument FromArgb makes each colour fully opaque, with
        /// red, green and blue each from 0 to 255.
        /// </summary>
        public static readonly Color Night = Color.FromArgb(19, 20, 22);
        public static readonly Color NavTop = Color.FromArgb(21, 32, 36);   // navbar
        public static readonly Color Panel = Color.FromArgb(14, 17, 21);
        public static readonly Color Line = Color.FromArgb(43, 58, 70);
        public static readonly Color Cyan = Color.FromArgb(0, 198, 255);
        public static readonly Color CyanCore = Color.FromArgb(208, 240, 248);
        public static readonly Color Violet = Color.FromArgb(176, 76, 255);
        public static readonly Color VioletCore = Color.FromArgb(248, 184, 248);
        public static readonly Color LimeTop = Color.FromArgb(214, 236, 74);
        public static readonly Color Lime = Color.FromArgb(142, 178, 32);
        public static readonly Color LimeDark = Color.FromArgb(78, 104, 16);
        public static readonly Color Jackpot = Color.FromArgb(231, 246, 0);
        public static readonly Color Red = Color.FromArgb(255, 72, 52);
        public static readonly Color Amber = Color.FromArgb(255, 196, 56);
        public static readonly Color Text = Color.FromArgb(238, 241, 248);
        public static readonly Color Muted = Color.FromArgb(142, 150, 162);
    }
}
