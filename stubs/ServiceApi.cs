/*
 * Stand-in for the service-API and sign-in packages. Sign-in and permissions are not rebuilt:
 * AuthorizePermission lets every caller through, and AddOpenIDConnect only runs its options
 * callback, registers the options (with their client applications) as a service the host can read,
 * and logs each application's client id and scopes, never its secret.
 */
using System;
using System.Collections.Generic;
using EPiServer.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceApi
{
    /// <summary>
    /// The service API's own start-up module, which the add-on's module runs after.
    /// </summary>
    public class IntegrationInitialization
    {
    }
}

namespace EPiServer.ServiceApi.Configuration
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class AuthorizePermissionAttribute : Attribute
    {
        public AuthorizePermissionAttribute(string groupName, string permissionName)
        {
        }
    }
}

namespace EPiServer.ServiceApi.Controllers
{
    public abstract class ApiController : ControllerBase
    {
    }
}

namespace EPiServer.Cms.UI.AspNetIdentity
{
    public class ApplicationUser
    {
    }
}

namespace EPiServer.OpenIDConnect
{
    public class OpenIDConnectApplication
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public ICollection<string> Scopes { get; } = new List<string>();
    }

    public class OpenIDConnectOptions
    {
        public ICollection<OpenIDConnectApplication> Applications { get; } = new List<OpenIDConnectApplication>();
    }

    public static class OpenIDConnectServiceCollectionExtensions
    {
        private static readonly ILogger _log = LogManager.GetLogger(typeof(OpenIDConnectServiceCollectionExtensions));

        public static IServiceCollection AddOpenIDConnect<TUser>(this IServiceCollection services, bool useDevelopmentCertificate, Action<object> configureServer, Action<object> configureValidation, bool createSchema, Action<OpenIDConnectOptions> configureOptions)
        {
            var options = new OpenIDConnectOptions();
            configureOptions(options);
            foreach (var application in options.Applications)
            {
                _log.Information($"Sign-in client application '{application.ClientId}' registered with scopes: {string.Join(", ", application.Scopes)}.");
            }

            return services.AddSingleton(options);
        }
    }
}
