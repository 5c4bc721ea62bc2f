// Stand-in for Unity's Application, Screen, Display and Debug in a Linux player: the player's
// folders, Quit with an exit code, a 1280 x 720 window whose resolution changes at the end of the
// frame, a 1920 x 1080 display, and the log on standard output (errors on standard error).
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer = 13, WebGLPlayer = 17 }

    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public static class Application
    {
        const string Company = "DefaultCompany";

        /// <summary>
        /// The folder name comes from the entry assembly's name here, whereas Unity takes it from
        /// the product name in the player settings.
        /// </summary>
        static string Product
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).GetName().Name; }
        }

        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool runInBackground { get; set; }

        // ~/.config/unity3d/Company/Product, or under $XDG_CONFIG_HOME when it is set.
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Folder(Path.Combine(config, "unity3d", Company, Product));
            }
        }

        public static string temporaryCachePath { get { return Folder(Path.Combine(Path.GetTempPath(), Company, Product)); } }

        static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Quit() { Quit(0); }

        public static void Quit(int exitCode) { PlayerLoop.Quit(exitCode); }
    }

    public static class Screen
    {
        static int width_ = 1280, height_ = 720;
        static FullScreenMode mode = FullScreenMode.Windowed;
        static (int, int, FullScreenMode)? pending;

        public static int width { get { return width_; } }
        public static int height { get { return height_; } }

        public static FullScreenMode fullScreenMode
        {
            get { return mode; }
            set { SetResolution(width_, height_, value); }
        }

        public static bool fullScreen
        {
            get { return mode != FullScreenMode.Windowed; }
            set { fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        // As in the player, the switch happens when the current frame is finished.
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            pending = (width, height, fullscreenMode);
        }

        internal static void ApplyPending()
        {
            if (pending == null) return;
            (width_, height_, mode) = pending.Value;
            pending = null;
        }

        internal static void Reset()
        {
            width_ = 1280; height_ = 720; mode = FullScreenMode.Windowed; pending = null;
        }
    }

    public sealed class Display
    {
        static readonly Display primary = new Display();
        public static Display main { get { return primary; } }
        public int systemWidth { get { return 1920; } }
        public int systemHeight { get { return 1080; } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { Console.Out.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        internal static void LogException(Exception error) { LogError(error); }
    }
}
