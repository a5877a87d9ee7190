/*
 * Holds the query parameters for one paged read of a form's submissions and cannot be changed
 * after construction. Only the form identity is checked here. Skip, Top and the dates are stored
 * as given, and FormSubmissionApiController validates them before building the request.
 */
using EPiServer.Forms.Core.Models;
using EPiServer.Forms.ServiceApi.Services.Internal;
using System;

namespace EPiServer.Forms.ServiceApi.Models.Internal
{
    public class SubmissionRequest
    {
        public SubmissionRequest(FormIdentity formIden, int top, int skip, DateTime? beginDate, DateTime? endDate, string sortColumnName, bool sortDescending)
        {
            // A null identity throws FormServiceApiException, which CustomExceptionFilter returns
            // as a 500 with the exception message.
            FormIden = formIden ?? throw new FormServiceApiException("Invalid parameter. 'Id' is not valid");
            Skip = skip;
            Top = top;
            BeginDate = beginDate;
            EndDate = endDate;
            SortColumnName = sortColumnName;
            SortDescending = sortDescending;
        }

        public FormIdentity FormIden { get; }
        public int Skip { get; }
        public int Top { get; }
        public DateTime? BeginDate { get; }
        public DateTime? EndDate { get; }
        public string SortColumnName { get; }
        public bool SortDescending { get; }
    }
}
