// Stand-in for EPiServer CMS (the host program, not served by any registry here): the host's running parts.
// Global runs the initializable modules, routes stores/{name}/ to the [RestStore] controllers, serves content
// URLs (media blobs, page templates), runs due scheduled jobs on a timer and shows a plain shell page at "/".
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.Core.PropertySettings;
using EPiServer.DataAbstraction;
using EPiServer.Editor.TinyMCE;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web.Routing;

namespace EPiServer
{
    public class Global : HttpApplication
    {
        private static InitializationEngine _engine;
        private static Timer _scheduler;

        protected void Application_Start(object sender, EventArgs e)
        {
            foreach (var file in Directory.GetFiles(HttpRuntime.BinDirectory, "*.dll"))
                Assembly.Load(AssemblyName.GetAssemblyName(file));
            _engine = new InitializationEngine();
            _engine.Initialize();
            RouteTable.Routes.MapRoute("stores", "stores/{controller}/", new { action = "Get" });
            ControllerBuilder.Current.SetControllerFactory(new RestStoreControllerFactory());
            var jobs = ServiceLocator.Current.GetInstance<ScheduledJobRepository>();
            foreach (var type in Types().Where(t => t.IsDefined(typeof(ScheduledPlugInAttribute), false)))
            {
                if (jobs.Get("Execute", type.FullName, type.Assembly.GetName().Name) == null)
                    jobs.Save(new ScheduledJob
                    {
                        Name = Text(type.GetCustomAttribute<ScheduledPlugInAttribute>().LanguagePath + "/displayname", type.Name),
                        MethodName = "Execute", TypeName = type.FullName, AssemblyName = type.Assembly.GetName().Name,
                        IsStaticMethod = true, IntervalType = ScheduledIntervalType.Minutes, IntervalLength = 1
                    });
            }
            _scheduler = new Timer(RunDueJobs, null, 5000, 5000);
        }

        protected void Application_End(object sender, EventArgs e)
        {
            _scheduler.Dispose();
            _engine.Uninitialize();
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            var path = Request.Path;
            if (path == "/")
            {
                Response.ContentType = "text/html";
                Response.Write(RenderShell());
                CompleteRequest();
                return;
            }
            var thumbnail = path.EndsWith("/thumbnail", StringComparison.OrdinalIgnoreCase);
            var content = ServiceLocator.Current.GetInstance<UrlResolver>().Route(new UrlBuilder(thumbnail ? path.Substring(0, path.Length - 10) : path));
            var media = content as MediaData;
            var blob = media == null ? null : thumbnail ? media.Thumbnail : media.BinaryData;
            if (blob != null)
            {
                Response.ContentType = MimeMapping.GetMimeMapping(thumbnail ? "thumbnail.jpg" : media.Name);
                using (var stream = blob.OpenRead())
                    stream.CopyTo(Response.OutputStream);
                CompleteRequest();
            }
            else if (content is PageData)
            {
                Context.Items[typeof(PageData)] = content;
                // This stub renders a page with the aspx under ~/Templates named after its page
                // type and passes the page in Context.Items, whereas EPiServer CMS picks the
                // template registered for the page's type.
                Context.RewritePath("~/Templates/" + ((PageData)content).PageTypeName + ".aspx", false);
            }
        }

        /// <summary>Runs the enabled jobs whose time has come by reflection, keeping each one's message.</summary>
        private static void RunDueJobs(object state)
        {
            var repository = ServiceLocator.Current.GetInstance<ScheduledJobRepository>();
            foreach (var job in repository.List().Where(j => j.IsEnabled && j.NextExecution <= DateTime.Now))
            {
                try
                {
                    var method = Type.GetType(job.TypeName + ", " + job.AssemblyName, true).GetMethod(job.MethodName);
                    job.LastExecutionMessage = Convert.ToString(method.Invoke(job.IsStaticMethod ? null : Activator.CreateInstance(method.DeclaringType), null));
                }
                catch (Exception e)
                {
                    job.LastExecutionMessage = "Failed: " + (e.InnerException ?? e).Message;
                }
                var now = DateTime.Now;
                job.NextExecution = job.IntervalType == ScheduledIntervalType.Days ? now.AddDays(job.IntervalLength)
                    : job.IntervalType == ScheduledIntervalType.Hours ? now.AddHours(job.IntervalLength) : now.AddMinutes(job.IntervalLength);
                repository.Save(job);
            }
        }

        private string RenderShell()
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><title>CMS</title></head><body><h1>CMS (EPiServer stand-in)</h1>");
            html.Append("<h2>Global menu</h2><ul>");
            foreach (var item in Types().Where(t => t.IsDefined(typeof(MenuProviderAttribute), false))
                .SelectMany(t => ((IMenuProvider)Activator.CreateInstance(t)).GetMenuItems()).Where(i => i.IsAvailable(Request.RequestContext)).OrderBy(i => i.SortIndex))
                html.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", HttpUtility.HtmlAttributeEncode(item.Url), HttpUtility.HtmlEncode(item.Text));
            html.Append("</ul><h2>Admin plug-ins</h2><ul>");
            foreach (var type in Types().Where(t => t.IsDefined(typeof(GuiPlugInAttribute), false)))
            {
                var plugIn = type.GetCustomAttribute<GuiPlugInAttribute>();
                if (plugIn.Area == PlugInArea.AdminMenu)
                    html.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", Paths.ToResource(type.Assembly.GetName().Name, plugIn.UrlFromModuleFolder),
                        HttpUtility.HtmlEncode(Text(plugIn.LanguagePath + "/displayname", plugIn.DisplayName)));
            }
            html.Append("</ul><h2>Scheduled jobs</h2><ul>");
            foreach (var job in ServiceLocator.Current.GetInstance<ScheduledJobRepository>().List())
                html.AppendFormat("<li>{0}: {1}, next run {2}, last message: <span class=\"message\">{3}</span></li>", HttpUtility.HtmlEncode(job.Name),
                    job.IsEnabled ? "enabled" : "disabled", job.NextExecution, HttpUtility.HtmlEncode(job.LastExecutionMessage));
            html.Append("</ul><h2>TinyMCE</h2><ul>");
            var tinyMce = (TinyMCESettings)ServiceLocator.Current.GetInstance<PropertySettingsRepository>().GetDefault(typeof(TinyMCESettings)).PropertySettings;
            foreach (var row in tinyMce.ToolbarRows)
                html.AppendFormat("<li>Toolbar: {0}</li>", HttpUtility.HtmlEncode(string.Join(" ", row.Buttons)));
            foreach (var button in Types().Select(t => t.GetCustomAttribute<TinyMCEPluginButtonAttribute>()).Where(b => b != null))
                html.AppendFormat("<li>Plugin button {0}: {1}</li>", button.ButtonName, HttpUtility.HtmlEncode(Text(button.LanguagePath, button.Description)));
            html.Append("</ul><h2>Content types</h2><ul>");
            var descriptors = Types().SelectMany(t => t.GetCustomAttributes<EditorDescriptorRegistrationAttribute>().Select(r => new { Registration = r, Type = t })).ToList();
            foreach (var property in Types().Where(t => typeof(ContentData).IsAssignableFrom(t)).SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
            {
                var hint = property.GetCustomAttribute<UIHintAttribute>();
                var descriptor = descriptors.FirstOrDefault(d => hint != null && d.Registration.TargetType == property.PropertyType
                    && string.Equals(d.Registration.UIHint, hint.UIHint, StringComparison.OrdinalIgnoreCase));
                if (descriptor == null)
                    continue;
                var metadata = new ExtendedMetadata();
                ((EditorDescriptor)Activator.CreateInstance(descriptor.Type)).ModifyMetadata(metadata, property.GetCustomAttributes());
                html.AppendFormat("<li>{0}.{1}: {2}</li>", property.DeclaringType.Name, property.Name, metadata.ClientEditingClass);
            }
            return html.Append("</ul></body></html>").ToString();
        }

        private static string Text(string key, string fallback)
        {
            return ServiceLocator.Current.GetInstance<LocalizationService>().GetString(key, fallback);
        }

        internal static IEnumerable<Type> Types()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.GlobalAssemblyCache).SelectMany(a => a.GetExportedTypes());
        }
    }

    /// <summary>Creates the [RestStore] controller named by the route, e.g. stores/qbankmediastore/.</summary>
    public class RestStoreControllerFactory : DefaultControllerFactory
    {
        protected override Type GetControllerType(RequestContext requestContext, string controllerName)
        {
            return Global.Types().FirstOrDefault(t => t.GetCustomAttributes<RestStoreAttribute>()
                .Any(s => string.Equals(s.StoreName, controllerName, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
