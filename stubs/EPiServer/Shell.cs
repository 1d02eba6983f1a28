// Stand-in for EPiServer CMS (the host program, not served by any registry here): the shell (paths, menus,
// editor descriptors, REST stores), plug-ins, scheduled jobs, TinyMCE settings, services and the user's profile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace EPiServer.ServiceLocation
{
    /// <summary>One shared instance of each service; the content repository is DataFactory.Instance.</summary>
    public class ServiceLocator
    {
        private static readonly ServiceLocator _current = new ServiceLocator();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static ServiceLocator Current { get { return _current; } }

        public T GetInstance<T>()
        {
            lock (_instances)
            {
                object instance;
                if (!_instances.TryGetValue(typeof(T), out instance))
                {
                    // Any type other than the two repository interfaces is built with its
                    // parameterless constructor and then shared, while EPiServer resolves services
                    // from its container registrations. Any other interface can't be created this
                    // way, and Activator throws.
                    instance = typeof(T) == typeof(IContentRepository) || typeof(T) == typeof(IContentLoader)
                        ? DataFactory.Instance : Activator.CreateInstance(typeof(T));
                    _instances[typeof(T)] = instance;
                }
                return (T)instance;
            }
        }
    }
}

namespace EPiServer.Configuration
{
    public class Settings
    {
        private static readonly Settings _instance = new Settings();

        public static Settings Instance { get { return _instance; } }

        public string UIUrl { get { return "/EPiServer/CMS/"; } }
    }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        public const string ProtectedRootPath = "/EPiServer/";

        public static string ToResource(string moduleName, string moduleRelativeResourcePath)
        {
            return ProtectedRootPath + moduleName + "/" + moduleRelativeResourcePath;
        }

        public static string ToShellResource(string moduleRelativeResourcePath)
        {
            return ToResource("Shell", moduleRelativeResourcePath);
        }
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute
    {
    }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public class MenuItem
    {
        /// <summary>
        /// The path argument is dropped here, while EPiServer places the item in the menu tree by
        /// it.
        /// </summary>
        public MenuItem(string text, string path, string url)
        {
            Text = text;
            Url = url;
            IsAvailable = request => true;
        }

        public string Text { get; set; }
        public string Url { get; set; }
        public int SortIndex { get; set; }
        public Func<RequestContext, bool> IsAvailable { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path, url)
        {
        }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    public class ExtendedMetadata
    {
        public string ClientEditingClass { get; set; }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            metadata.ClientEditingClass = ClientEditingClass;
        }
    }
}

namespace EPiServer.Shell.Services.Rest
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestStoreAttribute : Attribute
    {
        public RestStoreAttribute(string storeName)
        {
            StoreName = storeName;
        }

        public string StoreName { get; private set; }
    }

    /// <summary>Data written to the response as JSON.</summary>
    public class RestResult : ActionResult
    {
        public object Data { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.Write(new JavaScriptSerializer().Serialize(Data));
        }
    }

    public abstract class RestControllerBase : Controller
    {
        protected RestResult Rest(object data)
        {
            return new RestResult { Data = data };
        }
    }
}

namespace EPiServer.PlugIn
{
    public enum PlugInArea { None = 0, AdminMenu = 1, AdminConfigMenu = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public PlugInArea Area { get; set; }
        public string UrlFromModuleFolder { get; set; }
        public string LanguagePath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string LanguagePath { get; set; }
        public int SortIndex { get; set; }
    }
}

namespace EPiServer.DataAbstraction
{
    public enum ScheduledIntervalType { None, Minutes, Hours, Days }

    public class ScheduledJob
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string MethodName { get; set; }
        public string TypeName { get; set; }
        public string AssemblyName { get; set; }
        public bool IsStaticMethod { get; set; }
        public DateTime NextExecution { get; set; }
        public ScheduledIntervalType IntervalType { get; set; }
        public int IntervalLength { get; set; }
        public bool IsEnabled { get; set; }
        public string LastExecutionMessage { get; set; }
    }

    public class ScheduledJobRepository
    {
        private readonly List<ScheduledJob> _jobs = new List<ScheduledJob>();

        public ScheduledJob Get(string methodName, string typeName, string assemblyName)
        {
            return List().FirstOrDefault(j => j.MethodName == methodName && j.TypeName == typeName && j.AssemblyName == assemblyName);
        }

        public IEnumerable<ScheduledJob> List()
        {
            lock (_jobs)
                return _jobs.ToList();
        }

        public void Save(ScheduledJob job)
        {
            lock (_jobs)
            {
                if (job.ID == Guid.Empty)
                    job.ID = Guid.NewGuid();
                _jobs.RemoveAll(j => j.ID == job.ID);
                _jobs.Add(job);
            }
        }
    }
}

namespace EPiServer.Core.PropertySettings
{
    public interface IPropertySettings
    {
    }

    public class PropertySettingsWrapper
    {
        public IPropertySettings PropertySettings { get; set; }
    }

    /// <summary>The default settings of each property settings type.</summary>
    public class PropertySettingsRepository
    {
        private readonly Dictionary<Type, PropertySettingsWrapper> _defaults = new Dictionary<Type, PropertySettingsWrapper>();

        public PropertySettingsWrapper GetDefault(Type type)
        {
            lock (_defaults)
            {
                PropertySettingsWrapper wrapper;
                if (!_defaults.TryGetValue(type, out wrapper))
                    _defaults[type] = wrapper = new PropertySettingsWrapper { PropertySettings = (IPropertySettings)Activator.CreateInstance(type) };
                return wrapper;
            }
        }

        public void Save(PropertySettingsWrapper settings)
        {
            lock (_defaults)
                _defaults[settings.PropertySettings.GetType()] = settings;
        }
    }
}

namespace EPiServer.Editor.TinyMCE
{
    using EPiServer.Core.PropertySettings;

    public class ToolbarRow
    {
        public ToolbarRow(params string[] buttons)
        {
            Buttons = new List<string>(buttons);
        }

        public List<string> Buttons { get; private set; }
    }

    /// <summary>The editor's toolbar; the default has "media" in row 0.</summary>
    public class TinyMCESettings : IPropertySettings
    {
        public TinyMCESettings()
        {
            ToolbarRows = new List<ToolbarRow>
            {
                new ToolbarRow("bold", "italic", "|", "bullist", "numlist", "|", "link", "unlink", "image", "media", "|", "code"),
                new ToolbarRow("formatselect", "styleselect", "|", "undo", "redo")
            };
        }

        public List<ToolbarRow> ToolbarRows { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TinyMCEPluginButtonAttribute : Attribute
    {
        public string Description { get; set; }
        public string GroupName { get; set; }
        public int ButtonSortIndex { get; set; }
        public string ButtonName { get; set; }
        public string PlugInName { get; set; }
        public string LanguagePath { get; set; }
        public string IconUrl { get; set; }
    }
}

namespace EPiServer.Globalization
{
    public class UserInterfaceLanguage
    {
        private static readonly UserInterfaceLanguage _instance = new UserInterfaceLanguage();

        public static UserInterfaceLanguage Instance { get { return _instance; } }

        public void SetCulture(string name)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
        }
    }
}

namespace EPiServer.Personalization
{
    public class EPiServerProfile
    {
        /// <summary>
        /// Each call gives a new profile with Language "en", so a Language set on it is not kept.
        /// EPiServer returns the signed-in user's stored profile.
        /// </summary>
        public static EPiServerProfile Current { get { return new EPiServerProfile { Language = "en" }; } }

        public string Language { get; set; }
    }
}
