/*
 * Turns a validated SubmissionRequest into a repository query and wraps the resulting page in a
 * SubmissionResponse with its total count.
 */
using EPiServer.Forms.Core.Data;
using EPiServer.Forms.ServiceApi.Models.Internal;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Forms.ServiceApi.Services.Internal
{
    [ServiceConfiguration(typeof(FormSubmissionService))]
    public class FormSubmissionService
    {
        private readonly IFormDataRepository _formDataRepository;
        public FormSubmissionService(IFormDataRepository formDataRepository)
        {
            _formDataRepository = formDataRepository;
        }

        /// <summary>
        /// Skip and Top become an inclusive item range. For example, Skip 40 and Top 20 give Start
        /// 40 and End 59. A sort column is added only when a name is given, and missing dates widen
        /// the window to all time. The repository reports the overall total through totalRange.
        /// </summary>
        public virtual SubmissionResponse GetSubmissionData(SubmissionRequest request)  
        {
            ItemRange range = new() { Start = request.Skip, End = (request.Skip + request.Top) - 1 };
            List<SortColumn> sortColumns = new();
            if (!string.IsNullOrEmpty(request.SortColumnName))
            {
                sortColumns.Add(new() { ColumnName = request.SortColumnName, SortDescending = request.SortDescending });
            }

            // A null bound becomes DateTime.MinValue or DateTime.MaxValue, so an omitted begin or
            // end date leaves that side of the range open.
            var beginDate = request.BeginDate ?? DateTime.MinValue;
            var endDate = request.EndDate ?? DateTime.MaxValue;
            var submissions = _formDataRepository.GetSubmissionData(request.FormIden, beginDate, endDate, sortColumns, range, out ItemRange totalRange, false);

            // A null result from the repository becomes an empty sequence, and a null total
            // becomes 0, so Data and TotalItems are always set.
            return new SubmissionResponse()
            {
                Data = submissions ?? Enumerable.Empty<Core.Models.Submission>(),
                TotalItems = totalRange.Total.GetValueOrDefault(),
                Skip = request.Skip,
                Top = request.Top,
            };
        }
    }
}
