/*
 * Stand-in for the CMS content layer: content references, content, access levels and the helpers
 * that load content and check access. Content is looked up in the in-memory FormStore, so every
 * content item is a form of its data file.
 */
using System;
using EPiServer.Core;
using EPiServer.Forms.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    public class ContentReference
    {
        public ContentReference(int id)
        {
            ID = id;
        }

        public int ID { get; }
    }

    public interface IContent
    {
        Guid ContentGuid { get; }
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Delete = 2,
    }
}

namespace EPiServer.AddOns.Helpers
{
    /// <summary>
    /// Each content item of the store has one language, which is also its master language, so the
    /// lookups find it by id or guid whatever language is asked for; null when there is none.
    /// </summary>
    public static class ContentExtensions
    {
        private static FormStore Store => (FormStore)ServiceLocator.Current.GetService(typeof(FormStore));

        public static IContent GetContent(this ContentReference contentLink, bool fallbackToMaster, string language)
            => Store.Find(form => form.Id == contentLink.ID);

        public static IContent GetContent(this Guid contentGuid, bool fallbackToMaster, string language)
            => Store.Find(form => form.ContentGuid == contentGuid);

        /// <summary>
        /// True when the content grants the caller every level asked for.
        /// </summary>
        public static bool QueryDistinctAccess(this IContent content, AccessLevel access)
            => content is StoredForm form && form.Access.HasFlag(access);
    }
}
