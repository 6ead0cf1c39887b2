/*
 * Runs the built loader as a separate process in temporary source and destination folders under a
 * unique root, then checks the files it leaves behind and whether the program it launches ran.
 * Each process test builds its files with WriteFiles and WriteConfig, starts the loader through
 * StartLoader, and waits for it with Finish before asserting. The web test also starts a Python
 * stub that serves the source folder on a free loopback port. Error cases poll the X window list
 * and press Return in the matching window so the loader can close. Two tests call MainForm members
 * directly, one of them through reflection.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace PelmeTix.DEX.WWPLoader.Tests
{
    // Runs the built WWPLoader.exe under Mono on the X display of xvfb-run, as its users do.
    public class LoaderTests : IDisposable
    {
        /// <summary>
        /// Fixed write time stamped on new.txt and same.txt, so the loader sees same.txt as
        /// matching in time; the web test also checks that the downloaded copy carries it.
        /// </summary>
        private static readonly DateTime m_Past = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
        /// <summary>
        /// Unique for each test, because xUnit creates a new instance per test; Dispose deletes the
        /// whole tree recursively.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "wwploader-" + Guid.NewGuid().ToString("N"));

        public LoaderTests()
        {
            // Src("") and Dst("") resolve to the src and dst folders themselves.
            Directory.CreateDirectory(Src(""));
            Directory.CreateDirectory(Dst(""));
        }

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }

        [Fact]
        public void LocalJob_UpdatesFilesFromFolderAndStartsProgram()
        {
            WriteFiles();
            Write(Src("own.dat"), "own", null);
            Write(Src("macro.dat"), "macro", null);
            // with no argument the loader reads default.xml beside its exe
            string app = Path.Combine(m_Root, "app");
            Directory.CreateDirectory(app);
            // Copies every file of the test output folder, so the loader runs beside its
            // dependencies and the default.xml written below.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            // Expected result: own.dat goes under data in dst, and macro.dat goes under dex in the
            // folder that %LocalApplicationData% expands to. StartLoader points that folder at xdg
            // under the root.
            WriteConfig(Path.Combine(app, "default.xml"), Src(""),
                "<file name='*.txt'/><file name='own.dat' dstpath='data'/><file name='macro.dat' dstpath='%LocalApplicationData%/dex'/>");

            // A null config puts no argument on the loader's command line.
            Finish(StartLoader(Path.Combine(app, "WWPLoader.exe"), null));

            AssertUpdatedAndStarted();
            Assert.Equal("own", File.ReadAllText(Dst("data/own.dat")));
            Assert.Equal("macro", File.ReadAllText(Path.Combine(m_Root, "xdg/dex/macro.dat")));
        }

        [Fact]
        public void WebJob_DownloadsFromServerDeletesStaleFilesAndStartsProgram()
        {
            WriteFiles();
            // stale.txt exists only in dst, and this test expects the web job to delete it.
            Write(Dst("stale.txt"), "stale", null);
            int port = FreePort();
            // Climbs five levels from the test output folder to reach the stub script, which
            // receives the source folder and the port as arguments.
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/updateserver.py"));
            using (Process server = Process.Start(new ProcessStartInfo("python3", stub + " " + Src("") + " " + port) { UseShellExecute = false }))
            {
                try
                {
                    // If the stub never accepts a connection, WaitForPort returns silently and the
                    // loader run then fails on its own.
                    WaitForPort(port);
                    string config = WriteConfig(Path.Combine(m_Root, "web.xml"), "http://127.0.0.1:" + port + "/dex/", "<file name='*.txt'/>");
                    Finish(StartLoader(null, config));
                }
                finally
                {
                    // Placed in finally so the stub is killed even when the loader run throws.
                    server.Kill();
                }
            }

            AssertUpdatedAndStarted();
            Assert.Equal(m_Past, File.GetLastWriteTimeUtc(Dst("new.txt")));
            Assert.False(File.Exists(Dst("stale.txt")));
        }

        [Theory]
        [InlineData("ОШИБКА", null)]
        [InlineData("ОШИБКА", "<loader><options><option name='srcpath' value='{0}'/></options></loader>")]
        [InlineData("Ошибка", "<loader><options><option name='srcpath' value='{0}'/><option name='dstpath' value='{1}'/></options></loader>")]
        [InlineData("Ошибка", "<loader><options><option name='srcpath' value='http://127.0.0.1:{2}/'/><option name='dstpath' value='{1}'/></options><files><file name='*'/></files></loader>")]
        public void Errors_EndInMessageBoxThenLoaderCloses(string title, string xml)
        {
            string config = Path.Combine(m_Root, "config.xml");
            if (xml != null)
            {
                // Fills {0} with src, {1} with dst and {2} with a fresh free port; a row that
                // lacks a placeholder simply ignores that value.
                File.WriteAllText(config, String.Format(xml, Src(""), Dst(""), FreePort()));
            }
            Process loader = StartLoader(null, config);
            string box = null;
            // Polls up to 300 times at 100 ms, about 30 seconds, and stops early once a box is
            // found or the loader exits.
            for (int i = 0; i < 300 && box == null && !loader.HasExited; i++)
            {
                Thread.Sleep(100);
                // Matches a line of the root window's child list that holds a hex window id
                // followed by a quoted title in either spelling; group 1 is the id and group 2 the
                // title.
                Match found = Regex.Match(Output("xwininfo", "-root -children"), "(0x[0-9a-f]+) \"(ОШИБКА|Ошибка)\"");
                if (found.Success)
                {
                    box = found.Groups[2].Value;
                    // Return closes the box so the loader can exit within Finish.
                    Output("xdotool", "key --window " + found.Groups[1].Value + " Return");
                }
            }
            Finish(loader);
            // box stays null if no window appeared, which fails against the expected title.
            Assert.Equal(title, box);
        }

        [Theory]
        [InlineData("<loader><options><option name='srcpath'/></options></loader>", "ConfigurationException")]
        [InlineData("<loader><files/></loader>", "ConfigurationException")]
        [InlineData("<loader><files>text</files></loader>", "ConfigurationException")]
        [InlineData("<config/>", "XmlException")]
        public void ReadConfiguration_RejectsBadFormat(string xml, string error)
        {
            string config = Path.Combine(m_Root, "config.xml");
            File.WriteAllText(config, xml);
            // ReadConfiguration is a non-public instance method, so it is reached by reflection,
            // and anything it throws arrives wrapped in TargetInvocationException.
            MethodInfo read = typeof(MainForm).GetMethod("ReadConfiguration", BindingFlags.NonPublic | BindingFlags.Instance);
            var ex = Assert.Throws<TargetInvocationException>(() => read.Invoke(new MainForm(), new object[] { config }));
            // Compares only the simple type name of the wrapped exception.
            Assert.Equal(error, ex.InnerException.GetType().Name);
        }

        [Fact]
        public void ReplaceMacro_ReplacesEveryOccurrenceIgnoringCase()
        {
            // Given "%Home%/x%HOME%" and the key "%home%", both occurrences are replaced despite
            // their different case, giving "/home/a/x/home/a".
            Assert.Equal("/home/a/x/home/a", MainForm.ReplaceMacro("%Home%/x%HOME%", "%home%", "/home/a"));
            // Text that lacks the key passes through unchanged.
            Assert.Equal("dir/%Other%", MainForm.ReplaceMacro("dir/%Other%", "%home%", "/home/a"));
        }

        private string Src(string name)
        {
            return Path.Combine(m_Root, "src", name);
        }

        private string Dst(string name)
        {
            return Path.Combine(m_Root, "dst", name);
        }

        // new.txt is missing in dst, changed.txt differs in length, same.txt matches in length and times
        private void WriteFiles()
        {
            Write(Src("new.txt"), "new", m_Past);
            Write(Src("changed.txt"), "changed", null);
            Write(Dst("changed.txt"), "old", null);
            Write(Src("same.txt"), "same", m_Past);
            Write(Dst("same.txt"), "kept", m_Past);
            // app.exe is compiled into src so the loader copies it with the other files and
            // launches it through its executable entry.
            CompileProgram(Src("app.exe"));
        }

        private void AssertUpdatedAndStarted()
        {
            Assert.Equal("new", File.ReadAllText(Dst("new.txt")));
            Assert.Equal("changed", File.ReadAllText(Dst("changed.txt")));
            Assert.Equal("kept", File.ReadAllText(Dst("same.txt")));
            // ran.txt appearing in dst shows the program ran with dst as its working folder and
            // received "one two".
            Assert.Equal("one two", WaitForFile(Dst("ran.txt")));
        }

        private static void Write(string file, string text, DateTime? time)
        {
            // WriteAllText stamps the current time, so a given time must be set afterwards.
            File.WriteAllText(file, text);
            if (time.HasValue)
            {
                File.SetLastWriteTimeUtc(file, time.Value);
            }
        }

        private string WriteConfig(string file, string srcpath, string files)
        {
            // Every config ends with app.exe marked executable with the arguments 'one two', after
            // the caller's own file entries.
            File.WriteAllText(file, "<loader><options><option name='srcpath' value='" + srcpath + "'/><option name='dstpath' value='" + Dst("") +
                "'/></options><files>" + files + "<file name='app.exe' executable='true' arguments='one two'/></files></loader>");
            return file;
        }

        // The program the loader starts: it writes its arguments to ran.txt in its working folder.
        private static void CompileProgram(string file)
        {
            // CSharpCodeProvider compiles the source at run time straight into the given file.
            CompilerResults res = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = file },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"ran.txt\", string.Join(\" \", a)); } }");
            Assert.False(res.Errors.HasErrors);
        }

        private Process StartLoader(string exe, string config)
        {
            // Both paths are quoted so spaces survive. A null exe falls back to the copy in the
            // test output folder.
            var info = new ProcessStartInfo("mono", "\"" + (exe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WWPLoader.exe")) + "\"" + (config == null ? "" : " \"" + config + "\""));
            info.UseShellExecute = false;
            // The loader runs with the test root as its working folder, not the folder of its exe.
            info.WorkingDirectory = m_Root;
            // Points XDG_DATA_HOME at xdg under the root; the local job's macro.dat assertion
            // relies on this.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(m_Root, "xdg");
            return Process.Start(info);
        }

        private static void Finish(Process loader)
        {
            // Waits up to 60 seconds and kills a hung loader before the assertion fails, so no
            // process is left running.
            bool exited = loader.WaitForExit(60000);
            if (!exited)
            {
                loader.Kill();
            }
            Assert.True(exited, "the loader did not close");
        }

        private static string Output(string command, string args)
        {
            // Reads output as UTF-8 with LC_ALL set to C.UTF-8, so Cyrillic window titles reach
            // the regex intact.
            var info = new ProcessStartInfo(command, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (Process p = Process.Start(info))
            {
                // Reads all output before WaitForExit, so a full pipe cannot block the child
                // process.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        private static string WaitForFile(string file)
        {
            // Polls up to 300 times at 100 ms, then reads anyway, which throws if the file never
            // appeared.
            for (int i = 0; i < 300 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            // A short extra pause gives the program time to finish writing before the read.
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the caller can
            // hand the port on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Tries up to 100 times, 100 ms apart, and returns on the first successful connection.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { }
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
