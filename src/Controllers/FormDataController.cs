/*
 * Serves two OData actions for a form's submissions: reading them all, and deleting chosen ones.
 * Both require the class-level ReadAccess permission and resolve the form from its content id.
 * Both apply the same checks in order: 404 if the content is not a form, 401 if the form has data
 * feeds turned off, and 403 if the caller lacks the needed content access, which is read for GET
 * and delete for deletion.
 */
using EPiServer.Core;
using EPiServer.Forms.Core.Data;
using EPiServer.Forms.Core.Models;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using EPiServer.ServiceApi.Configuration;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.AddOns.Helpers;

namespace EPiServer.Forms.ServiceApi.Controllers
{
    [Route("EPiServer.Forms.ServiceApi/")]
    [AuthorizePermission("EPiServerServiceApi", "ReadAccess")]
    public class FormDataController : FormODataControllerBase
    {
        private Injected<IFormDataRepository> _formDataRepository;

        [EnableQuery]
        [HttpGet("GetFormData(Id={Id},Language={Language})")]
        public IActionResult GetFormData([FromODataUri] int Id, [FromODataUri] string Language)
        {
            var content = new ContentReference(Id).GetContent(true, Language);
            if (content is not FormContainerBlock form)
            {
                return NotFound();
            }

            if (!form.AllowExposingDataFeeds)
            {
                return Unauthorized();
            }

            if (!content.QueryDistinctAccess(AccessLevel.Read))
            {
                return StatusCode(403);
            }

            FormIdentity formIdentity = new()
            {
                Guid = content.ContentGuid,
                Language = Language
            };

            // Loads every submission across the widest possible date range; EnableQuery then
            // applies $filter, $orderby, $top and paging to the in-memory result.
            var outputResult = _formDataRepository.Service.GetSubmissionData(formIdentity, DateTime.MinValue, DateTime.MaxValue, false);
            // With no language given, submissions are returned unchanged, including their language
            // column.
            if (string.IsNullOrEmpty(Language))
            {
                return Ok(outputResult.AsQueryable());
            }
            // Removes the language key from each submission's Data dictionary. This runs lazily
            // while the response is serialised and changes the submission objects themselves.
            var finalOutputResult = outputResult.Select(submission =>
            {
                submission.Data.Remove("SYSTEMCOLUMN_Language");
                return submission;
            });
            return Ok(finalOutputResult.AsQueryable());
        }

        [HttpPost("DeleteFormData")]
        [HttpDelete("DeleteFormData")]
        public IActionResult DeleteFormData(ODataActionParameters parameters)
        {
            if (parameters == null)
            {
                return NotFound();
            }

            // The Id value is parsed from its string form, and a missing Id or anything that is not
            // an integer gives 404 rather than 400.
            if (!int.TryParse(parameters.GetValueOrDefault("Id")?.ToString(), out var id))
            {
                return NotFound();
            }

            // SubmissionIds is expected to serialise to a JSON array of strings, such as
            // ["a","b"], and is read back from that text.
            var submissionIds = System.Text.Json.JsonSerializer.Deserialize<IEnumerable<string>>(parameters["SubmissionIds"].ToString());

            var content = new ContentReference(id).GetContent(true, null);
            if (content is not FormContainerBlock form)
            {
                return NotFound();
            }

            if (!form.AllowExposingDataFeeds)
            {
                return Unauthorized();
            }

            if (!content.QueryDistinctAccess(AccessLevel.Delete))
            {
                return StatusCode(403);
            }

            // This runs only after the permission checks, so an empty or null id list returns 200
            // without touching the repository.
            if (submissionIds is null || !submissionIds.Any())
            {
                return Ok();
            }

            // This identity carries no language, unlike the one built for reading.
            FormIdentity formIdentity = new()
            {
                Guid = content.ContentGuid
            };
            // Deletion goes ahead only if at least one of the given ids exists. If none match, the
            // result is 404. If some match, the full id list is passed to the delete call.
            if (_formDataRepository.Service.GetSubmissionData(formIdentity, submissionIds.ToArray()).Any())
            {
                _formDataRepository.Service.DeleteSubmissionData(formIdentity, submissionIds.ToArray());
                return Ok();
            }
            return NotFound();
        }
    }
}
