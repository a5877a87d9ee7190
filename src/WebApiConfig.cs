/*
 * Registers the forms service on a Web API configuration. It builds an OData v4 model of entity
 * sets, the DeleteFormData action and the Get functions, then maps an OData route and a
 * conventional controller/action route under one prefix. The custom routing convention is inserted
 * ahead of the defaults. After the configuration is initialized and the exception filter is added,
 * its mappings are built eagerly unless an app setting says otherwise.
 */
using System.Configuration;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Formatter;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using ODataRouting;
using EPiServer.Core;
using EPiServer.Forms.ServiceApi.Services.Internal;
using System.Web.Http;
using EPiServer.Forms.Core.Models.Internal;
using EPiServer.Forms.Core.Models;

namespace EPiServer.Forms.ServiceApi
{
    public class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // configure for OData v4.0
            ODataModelBuilder modelBuilder = new ODataConventionModelBuilder();
            // ContentReference is declared a complex type, so it can appear inside entities
            // without needing a key of its own.
            modelBuilder.ComplexType<ContentReference>();
            var deleteFormData = modelBuilder.Action("DeleteFormData");
            // DeleteFormData is an unbound action that takes an int Id and a collection of
            // submission id strings.
            deleteFormData.Parameter<int>("Id");
            deleteFormData.CollectionParameter<string>("SubmissionIds");
            modelBuilder.EntitySet<Submission>("FormData").EntityType.HasKey(i => i.Id);
            var getFormData = modelBuilder.Function("GetFormData");
            getFormData.Parameter<int>("Id");
            getFormData.Parameter<string>("Language");
            getFormData.ReturnsCollectionFromEntitySet<Submission>("FormData");
            modelBuilder.EntitySet<FriendlyNameInfo>("FriendlyNameInfo").EntityType.HasKey(i => i.ElementId);
            var getFriendlyNameInfo = modelBuilder.Function("GetFriendlyNameInfo");
            getFriendlyNameInfo.Parameter<int>("Id");
            getFriendlyNameInfo.Parameter<string>("Language");
            getFriendlyNameInfo.ReturnsCollectionFromEntitySet<FriendlyNameInfo>("FriendlyNameInfo");
            modelBuilder.EntitySet<FriendlyNameInfo>("FriendlyNameInfo").EntityType.HasKey(i => i.ElementId);
            // GetFieldMapping takes the same Id and Language parameters as GetFriendlyNameInfo and
            // returns entities from the same FriendlyNameInfo set.
            var getFieldMapping = modelBuilder.Function("GetFieldMapping");
            getFieldMapping.Parameter<int>("Id");
            getFieldMapping.Parameter<string>("Language");
            getFieldMapping.ReturnsCollectionFromEntitySet<FriendlyNameInfo>("FriendlyNameInfo");
            modelBuilder.EntitySet<FormInfo>("FormInfo").EntityType.HasKey(i => i.Id);
            var getFormsInfo = modelBuilder.Function("GetFormsInfo");
            getFormsInfo.Parameter<string>("Language");
            getFormsInfo.ReturnsCollectionFromEntitySet<FormInfo>("FormInfo");

            var odataFormatters = ODataMediaTypeFormatters.Create();
            // Inserting at index 0 makes content negotiation try the OData formatters before the
            // formatters already registered.
            config.Formatters.InsertRange(0, odataFormatters);

            var model = modelBuilder.GetEdmModel();
            var routingConventions = ODataRoutingConventions.CreateDefault();
            var formServiceApiConvention = new FormServiceApiAttributeRoutingConvention("ODataRoute", config);
            // At index 0 this convention is consulted before the default conventions when a
            // controller and action are selected.
            routingConventions.Insert(0, formServiceApiConvention);
            config.MapODataServiceRoute("ODataRoute", "EPiServer.Forms.ServiceApi", model, new DefaultODataPathHandler(), routingConventions);


            // Non-OData controllers share the same prefix, and a request that names only a
            // controller goes to its index action.
            config.Routes.MapHttpRoute(
                 name: "EPiServer.Forms.ServiceApi.Default",
                 routeTemplate: "EPiServer.Forms.ServiceApi/{controller}/{action}",
                 defaults: new { action = "index" }
             );
            // The configuration is finalized before the convention reads the controller mapping
            // from it.
            config.EnsureInitialized();
            config.Filters.Add(new CustomExceptionFilterAttribute());
            if (!IsApiAttributeRoutingConventionIgnored())
            {
                formServiceApiConvention.EnsureInitialized(config);
            }
        }

        /// <summary>
        /// Parses the app setting as a bool, so a missing value or a value such as "yes" fails to
        /// parse and yields false, which keeps the eager build on.
        /// </summary>
        private static bool IsApiAttributeRoutingConventionIgnored()
        {
            if (bool.TryParse(ConfigurationManager.AppSettings["episerver:formserviceapi:attributeroutingconvention:ignoreensureinitialized"], out bool value))
            {
                return value;
            }
            return false;
        }
    }
}
