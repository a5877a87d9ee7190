/*
 * An exception type that CustomExceptionFilter recognises and turns into a 500 response.
 */
using System;

namespace EPiServer.Forms.ServiceApi.Services.Internal
{
    internal class FormServiceApiException : Exception
    {
        public FormServiceApiException(string message) : base(message) { }
    }
}
