/*
 * Wraps every request on its way into the pipeline. Because Leave sits in a finally, a request is
 * counted out even when the inner handlers throw or are cancelled, so the count NativeBridge waits
 * on can drop back to zero.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WeComConsoleServer.Core
{
	/// <summary>
	/// 所有请求的入口：计入 NativeBridge，更新准备期间返回 503
	/// </summary>
	public class NativeGatewayHandler : DelegatingHandler
	{
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			if (!NativeBridge.Instance.TryEnter())
				return request.CreateErrorResponse(HttpStatusCode.ServiceUnavailable, "客户端正在更新，请稍后再试");
			try
			{
				return await base.SendAsync(request, cancellationToken);
			}
			finally
			{
				NativeBridge.Instance.Leave();
			}
		}
	}
}
