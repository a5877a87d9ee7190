/*
 * Holds one page of submissions together with the paging values that were used to fetch it.
 */
using System.Collections.Generic;

namespace EPiServer.Forms.ServiceApi.Models.Internal
{
    public class SubmissionResponse
    {
        public IEnumerable<Core.Models.Submission> Data { get; set; }
        /// <summary>
        /// The number of submissions that match across all pages, not the count of Data.
        /// </summary>
        public int TotalItems { get; set; }
        public int Skip { get; set; }
        public int Top { get; set; }
    }
}
