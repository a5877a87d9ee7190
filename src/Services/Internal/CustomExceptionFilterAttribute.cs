/*
 * Turns any unhandled exception from a Web API action into a 500 response whose error body carries
 * the exception message and, under ExceptionType, the exception's short type name.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace EPiServer.Forms.ServiceApi.Services.Internal
{
    public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            var httpResponse = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, context.Exception.Message);
            ((HttpError)((ObjectContent)httpResponse.Content).Value)["ExceptionType"] = context.Exception.GetType().Name;
            context.Response = httpResponse;
        }
    }
}
