/*
 * Registers the service API's MVC controllers, OData routing and, when configured, OpenID Connect
 * client authentication, while the container is being built. ConfigureContainer adds every
 * controller with CustomExceptionFilter applied globally. It then mounts an OData model of three
 * entity sets under the same route prefix the controllers use. Client authentication is added only
 * when both a client id and a client secret are configured. The module dependency makes it run
 * after IntegrationInitialization, and the three lifecycle methods have no work to do.
 */
using System;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using EPiServer.Cms.UI.AspNetIdentity;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Models;
using EPiServer.Forms.Core.Models.Internal;
using EPiServer.Forms.ServiceApi.Services.Internal;
using EPiServer.OpenIDConnect;
using EPiServer.ServiceApi;

namespace EPiServer.Forms.ServiceApi
{
    [InitializableModule]
    [ModuleDependency(typeof(IntegrationInitialization))]
    public class InitializationModule : IConfigurableModule, IInitializableModule
    {
        private static readonly ILogger _log = LogManager.GetLogger(typeof(InitializationModule));

        public void ConfigureContainer(ServiceConfigurationContext serviceConfigurationContext)
        {
            // The filter is added globally, so every action in the application passes its
            // exceptions through CustomExceptionFilter, not only actions in this API.
            serviceConfigurationContext.Services.AddControllers(option => { option.Filters.Add<CustomExceptionFilter>(); })
                .AddOData(option =>
                {
                    // The prefix matches the controllers' Route attributes, but the model declares
                    // no functions, so their actions stay plain routes on which EnableQuery builds
                    // a model of its own; the options therefore allow the query options that this
                    // model enables, and SetMaxTop(100) rejects any request with $top above 100.
                    option.AddRouteComponents("EPiServer.Forms.ServiceApi", GetODataModel())
                        .Select().Count().Filter().OrderBy().SetMaxTop(100);
                });
            ConfigApiAuthentication(serviceConfigurationContext);
        }

        private static void ConfigApiAuthentication(ServiceConfigurationContext serviceConfigurationContext)
        {
            // Builds a temporary provider from the registrations made so far, because
            // IConfiguration cannot be read in any other way while the container is still being
            // configured.
            var configuration = serviceConfigurationContext.Services.BuildServiceProvider().GetService<IConfiguration>();
            string clientId = configuration.GetValue<string>("EPiServer:ServiceApi:ClientId");
            string clientSecret = configuration.GetValue<string>("EPiServer:ServiceApi:ClientSecret");

            // Both values must be non-blank; if either is missing or whitespace, this whole block
            // is skipped and no OpenID Connect client application is registered.
            if (!string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret))
            {
                // The comparison is exact and case-sensitive, so only the literal value
                // "Development" turns development mode on.
                bool isDevelopmentMode = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";
                serviceConfigurationContext.Services.AddOpenIDConnect<ApplicationUser>(isDevelopmentMode, null, null, true, (o)=>
                {
                    // Registers a single client that is granted only the "epi_service_api" scope,
                    // using the configured credentials.
                    o.Applications.Add(new OpenIDConnectApplication()
                    {
                        ClientId = clientId,
                        ClientSecret = clientSecret,
                        Scopes = { "epi_service_api" }
                    });
                });
            }
        }

        /// <summary>
        /// Used to initialize application modules like registering routes, dependency injection services etc.
        /// </summary>
        /// <param name="context"></param>
        public void Initialize(InitializationEngine context)
        {
        }

        /// <summary>
        /// Used to prepare the module for execution and set configuration parameters inside modules.
        /// </summary>
        /// <param name="parameters">Parameters contains a set of key-value pairs if specified in the module tags</param>
        public void Preload(string[] parameters)
        {
        }

        /// <summary>
        /// Used to uninitialize a module. Uninitialize is called in reverse order of dependencies.
        /// </summary>
        /// <param name="context"></param>
        public void Uninitialize(InitializationEngine context)
        {
        }

        /// <summary>
        /// Each entity set is keyed on the property its rows are identified by, and each enables
        /// $select, $count, $filter and $orderby. Page(100, 100) caps $top at 100 and serves
        /// server-side pages of 100 rows.
        /// </summary>
        private static IEdmModel GetODataModel()
        {
            ODataConventionModelBuilder builder = new ODataConventionModelBuilder();
            // Registers ContentReference as a complex type, so members of that type map to a
            // keyless structured value in the model.
            builder.ComplexType<ContentReference>();
            builder.EntitySet<Submission>("Submission").EntityType.HasKey(x => x.Id)
                .Select().Count().Filter().Page(100, 100).OrderBy();
            builder.EntitySet<FriendlyNameInfo>("FriendlyNameInfo").EntityType.HasKey(x => x.ElementId)
                .Select().Count().Filter().Page(100, 100).OrderBy();
            builder.EntitySet<FormInfo>("FormInfo").EntityType.HasKey(x => x.Id)
                .Select().Count().Filter().Page(100, 100).OrderBy();
            return builder.GetEdmModel();
        }
    }
}
