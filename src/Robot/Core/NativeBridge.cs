/*
 * Keeps one process-wide count of in-flight API requests and a closed flag, both changed only
 * under the gate lock. NativeGatewayHandler calls TryEnter before each request and Leave after it.
 * TryPrepareForUpdateAsync closes the gate, polls the count, and then either keeps the gate closed
 * and returns true, or reopens it. After a true result, closed stays set until
 * CancelPreparedUpdate is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WeComConsoleServer.Core
{
	/// <summary>
	/// 统计进行中的 API 请求；客户端更新前关闭入口，等待请求结束
	/// </summary>
	public sealed class NativeBridge
	{
		public static NativeBridge Instance { get; } = new NativeBridge();

		/// <summary>
		/// 程序安装目录
		/// </summary>
		public static string Root { get { return Path.GetDirectoryName(typeof(NativeBridge).Assembly.Location); } }

		private readonly object gate = new object();
		private int active;
		private bool closed;

		private NativeBridge() { }

		/// <summary>
		/// 小写十六进制 SHA-256，与 UpdateProtocol.HashFile 相同
		/// </summary>
		public static string Hash(byte[] data)
		{
			// BitConverter gives uppercase pairs joined by dashes, such as "AB-01"; removing the
			// dashes and lowering the case gives "ab01".
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// 请求进入；入口已为更新关闭时返回 false
		/// </summary>
		public bool TryEnter()
		{
			lock (gate)
			{
				if (closed) return false;
				active++;
				return true;
			}
		}

		public void Leave()
		{
			lock (gate) active--;
		}

		/// <summary>
		/// 关闭入口并最多等待 5 秒；仍有请求未结束则重新打开入口并返回 false
		/// </summary>
		public async Task<bool> TryPrepareForUpdateAsync()
		{
			lock (gate) closed = true;
			var waited = Stopwatch.StartNew();
			while (Volatile.Read(ref active) > 0 && waited.ElapsedMilliseconds < 5000) await Task.Delay(100);
			lock (gate)
			{
				// While closed, no new request can enter, so active can only fall during the wait;
				// zero means every earlier request has left.
				if (active == 0) return true;
				closed = false;
				return false;
			}
		}

		public void CancelPreparedUpdate()
		{
			lock (gate) closed = false;
		}
	}
}
