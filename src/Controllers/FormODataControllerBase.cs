/*
 * Shared empty base class that makes the OData controllers ODataController types.
 */
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace EPiServer.Forms.ServiceApi.Controllers
{
    public class FormODataControllerBase : ODataController
    {
    }
}
