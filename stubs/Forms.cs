/*
 * Stand-in for the CMS forms package: the form block, the form and form-data repositories and their
 * models. FormStore serves both repositories from memory. It is filled at start from the JSON data
 * file that the setting "FormsDataFile" names (relative to the content root), and every answer is
 * computed from that file and the deletions made since. Each read returns copies, as a database
 * would, so callers may change what they get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.Forms.Core.Data;
using EPiServer.Forms.Core.Models;
using EPiServer.Forms.Core.Models.Internal;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using EPiServer.Shell.Services.Rest;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace EPiServer.Forms.Implementation.Elements
{
    public class FormContainerBlock : IContent
    {
        public Guid ContentGuid { get; set; }
        public bool AllowExposingDataFeeds { get; set; }
    }
}

namespace EPiServer.Forms.Core.Models
{
    public class FormIdentity
    {
        public Guid Guid { get; set; }
        public string Language { get; set; }
    }

    public class Submission
    {
        public string Id { get; set; }
        public IDictionary<string, object> Data { get; set; }
    }

    public class DataFieldMapping
    {
        public string Name { get; set; }
    }
}

namespace EPiServer.Forms.Core.Models.Internal
{
    public class FriendlyNameInfo
    {
        public string ElementId { get; set; }
        public string FriendlyName { get; set; }
    }

    public class FormInfo
    {
        public int Id { get; set; }
        public Guid FormGuid { get; set; }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    public class ItemRange
    {
        public int? Start { get; set; }
        public int? End { get; set; }
        public int? Total { get; set; }
    }

    public class SortColumn
    {
        public string ColumnName { get; set; }
        public bool SortDescending { get; set; }
    }
}

namespace EPiServer.Forms.Core
{
    public interface IFormRepository
    {
        IEnumerable<FormInfo> GetFormsInfo(string language);
        IEnumerable<FriendlyNameInfo> GetDataFriendlyNameInfos(FormIdentity formIden);
        IEnumerable<DataFieldMapping> GetDataFieldMappings(FormIdentity formIden);
    }

    /// <summary>
    /// One form of the data file: its content, the access that callers are granted, its fields and
    /// its submissions.
    /// </summary>
    public class StoredForm : FormContainerBlock
    {
        public int Id { get; set; }
        public string Language { get; set; }
        public AccessLevel Access { get; set; }
        public List<FriendlyNameInfo> Fields { get; set; } = new();
        public List<Submission> Submissions { get; set; } = new();
    }

    public class FormStore : IFormRepository, IFormDataRepository
    {
        public const string SubmissionIdColumn = "SYSTEMCOLUMN_SubmissionId";
        public const string SubmitTimeColumn = "SYSTEMCOLUMN_SubmitTime";
        public const string LanguageColumn = "SYSTEMCOLUMN_Language";
        private static readonly string[] SystemColumns = { SubmissionIdColumn, SubmitTimeColumn, LanguageColumn };

        private readonly List<StoredForm> _forms;

        public FormStore(IConfiguration configuration, IHostEnvironment environment)
        {
            var path = Path.Combine(environment.ContentRootPath, configuration["FormsDataFile"]);
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
            _forms = JsonSerializer.Deserialize<List<StoredForm>>(File.ReadAllText(path), options);
            // The submit time is kept as a UTC time and every other value as its text.
            foreach (var submission in _forms.SelectMany(form => form.Submissions))
            {
                submission.Data = submission.Data.ToDictionary(pair => pair.Key, pair => pair.Key == SubmitTimeColumn
                    ? ((JsonElement)pair.Value).GetDateTime().ToUniversalTime()
                    : (object)((JsonElement)pair.Value).ToString());
            }
        }

        public StoredForm Find(Func<StoredForm, bool> match) => _forms.FirstOrDefault(match);

        public IEnumerable<FormInfo> GetFormsInfo(string language)
            => _forms.Where(form => form.Language == language).Select(form => new FormInfo { Id = form.Id, FormGuid = form.ContentGuid }).ToList();

        public IEnumerable<FriendlyNameInfo> GetDataFriendlyNameInfos(FormIdentity formIden)
            => Columns(formIden).Select(field => new FriendlyNameInfo { ElementId = field.ElementId, FriendlyName = field.FriendlyName }).ToList();

        public IEnumerable<DataFieldMapping> GetDataFieldMappings(FormIdentity formIden)
            => Columns(formIden).Select(field => new DataFieldMapping { Name = field.ElementId }).ToList();

        /// <summary>
        /// The submissions of the identity's form in its language (all of them when it has none)
        /// whose submit time lies between the two dates. Every submission here is finalized.
        /// </summary>
        public IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, DateTime beginDate, DateTime endDate, bool finalizedOnly)
            => Read(formIden, submission => (string.IsNullOrEmpty(formIden.Language) || Equals(Value(submission, LanguageColumn), formIden.Language))
                && Value(submission, SubmitTimeColumn) is DateTime submitTime && submitTime >= beginDate && submitTime <= endDate);

        public IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, string[] submissionIds)
            => Read(formIden, submission => submissionIds.Contains(submission.Id));

        public void DeleteSubmissionData(FormIdentity formIden, string[] submissionIds)
        {
            lock (_forms)
            {
                Form(formIden)?.Submissions.RemoveAll(submission => submissionIds.Contains(submission.Id));
            }
        }

        /// <summary>
        /// Sorts the matches on the given data columns, the first one foremost, and returns those at
        /// the places from the range's Start to its End, both included; totalItems.Total counts them all.
        /// </summary>
        public IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, DateTime beginDate, DateTime endDate, IEnumerable<SortColumn> sortColumns, ItemRange itemRange, out ItemRange totalItems, bool finalizedOnly)
        {
            var matches = GetSubmissionData(formIden, beginDate, endDate, finalizedOnly);
            foreach (var column in sortColumns.Reverse())
            {
                matches = column.SortDescending
                    ? matches.OrderByDescending(submission => Value(submission, column.ColumnName), Comparer<object>.Default)
                    : matches.OrderBy(submission => Value(submission, column.ColumnName), Comparer<object>.Default);
            }

            var sorted = matches.ToList();
            var (first, last) = (itemRange.Start ?? 0, itemRange.End ?? int.MaxValue);
            totalItems = new ItemRange { Total = sorted.Count };
            return sorted.Where((submission, index) => index >= first && index <= last).ToList();
        }

        private StoredForm Form(FormIdentity formIden) => Find(form => form.ContentGuid == formIden.Guid);

        private IEnumerable<FriendlyNameInfo> Columns(FormIdentity formIden)
            => Form(formIden)?.Fields.Concat(SystemColumns.Select(column => new FriendlyNameInfo { ElementId = column, FriendlyName = column }))
                ?? Enumerable.Empty<FriendlyNameInfo>();

        private IEnumerable<Submission> Read(FormIdentity formIden, Func<Submission, bool> match)
        {
            lock (_forms)
            {
                return (Form(formIden)?.Submissions ?? new()).Where(match)
                    .Select(submission => new Submission { Id = submission.Id, Data = new Dictionary<string, object>(submission.Data) }).ToList();
            }
        }

        private static object Value(Submission submission, string column) => submission.Data.TryGetValue(column, out var value) ? value : null;
    }
}

namespace EPiServer.Forms.Core.Data
{
    public interface IFormDataRepository
    {
        IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, DateTime beginDate, DateTime endDate, bool finalizedOnly);
        IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, string[] submissionIds);
        void DeleteSubmissionData(FormIdentity formIden, string[] submissionIds);
        IEnumerable<Submission> GetSubmissionData(FormIdentity formIden, DateTime beginDate, DateTime endDate, IEnumerable<SortColumn> sortColumns, ItemRange itemRange, out ItemRange totalItems, bool finalizedOnly);
    }
}
