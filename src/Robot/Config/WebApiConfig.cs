/*
 * Sets up the self-hosted Web API and the server instance that hosts it. Register puts one JSON
 * formatter in place of the defaults, so output is indented camelCase. It also adds a message
 * handler and a global exception filter, and leaves a single route. WebApiFactory's static
 * constructor runs once, on first use of the type. It loads the saved settings, reads the port and
 * points the WebServer singleton at that port on every IPv4 interface.
 */
using System.Net.Http.Formatting;
using System.Runtime.InteropServices;
using System.Web.Http;
using System.Web.Http.SelfHost;
using Robot.Utils;
using WeComConsoleServer.Core;


namespace Robot.Config
{
    public static class WebApiConfig
	{
		public static void Register(this HttpSelfHostConfiguration config)
		{
			config.MaxReceivedMessageSize = 23068672;
			config.MaxBufferSize = 23068672; // 设置为 22MB（接近但略大于 21.54MB）
			// Message handlers run before routing, so this handler sees every request before any
			// controller is picked.
			config.MessageHandlers.Add(new NativeGatewayHandler());
			// 添加异常过滤器
			config.Filters.Add(new global::Robot.Advice.GlobalExceptionFilter());

			// 清除默认的 XML 格式化器
			config.Formatters.Clear();
			// 添加 JSON 格式化器
			config.Formatters.Add(new JsonMediaTypeFormatter());

			// 对 JSON 输出进行格式化（包括 Newtonsoft.Json）
			config.Formatters.JsonFormatter.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
			// Public property UserName is written as "userName" in responses.
			config.Formatters.JsonFormatter
				.SerializerSettings.ContractResolver =
				new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();

			// Only DefaultApi remains, so "api/message/send" resolves to controller message,
			// action send, with id left out.
			config.Routes.Clear();
			//配置路由规则
			config.Routes.MapHttpRoute(
				name: "DefaultApi",
				routeTemplate: "api/{controller}/{action}/{id}",
				defaults: new { id = RouteParameter.Optional }
			);
		}
	}
    public class WebApiFactory
    {
        #region Properties
        public static int BasePort { get; set; }
        public static WebServer Server { get; private set; }
        #endregion

        /// <summary>
        /// 构造器
        /// </summary>
        public WebApiFactory() { }

        /// <summary>
        /// 静态构造器
        /// </summary>
        static WebApiFactory()
        {
            // 加载配置的服务端口
            ConfigManager.LoadConfig();
            // GetPort falls back to 8060 when the stored value is missing, not a number, or
            // outside 1–65535.
            BasePort = ConfigManager.GetPort();

            // 初始化WebApi服务实例
            Server = WebServer.Instance;
            Server.BaseAddress = $"http://0.0.0.0:{BasePort}/";
        }
    }
}
