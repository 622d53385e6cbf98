/*
 * Runs as a Web API exception filter: it logs the method and full request URI with the exception,
 * then replaces the response with an error body that carries only the exception's Message.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using Robot.Utils;

namespace Robot.Advice
{
	/// <summary>
	/// 全局异常过滤器：记录请求与异常，返回 500 和异常信息
	/// </summary>
	public class GlobalExceptionFilter : ExceptionFilterAttribute
	{
		public override void OnException(HttpActionExecutedContext context)
		{
			Logger.Error("请求处理异常: " + context.Request.Method + " " + context.Request.RequestUri, context.Exception);
			context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, context.Exception.Message);
		}
	}
}
