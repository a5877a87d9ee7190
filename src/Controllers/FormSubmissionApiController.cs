/*
 * Serves a plain JSON endpoint, outside OData, that pages, sorts and date-filters a form's
 * submissions through FormSubmissionService. Access checks run before parameter checks, so a bad
 * skip on an unknown id still gives 404. Invalid paging values give 400, and the response carries
 * one page together with the overall total.
 */
using EPiServer.AddOns.Helpers;
using EPiServer.Forms.ServiceApi.Models.Internal;
using EPiServer.Forms.ServiceApi.Services.Internal;
using EPiServer.ServiceApi.Controllers;
using EPiServer.ServiceApi.Configuration;
using Microsoft.AspNetCore.Mvc;
using System;

namespace EPiServer.Forms.ServiceApi.Controllers
{
    [Route("EPiServer.Forms.ServiceApi/FormSubmission")]
    [AuthorizePermission("EPiServerServiceApi", "ReadAccess")]
    public class FormSubmissionApiController : ApiController
    {
        private readonly FormSubmissionService _formSubmissionService;
        public FormSubmissionApiController(FormSubmissionService formSubmissionService)
        {
            _formSubmissionService = formSubmissionService;
        }

        [HttpGet("{id}")]
        public IActionResult Index(int id, string language = "", int skip = 0, int top = 20, string sortColumnName = "", bool sortDescending = true, DateTime? beginDate = null, DateTime? endDate = null)
        {
            var content = new EPiServer.Core.ContentReference(id).GetContent(true, language);
            var form = content as Forms.Implementation.Elements.FormContainerBlock;
            if (form == null)
            {
                return NotFound();
            }

            if (!form.AllowExposingDataFeeds)
            {
                return Unauthorized();
            }

            if (!content.QueryDistinctAccess(EPiServer.Security.AccessLevel.Read))
            {
                return StatusCode(403);
            }
            // There is no upper limit on top here; only values below the minimum are rejected.
            if (skip < 0)
            {
                return BadRequest("Invalid parameter. 'skip' should greater or equal 0.");
            }
            if (top < 1)
            {
                return BadRequest("Invalid parameter. 'top' should greater or equal 1.");
            }

            var formIden = new Core.Models.FormIdentity()
            {
                Guid = content.ContentGuid,
                Language = language
            };

            //Convert local date to utc
            beginDate = beginDate?.ToUniversalTime();
            // ToUniversalTime treats an Unspecified kind as server-local time and leaves values
            // already marked Utc unchanged.
            endDate = endDate?.ToUniversalTime();

            var submissionRequest = new SubmissionRequest(formIden, top, skip, beginDate, endDate, sortColumnName, sortDescending);

            var rs = _formSubmissionService.GetSubmissionData(submissionRequest);
            return Ok(rs);
        }
    }
}
