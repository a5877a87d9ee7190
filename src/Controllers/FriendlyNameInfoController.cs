/*
 * Returns, through OData, the field names and friendly names of one form, so that clients can
 * label submission columns. The form is resolved and checked the same way as in
 * FormDataController, with 404 when it is not a form and 401 when data feeds are off.
 */
using EPiServer.AddOns.Helpers;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Models;
using EPiServer.Forms.Core.Models.Internal;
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
    public class FriendlyNameInfoController : FormODataControllerBase
    {
        private Injected<IFormRepository> _formRepository;

        [EnableQuery]
        [AuthorizePermission("EPiServerServiceApi", "ReadAccess")]
        [HttpGet("GetFriendlyNameInfo(Id={Id},Language={Language})")]
        public IActionResult GetFriendlyNameInfo([FromODataUri] int Id, [FromODataUri] string Language)
        {
            var content = new EPiServer.Core.ContentReference(Id).GetContent(true, Language);
            if (content is not FormContainerBlock form)
            {
                return NotFound();
            }

            if (!form.AllowExposingDataFeeds)
            {
                return Unauthorized();
            }

            FormIdentity formIdentity = new()
            {
                Guid = content.ContentGuid,
                Language = Language
            };

            // The submission-id system column is filtered out, so it never appears among the
            // returned field names.
            var outputResult = _formRepository.Service.GetDataFriendlyNameInfos(formIdentity)
                .Where(fn => fn.ElementId != "SYSTEMCOLUMN_SubmissionId");
            return Ok(outputResult.AsQueryable());
        }
    }
}
