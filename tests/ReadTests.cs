/*
 * The read requests through the example host on its sample data: the forms list, a form's
 * submissions, friendly names and field mappings, the paged submissions, the refusals of each,
 * and the OData query options on the lists.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace EPiServer.Forms.ServiceApi.Tests
{
    /// <summary>
    /// This class has its own host and so its own form store read fresh from the data file, so
    /// deletions made by DeleteTests never reach the data these tests expect.
    /// </summary>
    public class ReadTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Every add-on request starts with this route prefix, and DeleteTests builds its requests
        /// on it too.
        /// </summary>
        public const string Prefix = "/EPiServer.Forms.ServiceApi/";
        /// <summary>
        /// These are the columns expected for form 12: its two fields, then the system columns
        /// without the submission id, although FormStore's own column list includes it.
        /// </summary>
        private static readonly string[] Columns = { "__field_101", "__field_102", "SYSTEMCOLUMN_SubmitTime", "SYSTEMCOLUMN_Language" };
        private readonly HttpClient _client;

        public ReadTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
        }

        /// <summary>
        /// Reads one property of each array item as text, so the number 12 comes back as "12".
        /// Property names must match case, which is why the $select cases ask for Id and not id.
        /// </summary>
        public static string[] Values(JsonElement items, string property)
            => items.EnumerateArray().Select(item => item.GetProperty(property).ToString()).ToArray();

        /// <summary>
        /// GetFromJsonAsync throws on any status other than success, so the refusal tests read
        /// their responses with GetAsync instead.
        /// </summary>
        private async Task<JsonElement> Get(string path) => await _client.GetFromJsonAsync<JsonElement>(Prefix + path);

        [Fact]
        public async Task GetFormsInfoListsTheFormsInTheLanguageThatAllowDataFeeds()
        {
            Assert.Equal(new[] { "12", "16" }, Values(await Get("GetFormsInfo(Language='en')"), "id"));
        }

        [Fact]
        public async Task GetFormDataDropsTheLanguageColumnOnlyWhenALanguageIsGiven()
        {
            // With a language given, only the English submissions a, b and d come back and none
            // carries the language column. With an empty language, all four come back in stored
            // order with the column kept, so the sv one shows.
            var english = await Get("GetFormData(Id=12,Language='en')");
            Assert.Equal(new[] { "a", "b", "d" }, Values(english, "id"));
            Assert.All(english.EnumerateArray(), submission => Assert.False(submission.GetProperty("data").TryGetProperty("SYSTEMCOLUMN_Language", out _)));

            var all = await Get("GetFormData(Id=12,Language='')");
            Assert.Equal(new[] { "en", "en", "sv", "en" }, all.EnumerateArray().Select(submission => submission.GetProperty("data").GetProperty("SYSTEMCOLUMN_Language").GetString()));
        }

        [Fact]
        public async Task GetFriendlyNameInfoGivesTheFieldsAndSystemColumnsButNotTheSubmissionId()
        {
            var names = await Get("GetFriendlyNameInfo(Id=12,Language='en')");
            Assert.Equal(Columns, Values(names, "elementId"));
            // Only the first two friendly names are checked, since FormStore names each system
            // column after itself.
            Assert.Equal(new[] { "Name", "E-mail" }, Values(names, "friendlyName").Take(2));
        }

        [Fact]
        public async Task GetFieldMappingGivesTheMappingsButNotTheSubmissionId()
        {
            Assert.Equal(Columns, Values(await Get("GetFieldMapping(Id=12,Language='en')"), "name"));
        }

        /// <summary>
        /// In the first case the three English submissions are sorted on the name field descending,
        /// and skipping one leaves b. The total is 3 whatever the page size, because it counts
        /// every match before paging. The last case gives no language, so all languages count and
        /// only the date window narrows the result to b and c.
        /// </summary>
        [Theory]
        [InlineData("language=en&skip=1&top=1&sortColumnName=__field_101&sortDescending=true", 3, "b")]
        [InlineData("language=en&top=2&sortColumnName=__field_101&sortDescending=false", 3, "a,b")]
        [InlineData("beginDate=2026-02-01T00:00:00Z&endDate=2026-03-31T00:00:00Z", 2, "b,c")]
        public async Task FormSubmissionGivesTheAskedPageAndCountsEveryMatch(string query, int total, string ids)
        {
            var page = await Get("FormSubmission/12?" + query);
            Assert.Equal(ids.Split(','), Values(page.GetProperty("data"), "id"));
            Assert.Equal(total, page.GetProperty("totalItems").GetInt32());
        }

        /// <summary>
        /// Runs OData options over each list. The $select cases expect the property under the
        /// selected name, and the FormGuid is compared as it stands in the sample data.
        /// </summary>
        [Theory]
        [InlineData("GetFormData(Id=12,Language='en')?$filter=__field_101 eq 'Bo'", "id", "b")]
        [InlineData("GetFormData(Id=12,Language='en')?$orderby=__field_101 desc&$skip=1&$top=1", "id", "b")]
        [InlineData("GetFormData(Id=12,Language='en')?$orderby=Id desc&$top=1&$select=Id", "Id", "d")]
        [InlineData("GetFormsInfo(Language='en')?$filter=Id eq 16&$select=FormGuid", "FormGuid", "6f1c2a52-0d3e-4b8e-9a51-5b0c9e7d1a03")]
        [InlineData("GetFriendlyNameInfo(Id=12,Language='en')?$filter=FriendlyName eq 'E-mail'&$select=ElementId", "ElementId", "__field_102")]
        [InlineData("GetFieldMapping(Id=12,Language='en')?$filter=Name ne '__field_101'&$top=1&$select=Name", "Name", "__field_102")]
        public async Task AppliesODataQueryOptionsToTheLists(string path, string property, string expected)
        {
            Assert.Equal(new[] { expected }, Values(await Get(path), property));
        }

        /// <summary>
        /// A $top of 101 is expected to fail as a bad request. FormSubmission/99 with a bad skip
        /// gives NotFound rather than BadRequest, so an unknown form is reported before the
        /// parameter check.
        /// </summary>
        [Theory]
        [InlineData("GetFormData(Id=99,Language='en')", HttpStatusCode.NotFound, null)]
        [InlineData("GetFormData(Id=14,Language='en')", HttpStatusCode.Unauthorized, null)]
        [InlineData("GetFormData(Id=18,Language='sv')", HttpStatusCode.Forbidden, null)]
        [InlineData("GetFormData(Id=12,Language='en')?$top=101", HttpStatusCode.BadRequest, null)]
        [InlineData("GetFriendlyNameInfo(Id=99,Language='en')", HttpStatusCode.NotFound, null)]
        [InlineData("GetFriendlyNameInfo(Id=14,Language='en')", HttpStatusCode.Unauthorized, null)]
        [InlineData("GetFieldMapping(Id=99,Language='en')", HttpStatusCode.NotFound, null)]
        [InlineData("GetFieldMapping(Id=14,Language='en')", HttpStatusCode.Unauthorized, null)]
        [InlineData("FormSubmission/99?skip=-1", HttpStatusCode.NotFound, null)]
        [InlineData("FormSubmission/14", HttpStatusCode.Unauthorized, null)]
        [InlineData("FormSubmission/18", HttpStatusCode.Forbidden, null)]
        [InlineData("FormSubmission/12?skip=-1", HttpStatusCode.BadRequest, "Invalid parameter. 'skip' should greater or equal 0.")]
        [InlineData("FormSubmission/12?top=0", HttpStatusCode.BadRequest, "Invalid parameter. 'top' should greater or equal 1.")]
        public async Task RefusesWhatItMayNotServe(string path, HttpStatusCode status, string message)
        {
            var response = await _client.GetAsync(Prefix + path);
            Assert.Equal(status, response.StatusCode);
            // Only the two FormSubmission parameter refusals have their body text checked, and it
            // must match exactly.
            if (message != null)
            {
                Assert.Equal(message, await response.Content.ReadAsStringAsync());
            }
        }
    }
}
