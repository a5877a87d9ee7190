/*
 * What InitializationModule sets up at start: the sign-in client registration from the settings,
 * and the exception filter that it adds to every action.
 */
using System;
using System.Collections.Generic;
using EPiServer.Forms.ServiceApi.Models.Internal;
using EPiServer.Forms.ServiceApi.Services.Internal;
using EPiServer.OpenIDConnect;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EPiServer.Forms.ServiceApi.Tests
{
    /// <summary>
    /// Each case builds its own host instead of sharing a fixture, because each starts with
    /// different settings.
    /// </summary>
    public class StartTests
    {
        [Theory]
        [InlineData("client-1", "secret-1", true)]
        [InlineData("client-1", " ", false)]
        [InlineData("", "secret-1", false)]
        public void RegistersOneSignInClientOnlyWhenIdAndSecretAreSet(string clientId, string clientSecret, bool registered)
        {
            // UseSetting overrides the two settings for this host only, and disposing the factory
            // at the end of the test stops it.
            using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
                .UseSetting("EPiServer:ServiceApi:ClientId", clientId)
                .UseSetting("EPiServer:ServiceApi:ClientSecret", clientSecret));
            // The options exist only if AddOpenIDConnect ran, since that is what registers them,
            // so null means no client was set up. A blank secret or an empty id is enough to skip
            // it.
            var options = factory.Services.GetService<OpenIDConnectOptions>();
            if (!registered)
            {
                Assert.Null(options);
                return;
            }

            var application = Assert.Single(options.Applications);
            Assert.Equal(("client-1", "secret-1"), (application.ClientId, application.ClientSecret));
            Assert.Equal(new[] { "epi_service_api" }, application.Scopes);
        }

        [Fact]
        public void CustomExceptionFilterTurnsOnlyFormServiceApiExceptionsIntoA500WithTheirMessageAlone()
        {
            // Building a SubmissionRequest with a null first argument throws, and Record.Exception
            // catches it so the filter can be handed the exception the add-on itself raises.
            var thrown = Record.Exception(() => new SubmissionRequest(null, 20, 0, null, null, "", true));
            var result = Assert.IsType<ContentResult>(Filter(thrown).Result);
            Assert.Equal((500, "Invalid parameter. 'Id' is not valid"), (result.StatusCode, result.Content));

            // Any other exception leaves Result unset, so the usual error handling goes on.
            Assert.Null(Filter(new InvalidOperationException()).Result);
        }

        /// <summary>
        /// Runs the filter by hand on a bare context with an empty HttpContext, route data and
        /// action, with no host needed. It returns the context so the caller can read its Result.
        /// </summary>
        private static ExceptionContext Filter(Exception exception)
        {
            var actionContext = new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor());
            var context = new ExceptionContext(actionContext, new List<IFilterMetadata>()) { Exception = exception };
            new CustomExceptionFilter().OnException(context);
            return context;
        }
    }
}
