/*
 * Tests ConfigManager's save, load and parsing rules against the real config file in the user's
 * local application data folder. Also tests Logger's daily file, its event, its console output and
 * its interactive port prompt. The tests change process-wide state such as AnsiConsole.Console,
 * Console.In and the console flag, and restore the last two in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Robot.Utils;
using Spectre.Console;
using WebServerConsole.Utils;
using Xunit;

namespace WeComSever.Tests
{
    public class ConfigManagerTests
    {
        private static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "企微管家", "config", "config.ini");

        [Fact]
        public void ValuesSurviveSaveAndLoad()
        {
            // Loading first means the setters start from the existing file; the second LoadConfig
            // rereads the file, which shows that the setters saved it.
            ConfigManager.LoadConfig();
            ConfigManager.SetCleanerFolderPath("/tmp/清理");
            ConfigManager.SetCleanerEnabled(true);
            ConfigManager.LoadConfig();
            Assert.Equal("/tmp/清理", ConfigManager.GetCleanerFolderPath());
            Assert.True(ConfigManager.GetCleanerEnabled());
            // Resets the flag so that the shared config is not left with the cleaner enabled.
            ConfigManager.SetCleanerEnabled(false);
        }

        [Fact]
        public void ReadingRulesAndFallbacks()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // Each line tests one reading rule: a comment and a blank line are skipped, only the
            // first '=' splits so the value is "a=b=c", a repeated key keeps its last value, and
            // bad port texts fall back to defaults.
            File.WriteAllText(ConfigFile, "# 注释\n\nNpcServer=a=b=c\nNpcVkey=1\nNpcVkey=2\nPort=70000\nTcpPort=abc\nCallbackUrl=http://a/\n");
            ConfigManager.LoadConfig();
            Assert.Equal("a=b=c", ConfigManager.GetNpcServer());
            Assert.Equal("2", ConfigManager.GetNpcVkey());
            // "70000" is out of port range, so the default 8060 is returned; the non-numeric TCP
            // port falls back to 9090.
            Assert.Equal(8060, ConfigManager.GetPort());
            Assert.Equal(9090, ConfigManager.GetTcpPort());
            // SetPort(0) is refused, and the stored raw text "70000" is kept unchanged.
            ConfigManager.SetPort(0);
            Assert.Equal("70000", ConfigManager.GetValue("Port"));
            // A non-http URL is also refused, so both the getter and the property still return the
            // earlier value.
            ConfigManager.SetCallbackUrl("ftp://b/");
            Assert.Equal("http://a/", ConfigManager.GetCallbackUrl());
            Assert.Equal("http://a/", ConfigManager.CallbackUrl);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void EntryReachesDayFileAndEvent()
        {
            // A GUID makes the message unique, so the handler and the file search match only this
            // entry, not other lines logged today.
            string message = "日志 " + Guid.NewGuid();
            string seen = null;
            Logger.LogEventHandler handler = (level, text) => { if (text == message) seen = level; };
            Logger.LogEvent += handler;
            Logger.Warning(message);
            Logger.LogEvent -= handler;
            Assert.Equal("WARN", seen);
            // The file name is the current local date, matching the daily file Logger writes to.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "企微管家", "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("[WARN] Thread:", File.ReadAllText(file));
            Assert.Contains(message, File.ReadAllText(file));
        }

        /// <summary>
        /// Swaps the global AnsiConsole for one that writes plain text, without ANSI codes or
        /// colour, into a StringWriter, so the output can be compared as strings.
        /// </summary>
        private static StringWriter CaptureConsole()
        {
            var output = new StringWriter();
            AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors, Out = new AnsiConsoleOutput(output) });
            return output;
        }

        [Fact]
        public void ConsoleKeepsBracketsAsWritten()
        {
            var output = CaptureConsole();
            // Logger writes to the console only while this flag is set; the finally clears it so
            // later tests stay off the console.
            WinApi.IsLogConsoleCreated = true;
            try { Logger.Info("[FriendChatMsg] 你好"); }
            finally { WinApi.IsLogConsoleCreated = false; }
            Assert.Contains("INFO Thread:", output.ToString());
            // Square brackets must come out as written, not be consumed as console markup.
            Assert.Contains("[FriendChatMsg] 你好", output.ToString());
        }

        [Fact]
        public void GetPortAsksAgainUntilPortIsFree()
        {
            // Port 0 lets the OS choose; the listener is kept open so that port counts as
            // occupied.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            try
            {
                int takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
                int freePort = WebServerTests.FreePort();
                Assert.True(Logger.IsPortInUse(takenPort));
                var output = CaptureConsole();
                var input = Console.In;
                // Three answers are read in order: "abc" brings the invalid-number message, the
                // held port brings the in-use message, and the free port ends the loop and is
                // returned.
                Console.SetIn(new StringReader("abc\n" + takenPort + "\n" + freePort + "\n"));
                try { Assert.Equal(freePort, Logger.GetPort()); }
                finally { Console.SetIn(input); }
                Assert.Contains("无效的端口号", output.ToString());
                Assert.Contains("已经被占用", output.ToString());
            }
            finally { taken.Stop(); }
        }
    }
}
