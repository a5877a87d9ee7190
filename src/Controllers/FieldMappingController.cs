/*
 * Returns a form's data field mappings for one language as an OData-queryable list, after checking
 * that the content is a form that allows its data to be exposed.
 */
using System.Linq;
using EPiServer.AddOns.Helpers;
using EPiServer.Forms.Core;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.ServiceApi.Configuration;
using EPiServer.ServiceLocation;
using EPiServer.Core;
using EPiServer.Forms.Core.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;

namespace EPiServer.Forms.ServiceApi.Controllers
{
    [Route("EPiServer.Forms.ServiceApi/")]
    public class FieldMappingController : FormODataControllerBase
    {
        /// <summary>
        /// Resolved through the service locator when Service is read, so the repository needs no
        /// constructor injection.
        /// </summary>
        private Injected<IFormRepository> _formRepository;

        [EnableQuery]
        [AuthorizePermission("EPiServerServiceApi", "ReadAccess")]
        [HttpGet("GetFieldMapping(Id={Id},Language={Language})")]
        public IActionResult GetFieldMapping([FromODataUri]int Id, [FromODataUri]string Language)
        {
            var contentRef = new ContentReference(Id);
            var content = contentRef.GetContent(true, Language);

            // The cast yields null both when the content is not a form and when no content came
            // back.
            var definition = content as FormContainerBlock;
            if (definition == null)
            {
                return NotFound();
            }

            if (!definition.AllowExposingDataFeeds)
            {
                return Unauthorized();
            }

            // The mapping lookup is keyed by the content's GUID plus language, not by the numeric
            // Id.
            var formIdentity = new FormIdentity() { Guid = content.ContentGuid, Language = Language };
            var mapping = _formRepository.Service.GetDataFieldMappings(formIdentity);

            // AsQueryable lets EnableQuery apply the client's OData query options after the
            // submission-id column is filtered out.
            return Ok(mapping.Where(m => m.Name != "SYSTEMCOLUMN_SubmissionId").AsQueryable());
        }
    }
}
