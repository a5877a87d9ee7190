/*
 * DeleteFormData through the example host: what it deletes by POST and DELETE, and each refusal.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace EPiServer.Forms.ServiceApi.Tests
{
    /// <summary>
    /// All tests of this class share one host and so one in-memory form store, so a deletion made
    /// in one test is still there in the next; each assertion holds whatever order xUnit runs them
    /// in.
    /// </summary>
    public class DeleteTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient _client;

        public DeleteTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
        }

        /// <summary>
        /// Sends the JSON body to DeleteFormData with the given method and returns only the status
        /// code, so a refusal does not throw.
        /// </summary>
        private async Task<HttpStatusCode> Delete(HttpMethod method, string body)
        {
            var request = new HttpRequestMessage(method, ReadTests.Prefix + "DeleteFormData") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            return (await _client.SendAsync(request)).StatusCode;
        }

        /// <summary>
        /// An empty Language reads the form's submissions in every language, so this lists all ids
        /// still stored.
        /// </summary>
        private async Task<string[]> SubmissionIds(int id)
            => ReadTests.Values(await _client.GetFromJsonAsync<JsonElement>(ReadTests.Prefix + $"GetFormData(Id={id},Language='')"), "id");

        [Fact]
        public async Task DeleteFormDataRemovesTheGivenSubmissionsAndKeepsTheOthers()
        {
            // x matches no submission, yet with a beside it the request is expected to succeed and
            // delete a; the next line shows DELETE behaving as POST does.
            Assert.Equal(HttpStatusCode.OK, await Delete(HttpMethod.Post, """{"Id":12,"SubmissionIds":["a","x"]}"""));
            Assert.Equal(HttpStatusCode.OK, await Delete(HttpMethod.Delete, """{"Id":12,"SubmissionIds":["c"]}"""));
            Assert.Equal(new[] { "b", "d" }, await SubmissionIds(12));
        }

        [Fact]
        public async Task DeleteFormDataWithNoIdsDeletesNothing()
        {
            // Comparing with the ids read just before, not with a fixed list, keeps this true
            // whether or not the other deletion test ran first.
            var before = await SubmissionIds(12);
            Assert.Equal(HttpStatusCode.OK, await Delete(HttpMethod.Post, """{"Id":12,"SubmissionIds":[]}"""));
            Assert.Equal(before, await SubmissionIds(12));
        }

        [Theory]
        [InlineData("""{"Id":12,"SubmissionIds":["x","y"]}""", HttpStatusCode.NotFound)]
        [InlineData("""{"Id":"twelve","SubmissionIds":["b"]}""", HttpStatusCode.NotFound)]
        [InlineData("""{"Id":99,"SubmissionIds":["b"]}""", HttpStatusCode.NotFound)]
        [InlineData("""{"Id":14,"SubmissionIds":["e"]}""", HttpStatusCode.Unauthorized)]
        [InlineData("""{"Id":16,"SubmissionIds":["f"]}""", HttpStatusCode.Forbidden)]
        public async Task DeleteFormDataRefusesAndKeepsTheSubmissions(string body, HttpStatusCode status)
        {
            // The bodies cover ids that match nothing, an id that is not a number, an unknown
            // form, and forms 14 and 16, which the sample data makes Unauthorized and Forbidden.
            Assert.Equal(status, await Delete(HttpMethod.Post, body));
            // Form 16's only submission must survive its Forbidden request; the other bodies are
            // checked by their status alone.
            Assert.Equal(new[] { "f" }, await SubmissionIds(16));
        }
    }
}
