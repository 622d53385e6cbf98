/*
 * Keeps application settings in a static key/value dictionary, mirrored to a hidden key=value file
 * under the local application data folder. LoadConfig fills the dictionary, and until it runs
 * every getter returns its default. Each setter stores the value in memory first and then rewrites
 * the whole file through SaveConfig. The file path is resolved once, when the type is first used.
 * At that point an older config.ini in the program folder is copied over if no file exists yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Robot.Utils
{
	public class ConfigManager
	{
		private const int DefaultPort = 8060;
		private const int DefaultTcpPort = 9090;
		private const string PortKey = "Port";
		private const string CallbackUrlKey = "CallbackUrl";
		private const string DefaultCallbackUrl = "";
		private const string TcpPortKey = "TcpPort";
		private const string NpcServerKey = "NpcServer";
		private const string NpcVkeyKey = "NpcVkey";
		private const string CleanerFolderPathKey = "CleanerFolderPath";
		private const string CleanerCronKey = "CleanerCron";
		private const string CleanerEnabledKey = "CleanerEnabled";
		private const string CleanerLastCleanTimeKey = "CleanerLastCleanTime";
		private const string DefaultCleanerCron = "0 3 * * *";
		public static string CallbackUrl { get; private set; }

		// 配置文件路径 - 隐藏在AppData目录
		private static readonly string ConfigFile = GetConfigFilePath();
		/// <summary>
		/// Runs inside a static field initializer, so an I/O error here reaches callers as a
		/// TypeInitializationException. The old file is copied only when the new one is absent, and
		/// the copy never overwrites.
		/// </summary>
		private static string GetConfigFilePath()
		{
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "企微管家", "config");
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			File.SetAttributes(dir, File.GetAttributes(dir) | FileAttributes.Hidden);
			string newPath = Path.Combine(dir, "config.ini");
			string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
			if (!File.Exists(newPath) && File.Exists(oldPath))
			{
				File.Copy(oldPath, newPath, false);
			}
			if (File.Exists(newPath))
				File.SetAttributes(newPath, File.GetAttributes(newPath) | FileAttributes.Hidden);
			return newPath;
		}

		public static int GetTcpPort()
		{
			// A stored "70000" or "abc" yields 9090; only values from 1 to 65535 are returned as
			// stored.
			if (int.TryParse(GetValue(TcpPortKey, DefaultTcpPort.ToString()), out var port) && port > 0 && port < 65536)
			{
				return port;
			}
			return DefaultTcpPort;
		}

		public static void SetTcpPort(int port)
		{
			if (port > 0 && port < 65536)
			{
				SaveConfig(TcpPortKey, port.ToString());
			}
		}

		private static Dictionary<string, string> _configValues = new Dictionary<string, string>();

		/// <summary>
		/// 加载配置文件中的所有设置
		/// </summary>
		public static void LoadConfig()
		{
			try
			{
				_configValues.Clear(); // 清空旧配置

				// On a first run only Port and CallbackUrl are written, and the method returns
				// early. TcpPort is then absent, and GetTcpPort falls back to its default.
				if (!File.Exists(ConfigFile))
				{
					SaveConfig(PortKey, DefaultPort.ToString());
					SaveConfig(CallbackUrlKey, "");
					return;
				}

				string[] lines = File.ReadAllLines(ConfigFile);
				foreach (string line in lines)
				{
					if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
						continue;

					int separatorIndex = line.IndexOf('=');
					if (separatorIndex > 0)
					{
						string key = line.Substring(0, separatorIndex).Trim();
						string value = line.Substring(separatorIndex + 1).Trim();
						_configValues[key] = value;
					}
				}

				// 确保所有必要的配置项都存在
				if (!_configValues.ContainsKey(PortKey))
				{
					_configValues[PortKey] = DefaultPort.ToString();
				}

				if (!_configValues.ContainsKey(CallbackUrlKey))
				{
					_configValues[CallbackUrlKey] = "";
				}

				if (!_configValues.ContainsKey(TcpPortKey))
				{
					_configValues[TcpPortKey] = DefaultTcpPort.ToString();
					SaveConfig();
				}

				// 更新静态属性
				CallbackUrl = GetValue(CallbackUrlKey, "");

				// 确保配置文件完整
				SaveConfig();
			}
			catch (Exception ex)
			{
				// The dictionary is not cleared here, so entries parsed before the failure stay.
				// Only Port and CallbackUrl are reset to defaults.
				Logger.Error("加载配置文件失败: " + ex.Message, ex);
				// 设置默认配置
				_configValues[PortKey] = DefaultPort.ToString();
				_configValues[CallbackUrlKey] = "";
				CallbackUrl = "";

			}
		}

		/// <summary>
		/// 保存所有配置到文件
		/// </summary>
		public static void SaveConfig()
		{
			// The file is rebuilt from the dictionary alone, so hand-written comments or removed
			// keys do not survive a save. Errors are logged and not thrown, so callers cannot tell
			// that a save failed.
			try
			{
				StringBuilder content = new StringBuilder();
				content.AppendLine("# WeComServer配置文件");
				content.AppendLine("# 自动生成，请勿手动修改");
				content.AppendLine();

				foreach (var kvp in _configValues)
				{
					content.AppendLine($"{kvp.Key}={kvp.Value}");
				}

				// 取消隐藏后再写入，避免 Access Denied
				if (File.Exists(ConfigFile))
					File.SetAttributes(ConfigFile, File.GetAttributes(ConfigFile) & ~FileAttributes.Hidden & ~FileAttributes.ReadOnly);

				File.WriteAllText(ConfigFile, content.ToString());

				File.SetAttributes(ConfigFile, File.GetAttributes(ConfigFile) | FileAttributes.Hidden);
			}
			catch (Exception ex)
			{
				Logger.Error("保存配置文件失败: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// 保存单个配置项
		/// </summary>
		public static void SaveConfig(string key, string value)
		{
			// The in-memory value changes even if the file write below fails, so getters see it
			// for the rest of the run.
			_configValues[key] = value;

			// 更新静态属性
			if (key == CallbackUrlKey)
			{
				CallbackUrl = value;
			}

			SaveConfig();
		}

		/// <summary>
		/// 获取指定配置值
		/// </summary>
		public static string GetValue(string key, string defaultValue = null)
		{
			// An empty stored value such as "CallbackUrl=" is returned as "", not replaced by the
			// default. The default applies only when the key is absent.
			return _configValues.ContainsKey(key) ? _configValues[key] : defaultValue;
		}

		public static int GetPort()
		{
			if (int.TryParse(GetValue(PortKey, DefaultPort.ToString()), out int port) &&
				port > 0 && port < 65536)
			{
				return port;
			}
			return DefaultPort;
		}

		public static void SetPort(int port)
		{
			if (port > 0 && port < 65536)
			{
				SaveConfig(PortKey, port.ToString());
			}
		}

		public static string GetCallbackUrl()
		{
			return GetValue(CallbackUrlKey, "");
		}
		public static string GetNpcServer()
		{
			return GetValue(NpcServerKey, "");
		}

		public static void SetNpcServer(string server)
		{
			SaveConfig(NpcServerKey, server ?? "");
		}

		public static string GetNpcVkey()
		{
			return GetValue(NpcVkeyKey, "");
		}

		public static void SetNpcVkey(string vkey)
		{
			SaveConfig(NpcVkeyKey, vkey ?? "");
		}
		public static void SetCallbackUrl(string url)
		{
			if (!string.IsNullOrWhiteSpace(url) &&
				(url.StartsWith("http://") || url.StartsWith("https://")))
			{
				SaveConfig(CallbackUrlKey, url);
			}
		}
		public static string GetCleanerFolderPath()
		{
			return GetValue(CleanerFolderPathKey, "");
		}

		public static void SetCleanerFolderPath(string path)
		{
			SaveConfig(CleanerFolderPathKey, path ?? "");
		}

		public static string GetCleanerCron()
		{
			return GetValue(CleanerCronKey, DefaultCleanerCron);
		}

		public static void SetCleanerCron(string cron)
		{
			SaveConfig(CleanerCronKey, cron ?? DefaultCleanerCron);
		}

		public static bool GetCleanerEnabled()
		{
			// Case-insensitive: "True" or "TRUE" give true, and any other text gives false.
			return GetValue(CleanerEnabledKey, "false").ToLower() == "true";
		}

		public static void SetCleanerEnabled(bool enabled)
		{
			// bool.ToString gives "True", which is stored as "true" to match the check above.
			SaveConfig(CleanerEnabledKey, enabled.ToString().ToLower());
		}

		public static string GetCleanerLastCleanTime()
		{
			return GetValue(CleanerLastCleanTimeKey, "暂无");
		}

		public static void SetCleanerLastCleanTime(string time)
		{
			SaveConfig(CleanerLastCleanTimeKey, time ?? "暂无");
		}
	}
}
