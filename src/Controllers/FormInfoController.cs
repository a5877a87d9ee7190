/*
 * Lists the forms known for a language through OData, keeping only forms that allow data feeds.
 * Access is gated by the ReadAccess service API permission on the action.
 */
using EPiServer.AddOns.Helpers;
using EPiServer.Forms.Core;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using EPiServer.ServiceApi.Configuration;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using System.Linq;

namespace EPiServer.Forms.ServiceApi.Controllers
{
    [Route("EPiServer.Forms.ServiceApi/")]
    public class FormInfoController : FormODataControllerBase
    {
        private Injected<IFormRepository> _formRepository;

        [EnableQuery]
        [AuthorizePermission("EPiServerServiceApi", "ReadAccess")]
        [HttpGet("GetFormsInfo(Language={Language})")]
        public IActionResult GetFormsInfo([FromODataUri] string Language)
        {
            // Each form's content is loaded once per item to read its AllowExposingDataFeeds flag,
            // and forms with feeds turned off are dropped from the list.
            var output = _formRepository.Service.GetFormsInfo(Language).Where(i => (i.FormGuid.GetContent(true, Language) as FormContainerBlock).AllowExposingDataFeeds);
            return Ok(output.AsQueryable());
        }
    }
}
