namespace WebServerConsole.Utils
{
	/// <summary>
	/// 日志控制台状态
	/// </summary>
	public static class WinApi
	{
		/// <summary>
		/// 日志控制台是否已创建；为 false 时 Logger 不写控制台
		/// </summary>
		public static bool IsLogConsoleCreated { get; set; }
	}
}
