using System;
using System.IO;
using ExcelDna.Integration;
using gardeto.addin;
using Xunit;

namespace gardeto.addin.tests
{
    /// <summary>
    /// Loads the add-in as Excel would (XllPath in the test folder, AutoOpen) once, with
    /// LocalApplicationData in a fresh folder so no licence or database of the user's is seen.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "gardeto-tests-" + Guid.NewGuid().ToString("N"));
        public const string MySqlServer = "gardeto:gardeto@127.0.0.1:3306";
        private static bool _opened;

        public static void Open()
        {
            if (_opened) return;
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            ExcelDnaUtil.XllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gardeto.addin.xll");
            new ExcelEntry().AutoOpen();
            _opened = true;
        }

        public static string Temp(string name, string content)
        {
            string path = Path.Combine(Home, name);
            File.WriteAllText(path, content);
            return path;
        }
    }

    [CollectionDefinition("native", DisableParallelization = true)]
    public class NativeCollection { }
}
