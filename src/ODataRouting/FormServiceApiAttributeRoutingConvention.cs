/*
 * Limits OData attribute routing to controllers derived from FormODataControllerBase, and lets
 * startup build the attribute route table before the first request. EnsureInitialized uses
 * reflection on private fields of the Web API controller selector and of the base convention. It
 * takes the controller mapping and fills the base class's attribute mappings only while they are
 * still null. ShouldMapController is the base class's filter that decides which controllers get
 * OData routes.
 */
using System;
using System.Collections.Concurrent;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http;
using Microsoft.AspNet.OData.Routing.Conventions;

using EPiServer.Forms.ServiceApi.Controllers;
namespace ODataRouting
{
    /// <summary>
    /// Represent routing convention for this Asp.Net Web API.
    /// </summary>
    public class FormServiceApiAttributeRoutingConvention : AttributeRoutingConvention
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FormServiceApiAttributeRoutingConvention"/> class.
        /// </summary>
        /// <param name="routeName">The name of the OData route.</param>
        /// <param name="configuration">The <see cref="HttpConfiguration"/> for this Asp.Net Web API.</param>
        public FormServiceApiAttributeRoutingConvention(string routeName, HttpConfiguration configuration)
            : base(routeName, configuration)
        {
        }

        /// <summary>
        /// We need to make sure this is called as early as possible so we can get the latest controller mapping info from Asp.Net Web API.
        /// </summary>
        public void EnsureInitialized(HttpConfiguration config)
        {
            // This is the selector registered in the configuration services; its private lazy
            // cache shows whether the controller mapping has already been computed.
            var selector = config.Services.GetHttpControllerSelector();
            // check whether the controller mapping has been populated before. If not, use a new selector to build it.
            Lazy<ConcurrentDictionary<string, HttpControllerDescriptor>> controllerInfoCache =
                selector.GetType().GetField("_controllerInfoCache", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(selector) as Lazy<ConcurrentDictionary<string, HttpControllerDescriptor>>;
            // When the cache is null or not yet created, a new DefaultHttpControllerSelector over
            // the same configuration computes the mapping, so the registered selector's lazy cache
            // is not forced here.
            if (controllerInfoCache == null || !controllerInfoCache.IsValueCreated)
            {
                selector = new DefaultHttpControllerSelector(config);
            }
            // Only the controller descriptors are needed; the controller-name keys are dropped.
            var controllerMapping = selector.GetControllerMapping().Values;
            var attributeMappingsFieldInfo = this.GetType().BaseType.GetField("_attributeMappings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The mappings are built at most once: if the base class has already filled them, they
            // are kept as they are.
            if (attributeMappingsFieldInfo.GetValue(this) == null)
            {
                // Calls the base class's private builder with the descriptors and stores its
                // result in the same private field it would fill itself.
                var attributeMappings = this.GetType().BaseType.GetMethod("BuildAttributeMappings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(this, new object[] { controllerMapping });
                attributeMappingsFieldInfo.SetValue(this, attributeMappings);
            }
        }

        /// <summary>
        /// Whether a controller should be mapped to current OData engine for supporting OData requests.
        /// </summary>
        /// <param name="controller">The <see cref="HttpControllerDescriptor"/>.</param>
        public override bool ShouldMapController(HttpControllerDescriptor controller)
        {
            // Returns true for FormODataControllerBase and any subclass of it, and false for every
            // other controller type.
            return typeof(FormODataControllerBase).IsAssignableFrom(controller.ControllerType);
        }
    }
}
