/*
 * Writes every log line to three places: the log console when one exists, subscribers of LogEvent,
 * and a per-day file under the local application data folder. Markup output falls back to plain
 * colored console text if Spectre.Console rejects the line. Two console helpers ask for a
 * listening port and check whether it is free.
 */
using Spectre.Console;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WebServerConsole.Utils;

namespace Robot.Utils
{
	public class Logger
	{
		/// <summary>
		/// Only the file append is serialized. Console output and LogEvent handlers can interleave
		/// across threads.
		/// </summary>
		private static object locks = new object();
		public delegate void LogEventHandler(string level, string message);
		public static event LogEventHandler LogEvent;

		public static void Info(string message)
		{
			Log("INFO", message, "blue", ConsoleColor.Cyan);
		}

		public static void Debug(string message)
		{
			Log("DEBUG", message, "green", ConsoleColor.Green);
		}

		public static void Error(string message, Exception ex = null)
		{
			if (ex != null)
			{
				// The exception text and stack trace are appended to the message, so they reach
				// the console, the event and the file alike.
				message += $"\nException: {ex.Message}\nStack Trace: {ex.StackTrace}";
			}
			Log("ERROR", message, "red", ConsoleColor.Red);
		}

		public static void Warning(string message)
		{
			Log("WARN", message, "yellow", ConsoleColor.Yellow);
		}
		/// <summary>
		/// 统一日志输出：
		/// 1. 用 Markup 包一层，隔离远程消息中的 [ ] 标记（如 [FriendChatMsg]、[PrivateChat] 等），
		///    避免被 Spectre.Console 解析为样式导致输出错乱
		/// 2. 按标签输出完整 "时间 级别 线程 --- 内容"
		/// 3. 消息中的 [] 转义为 [[]]，彻底规避解析错误而不影响排版
		/// </summary>
		private static void Log(string level, string message, string color, ConsoleColor consoleColor)
		{
			string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			string threadId = Thread.CurrentThread.ManagedThreadId.ToString();
			// This plain form, without markup, is what goes to the file and to the fallback
			// console path.
			string formattedMessage = timestamp + " [" + level + "] Thread:" + threadId + " --- " + message;

			// The console is skipped when no log console exists, but the event and file writes
			// below still happen.
			if (WinApi.IsLogConsoleCreated)
			{
				try
				{
					// 消息里的 [ ] 转义为 [[ ]]，避免被误判为 markup 标签
					string safeMessage = message.Replace("[", "[[").Replace("]", "]]");
					string markup = "[grey]" + timestamp + "[/] [bold " + color + "]" + level + "[/] [grey]Thread:" + threadId + "[/] --- " + safeMessage;
					AnsiConsole.MarkupLine(markup);
				}
				catch
				{
					try
					{
						Console.ForegroundColor = consoleColor;
						Console.WriteLine(formattedMessage);
						Console.ResetColor();
					}
					catch { }
				}
			}

			// Subscribers get the level and the raw message, without the timestamp or thread id.
			LogEvent?.Invoke(level, message);

			lock (locks)
			{
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "企微管家", "logs");
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				File.SetAttributes(dir, File.GetAttributes(dir) | FileAttributes.Hidden);
				// A new file is started on the first write after the local date changes, named
				// after the pattern yyyy-MM-dd.log.
				string logPath = Path.Combine(dir, string.Format("{0:yyyy-MM-dd}.log", DateTime.Now));
				using (StreamWriter sw = new StreamWriter(logPath, true))
				{
					sw.WriteLine(formattedMessage);
				}
			}
		}
		/// <summary>
		/// 等待并获取 可用端口
		/// </summary>
		/// <returns>端口</returns>
		public static int GetPort()
		{
			int port;
			// Blocks on console input and loops until the entry parses, falls in 1–65535 and the
			// port can be bound.
			while (true)
			{
				// 获取服务端口
				AnsiConsole.Markup($"[cyan]请输入你要监听的端口号 范围是(1-65535): [/]");
				string portStr = Console.ReadLine();
				if (int.TryParse(portStr, out port) && port >= 1 && port <= 65535)
				{
					if (!IsPortInUse(port))
					{
						break;
					}
					else
					{
						AnsiConsole.MarkupLine($"[red]端口 {port} 已经被占用![/]");
					}
				}
				else
				{
					AnsiConsole.MarkupLine($"[red]无效的端口号。请输入一个介于1和65535之间的有效端口号.[/]");
				}
			}

			return port;
		}

		/// <summary>
		/// 检测端口是否可用
		/// </summary>
		/// <param name="port"></param>
		/// <returns></returns>
		public static bool IsPortInUse(int port)
		{
			// Starts and stops a listener on all IPv4 interfaces, and any SocketException counts
			// as in use. The answer holds only at that moment, and another process may take the
			// port afterwards.
			bool inUse = false;
			var listener = default(TcpListener);
			try
			{
				// 检查端口是否被占用
				listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				listener.Stop();
			}
			catch (SocketException)
			{
				inUse = true;
			}
			return inUse;
		}
	}
}
