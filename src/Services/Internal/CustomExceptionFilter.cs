/*
 * Turns FormServiceApiException into an HTTP 500 whose body is the exception's message alone.
 * Every other exception is left unhandled and continues up the normal pipeline.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Net;

namespace EPiServer.Forms.ServiceApi.Services.Internal
{
    public class CustomExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            switch (context.Exception)
            {
                case FormServiceApiException:
                    context.Result = new ContentResult()
                    {
                        Content = context.Exception.Message,
                        StatusCode = (int)HttpStatusCode.InternalServerError,
                    };
                    break;
                // The result is not set and the exception is not marked handled, so MVC's default
                // error handling still runs for these exceptions.
                default:
                    break;
            }
        }
    }
}
