// Stand-in for EPiServer CMS (the host program, not served by any registry here): content model types.
using System;
using System.Collections.Generic;
using EPiServer.Framework.Blobs;

namespace EPiServer.Core
{
    /// <summary>A reference to content: "5" or "5_12" (ID and version).</summary>
    [Serializable]
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference() { }

        public ContentReference(int contentID) : this(contentID, 0) { }

        public ContentReference(int contentID, int workID)
        {
            ID = contentID;
            WorkID = workID;
        }

        public ContentReference(string complexReference)
        {
            if (string.IsNullOrEmpty(complexReference))
                return;
            var parts = complexReference.Split('_');
            ID = int.Parse(parts[0]);
            if (parts.Length > 1)
                WorkID = int.Parse(parts[1]);
        }

        public int ID { get; set; }

        public int WorkID { get; set; }

        public static bool IsNullOrEmpty(ContentReference contentLink)
        {
            return ReferenceEquals(contentLink, null) || contentLink.ID == 0;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContentReference;
            return !ReferenceEquals(other, null) && other.ID == ID && other.WorkID == WorkID;
        }

        public override int GetHashCode()
        {
            return ID ^ (WorkID << 16);
        }

        public static bool operator ==(ContentReference x, ContentReference y)
        {
            return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y);
        }

        public static bool operator !=(ContentReference x, ContentReference y)
        {
            return !(x == y);
        }

        public override string ToString()
        {
            return WorkID == 0 ? ID.ToString() : ID + "_" + WorkID;
        }
    }

    public interface IContentData
    {
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
    }

    public interface IContentMedia : IContent, EPiServer.Data.Entity.IReadOnly
    {
        DateTime Created { get; set; }
        Blob BinaryData { get; set; }
        Blob Thumbnail { get; set; }
        Uri BinaryDataContainer { get; }
    }

    public interface IContentImage : IContentMedia
    {
    }

    /// <summary>Base of all content: properties are plain CLR properties.</summary>
    public abstract class ContentData : IContentData
    {
        protected ContentData()
        {
            ContentLink = ContentReference.EmptyReference;
            ParentLink = ContentReference.EmptyReference;
            Created = DateTime.Now;
        }

        public string Name { get; set; }
        public ContentReference ContentLink { get; set; }
        public ContentReference ParentLink { get; set; }
        public DateTime Created { get; set; }

        public object GetValue(string name)
        {
            var property = GetType().GetProperty(name);
            return property == null ? null : property.GetValue(this);
        }

        /// <summary>
        /// Returns a shallow copy. Nothing in these stubs marks content read-only, so changing
        /// loaded content without a clone works here. EPiServer hands out read-only content that
        /// throws when changed.
        /// </summary>
        public virtual object CreateWritableClone()
        {
            return MemberwiseClone();
        }
    }

    public class PageData : ContentData, IContent
    {
        public string PageTypeName
        {
            get { return GetType().Name; }
        }
    }

    public class BlockData : ContentData
    {
    }

    public class ContentFolder : ContentData, IContent
    {
    }

    public abstract class MediaData : ContentData, IContentMedia
    {
        /// <summary>
        /// Each object gets a new GUID, and CreateWritableClone copies it, so two objects for the
        /// same content get different blob containers. EPiServer builds the container from the
        /// content's GUID.
        /// </summary>
        private readonly Guid _container = Guid.NewGuid();

        public virtual Blob BinaryData { get; set; }

        public virtual Blob Thumbnail { get; set; }

        public Uri BinaryDataContainer
        {
            get { return new Uri("epi.fx.blob://default/" + _container.ToString("N") + "/"); }
        }
    }

    public class ContentEventArgs : EventArgs
    {
        public ContentEventArgs(ContentReference contentLink, IContent content)
        {
            ContentLink = contentLink;
            Content = content;
        }

        public ContentReference ContentLink { get; set; }
        public IContent Content { get; set; }
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink)
            : base("Content with id " + contentLink + " was not found")
        {
        }
    }

    public class TypeMismatchException : Exception
    {
        public TypeMismatchException(ContentReference contentLink, Type actual, Type requested)
            : base(string.Format("Content with id {0} is of type {1}, not {2}", contentLink, actual.Name, requested.Name))
        {
        }
    }

    public class AccessDeniedException : Exception
    {
    }

    public static class PropertyDate
    {
        public static readonly DateTime MaxValue = new DateTime(9999, 12, 31);
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { None = 0, Publish = 2 }
}

namespace EPiServer.Security
{
    using System.Security.Principal;

    public enum AccessLevel { NoAccess = 0, Read = 1, Edit = 2, Administer = 64 }

    /// <summary>A plain sign-in stand-in: the current user is a signed-in administrator.</summary>
    public static class PrincipalInfo
    {
        public static IPrincipal CurrentPrincipal
        {
            get { return new GenericPrincipal(new GenericIdentity("admin"), new[] { "WebAdmins", "WebEditors" }); }
        }

        /// <summary>
        /// HasEditAccess and HasAdminAccess are true for any user here, while EPiServer checks them
        /// against the current user.
        /// </summary>
        public static bool HasEditAccess { get { return true; } }

        public static bool HasAdminAccess { get { return true; } }
    }
}

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string GUID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString { get; set; }
    }
}
