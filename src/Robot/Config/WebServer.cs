using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.SelfHost;
using System.Web.Http;
using Robot.Utils;
using System.ComponentModel.Design;
using System.Net.Sockets;
namespace Robot.Config
{
	/// <summary>
	/// Web服务器（WebApi宿主）
	/// </summary>
	public class WebServer
	{
		/// <summary>
		/// Web服务实例
		/// </summary>
		public static WebServer Instance
		{
			get
			{
				return _lazy.Value;
			}
		}
		/// <summary>
		/// Lazy's default mode is thread-safe, so one instance exists per process.
		/// </summary>
		private static Lazy<WebServer> _lazy = new Lazy<WebServer>(() => new WebServer());

		/// <summary>
		/// Web服务基础URL
		/// </summary>
		public string BaseAddress { get; set; }
		/// <summary>
		/// 成功启动后的回调函数
		/// </summary>
		public Action<WebServer> StartSuccessfulCallback { get; set; }
		/// <summary>
		/// 执行结束后的回调
		/// </summary>
		public Action<WebServer> RunEndCallback { get; set; }

		/// <summary>
		/// 运行异常的回调函数
		/// </summary>
		public Action<WebServer, AggregateException> StartExceptionCallback { get; set; }

		/// <summary>
		/// An empty BaseAddress starts nothing and fires no callback.
		/// </summary>
		private System.Threading.ManualResetEvent _webEvent;
		/// <summary>
		/// 默认构造器
		/// </summary>
		private WebServer() { }
		/// <summary>
		/// 启动WebApi服务
		/// </summary>
		public void StartWebServer()
		{
			// 如果Web服务地址为空，则直接退出
			if (string.IsNullOrEmpty(BaseAddress)) { return; }


			// 初始化WebApi服务宿主；宿主任务只用自己的这个事件，不读可能已被 StopWebServer 置空的字段
			var webEvent = _webEvent = new System.Threading.ManualResetEvent(false);
			// The host runs on a pool task, so this method returns at once. Success or failure is
			// reported only through the callbacks.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				// 创建Web宿主配置
				var config = new HttpSelfHostConfiguration(this.BaseAddress);

				// 注册WebApi配置

				WebApiConfig.Register(config);

				// 创建Web宿主服务
				using (HttpSelfHostServer server = new HttpSelfHostServer(config))
				{
					// Wait() wraps startup failures in AggregateException, which is the only type
					// caught below.
					try
					{
						// 开启宿主服务 启动WebServer服务
						server.OpenAsync().Wait();

						// Web服务启动成功后的回调函数
						if (this.StartSuccessfulCallback != null)
						{
							this.StartSuccessfulCallback(this);
						}
						//wait；StopWebServer 先 Set 再 Close，事件已关闭同样表示已停止
						try { webEvent.WaitOne(); } catch (ObjectDisposedException) { }

						// 执行结束后的回调函数
						if (this.RunEndCallback != null)
						{
							// This is reached only after StopWebServer sets the event.
							this.RunEndCallback(this);
						}
					}
					catch (AggregateException ae)
					{
						// The event is set, closed and nulled here so a later StopWebServer call
						// does nothing, unless StopWebServer has already taken and closed it.
						if (Interlocked.CompareExchange(ref _webEvent, null, webEvent) == webEvent)
						{
							webEvent.Set();
							webEvent.Close();
						}

						// 执行异常的回调函数
						if (this.StartExceptionCallback != null)
						{
							this.StartExceptionCallback(this, ae);
						}
					}
					finally
					{
						// This runs after both a normal stop and a failed start.
						server.CloseAsync().Wait();
						server.Dispose();
					}
				}
			});
		}
		/// <summary>
		/// 停止WebApi服务
		/// </summary>
		public void StopWebServer()
		{
			// 释放WebEvent对象 并将其重置为null（取走与置空是一步，与宿主任务的 catch 不会重复释放）
			var webEvent = Interlocked.Exchange(ref _webEvent, null);
			if (webEvent != null)
			{
				// Setting the event releases the host task, which then runs RunEndCallback and
				// closes the server.
				webEvent.Set();
				webEvent.Close();
			}
		}
	}
}
