/*
 * Runs an EPiServer admin-menu page that loads the shared TeltaVioSettings into form controls,
 * lets an administrator edit and save them, and shows update-queue statistics from UpdateManager.
 * On every request OnInit fills the fields and binds two repeaters, one row per site and one per
 * registered media-picker property. Each repeater's list is built from the stored settings merged
 * with the live sites or properties, then cached in ViewState. btnSaveSettings_Click reads the
 * controls and repeater rows back onto the settings object and saves it. When a service URL and
 * service user name are present, it also makes sure the media update scheduled job exists and is
 * enabled. Other handlers fill demo values, add the tool to the Tiny editor, report or delete
 * plug-in media before uninstall, and toggle custom formats per property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using CymeVan.Models;
using CymeVan.Core;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Personalization;
using EPiServer.Globalization;
using EPiServer.Security;
using CymeVan.Core.Extensions;

namespace CymeVan.Views
{
    /// <summary>
    /// Registers the page under the EPiServer admin menu, with its URL resolved from the module
    /// folder and its texts under the given language path.
    /// </summary>
    [GuiPlugIn(
        DisplayName = "TeltaVio",
        Description = "",
        Area = PlugInArea.AdminMenu,
        UrlFromModuleFolder = "TeltaVioPlugIn.aspx",
        LanguagePath = "/admin/teltavio"
    )]
    public class TeltaVioPlugIn : EPiServer.EditPage
    {
        /// <summary>
        /// The Evaluation* constants are copied into the form by btnFillWithDemoData_Click.
        /// btnSaveSettings_Click compares the entered user names with EvaluationUserName to decide
        /// when EvaluationPassword is stored.
        /// </summary>
        const string EvaluationClientId = "YOUR_CLIENT_ID";

        const string EvaluationUserName = "demo-user";

        const string EvaluationPassword = "YOUR_PASSWORD";

        const string EvaluationServiceUrl = "http://demo-service.example/api/";

        const string EvaluationUiUrl = "http://demo-service.example/";

        const string EvaluationDeploymentSiteId = "3";

        const string EvaluationDefaultVideoTemplateId = "0";

        const string EvaluationDefaultViewPath = "http://demo-connector.example/test/deployedFiles/";

        const string EvaluationDeployUrl = "http://demo-service.example/deploy/";

        const string EvaluationVideoStyle = "width:300px;";

        const string EvaluationViewStyles = "exampleqbanksoft,exampleqbankcorners";

        const string EvaluationPropertyLabel1 = "/teltavio/exampledata/person";

        const string EvaluationPropertyName1 = "c_person";

        /// <summary>
        /// Copied unchanged into tbTinyMediaFormats by the demo-fill button and saved as
        /// TinyBaseFormats.
        /// </summary>
        const string EvaluationTinyeFormats = "!Small:@w100:@w250:@w400;!Medium:@w200:@w350:@w600";

        const int QueueStepSize = 10;

        /// <summary>
        /// Prefix on assets-dropdown values that asks for a new folder. For example, "ADDTO_"
        /// followed by 42 makes save create a DefaultFolderName folder under content 42 and use it.
        /// </summary>
        const string AddToString = "ADDTO_";

        /// <summary>
        /// Name given to the folder that save creates when an "add media folder" option is chosen.
        /// </summary>
        const string DefaultFolderName = "TeltaVio";

        /// <summary>
        /// Holds the id of the tab the page shows. The first GET sets it to "tab1", or to "tab2"
        /// when no service settings exist yet.
        /// </summary>
        protected HiddenField tbSelectedTabId;

        protected Label lblDescription;
        protected Label labNumberOfItemsInQueue;
        protected Label labNumberOfFailedItems;
        protected Label labNumberOfImages;
        protected Label labNumberOfVideos;
        protected Label labNumberOfDocuments;
        protected DropDownList ddMediaSegment;
        protected CheckBox cbResponsiveLightActive;
        protected Panel panResponsiveView;
        protected TextBox tbSiteWidth1;
        protected TextBox tbSiteWidth2;
        protected TextBox tbSiteWidth3;
        protected TextBox tbSiteWidth4;
        protected CheckBox cbBaseOnPropertySizes;
        /// <summary>
        /// tbTeltaVioUserName and tbTeltaVioPassword map to Username and Password. tbTeltaVioU and
        /// tbTeltaVioP map to the separate ServiceUsername and ServicePassword.
        /// </summary>
        protected TextBox tbTeltaVioUserName;
        /// <summary>
        /// Set to "evaluation" by the demo-fill button and cleared after each save. While it is
        /// non-empty, save may overwrite stored passwords with the evaluation password.
        /// </summary>
        protected HiddenField tbEvaluationClick;
        protected TextBox tbTeltaVioPassword;
        protected TextBox tbTeltaVioU;
        protected TextBox tbTeltaVioP;
        protected TextBox tbTeltaVioClientId;
        protected TextBox tbServiceUrl;
        protected TextBox tbDeployUrl;
        protected TextBox tbUiUrl;
        protected TextBox tbVideoStyle;
        protected TextBox tbTinyMediaFormats;
        protected TextBox tbTinyTemplateImage;
        protected TextBox tbTinyTemplateVideo;
        protected TextBox tbTinyTemplateDocument;
        protected TextBox tbViewStyles;
        protected TextBox tbTemplateRegExp;
        protected TextBox tbAdditionalTemplates;
        protected TextBox tbPropertyName1;
        protected TextBox tbPropertyLabel1;
        protected TextBox tbPropertyName2;
        protected TextBox tbPropertyLabel2;
        protected TextBox tbPropertyName3;
        protected TextBox tbPropertyLabel3;
        protected CheckBox cbRemoveCropping;
        protected Repeater repSiteSettings;
        protected Repeater repProperties;
        protected Label Label2;

        protected Button btnPrepareForUninstall;
        protected Label labPrepareForUninstallInfo;
        protected Label labDoDeleteInfo;
        protected CheckBox cbDoDelete;
        protected TextBox tbConfirmDelete;
        protected Label labPrepareForUninstallWarning;
        protected Label labUninstallInfo;

        protected Label lblAlertBox;

        protected Label lblAddTeltaVioToolToTiny;
        protected Button btnAddTeltaVioToolToTiny;
        protected Label lblFillWithDemoData;
        protected Button btnFillWithDemoData;
        protected Label lblSaveSettings;
        protected Button btnSaveSettings;
        protected Button btnCancelSettings;

        protected Label labStatInfo;

        /// <summary>
        /// Host name of the current site URL, HTML-encoded so the page markup can write it out
        /// directly.
        /// </summary>
        public String Domain
        {
            get
            {
                System.Uri siteUrl = EPiServer.Web.SiteDefinition.Current.SiteUrl;
                return System.Web.HttpUtility.HtmlEncode(siteUrl.Host);
            }
        }

        /// <summary>
        /// ViewState-backed value that reads as -1 when nothing has been stored.
        /// </summary>
        private int CurrentPageTypeId
        {
            get
            {
                return ViewState["CurrentPageTypeId"] == null ? -1 : (int)ViewState["CurrentPageTypeId"];
            }
            set
            {
                ViewState["CurrentPageTypeId"] = value;
            }
        }

        /// <summary>
        /// Builds the site rows. It loads the stored site settings and marks them all inactive. For
        /// each defined site it then reactivates the matching entry and refreshes its name and
        /// start page, or adds a new entry with zero ids. Only active entries are returned, sorted
        /// by name, and the list is cached in ViewState. Example: stored entries for sites A and B,
        /// where B no longer exists and C is new, give A (refreshed) and C (new).
        /// </summary>
        private List<CymeVan.Models.TeltaVioSettings.CustomSiteSetting> CustomSiteSettings
        {
            get
            {
                if (ViewState["CustomSiteSettings"] != null)
                {
                    return ViewState["CustomSiteSettings"] as List<CymeVan.Models.TeltaVioSettings.CustomSiteSetting>;
                }

                var settings = CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings();

                foreach (var siteSetting in settings)
                {
                    // Clearing Active first means that stored entries for sites that no longer
                    // exist fail the Active filter below and drop out of the returned list.
                    siteSetting.Active = false;
                }

                var siteDefinitionRepository = ServiceLocator.Current.GetInstance<SiteDefinitionRepository>();
                foreach (var site in siteDefinitionRepository.List())
                {
                    CymeVan.Models.TeltaVioSettings.CustomSiteSetting setting = settings.Where(s => s.SiteId == site.Id).FirstOrDefault();
                    if (setting == null)
                    {
                        settings.Add(new CymeVan.Models.TeltaVioSettings.CustomSiteSetting
                        {
                            SiteId = site.Id,
                            StartPage = site.StartPage,
                            Name = site.Name,
                            Active = true,
                            TeltaVioRootFolderId=0,
                            TeltaVioDeploymentSiteId = 0,
                            DefaultViewPath = string.Empty,
                            DefaultVideoTemplateId = 0
                        });
                    }
                    else
                    {
                        setting.Active = true;
                        setting.Name = site.Name;
                        setting.StartPage = site.StartPage;
                    }
                }

                var settingsViewing = settings.Where(s => s.Active).OrderBy(s => s.Name).ToList();
                // Later reads within the same request return this cached list instead of
                // rebuilding it. Edits made to its entries during save therefore reach
                // SetSiteSettings.
                ViewState["CustomSiteSettings"] = settingsViewing;
                return settingsViewing;
            }
            set
            {
                ViewState["CustomSiteSettings"] = value;
            }
        }

        /// <summary>
        /// Returns a separator table row whenever the content type differs from the previous call,
        /// and remembers the new type in currentContentTypeName. Rows group correctly only because
        /// CustomPropertySettings sorts by content type first. Example: types A, A, B give
        /// separators before the first A and before B.
        /// </summary>
        protected string ShowSeparator(CymeVan.Models.TeltaVioSettings.CustomPropertySetting propertySettings)
        {
            var separator = "";
            if (propertySettings.ContentTypeName != currentContentTypeName)
            {
                separator += "  <tr class=\"separatorrow\">";
                separator += "    <td colspan=\"3\"></td>";
                separator += "  </tr>";
                currentContentTypeName = propertySettings.ContentTypeName;
            }
            return separator;
        }

        /// <summary>
        /// Builds the property rows the same way as CustomSiteSettings. Stored entries are matched
        /// to each registered picker property by content type name and property name. Unmatched
        /// properties get a new entry with Custom false and empty formats. Entries no longer
        /// registered are dropped. This match is case-sensitive, while the lookups in save and in
        /// cbCustom_Clicked ignore case.
        /// </summary>
        private List<CymeVan.Models.TeltaVioSettings.CustomPropertySetting> CustomPropertySettings
        {
            get
            {
                if (ViewState["CustomPropertySettings"] != null)
                {
                    return ViewState["CustomPropertySettings"] as List<CymeVan.Models.TeltaVioSettings.CustomPropertySetting>;
                }

                var settings = CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings.GetCustomPropertySettings();
                foreach (var propertySetting in settings)
                    propertySetting.Active = false;

                foreach (var propertySettings in CymeVan.Core.MediaPickerSetting.PropertySettingCollection)
                {
                    var setting = settings.Where(p => p.ContentTypeName == propertySettings.ContentTypeName && p.PropertyName == propertySettings.PropertyName).FirstOrDefault();
                    if (setting != null)
                    {
                        setting.Active = true;
                    }
                    else
                    {
                        settings.Add(new CymeVan.Models.TeltaVioSettings.CustomPropertySetting
                        {
                            Active = true,
                            BaseFormat = "",
                            ContentTypeName = propertySettings.ContentTypeName,
                            Custom = false,
                            AlternativeFormat1 = "",
                            AlternativeFormat2 = "",
                            AlternativeFormat3 = "",
                            AlternativeFormat4 = "",
                            AlternativeFormat5 = "",
                            PropertyName = propertySettings.PropertyName
                        });
                    }
                }

                // Sorting by content type and then property name keeps each type's rows together,
                // which ShowSeparator depends on.
                var settingsViewing = settings.Where(c => c.Active).OrderBy(c => c.ContentTypeName).ThenBy(c => c.PropertyName).ToList();
                ViewState["CustomPropertySettings"] = settingsViewing;
                return settingsViewing;
            }
            set
            {
                ViewState["CustomPropertySettings"] = value;
            }
        }

        private List<string> selectedBuiltInProperties = new List<string> { "PageName", "PageExternalURL", "PageURLSegment" };

        /// <summary>
        /// Last content type seen by ShowSeparator. The field initializer runs for each new page
        /// instance, so the first row of every render starts a new group unless its type name is
        /// empty.
        /// </summary>
        private string currentContentTypeName = "";


        /// <summary>
        /// True only when both ServiceUrl and ServiceUsername are non-empty. It picks the starting
        /// tab on first load and decides whether save sets up the scheduled job.
        /// </summary>
        private bool ServiceSettingsExist
        {
            get
            {
                return !string.IsNullOrEmpty(CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl)
                    && !string.IsNullOrEmpty(CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings.ServiceUsername);
            }
        }


        /// <summary>
        /// Rejects users without admin access with status 401. Response.End stops the rest of the
        /// request. It then applies the profile language to the UI culture and selects the
        /// EPiServer UI master page; the master page must be set in PreInit.
        /// </summary>
        protected override void OnPreInit(EventArgs e)
        {
            if (!PrincipalInfo.HasAdminAccess)
            {
                Response.StatusCode = 401;
                Response.End();
            }
            var language = EPiServerProfile.Current.Language;
            UserInterfaceLanguage.Instance.SetCulture(language);
            this.MasterPageFile = ResolveUrlFromUI("MasterPages/EPiServerUI.master");
            EnableViewState = true;
            base.OnPreInit(e);
        }

        /// <summary>
        /// Filling the fields and binding both repeaters in Init recreates the repeater item
        /// controls on every request. Posted values can then be loaded into them, and the click
        /// handlers can read them. Posted data is applied after Init, so the user's entries replace
        /// the stored values set here.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            PopulateFields();
            RenderSiteSettings();
            RenderPropertySettings();
            base.OnInit(e);
        }

        /// <summary>
        /// Tab choice and statistics are set only on the first GET, so postbacks keep the tab the
        /// user was on. The stylesheet link is added on every request because header controls are
        /// rebuilt each time.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if(! Page.IsPostBack)
            {
                tbSelectedTabId.Value = "tab1";
                if (!ServiceSettingsExist)
                    tbSelectedTabId.Value = "tab2";
                RenderQueueAndStat();
            }
            AddStyleSheet();
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fills the queue and media counts, then collects warnings for the info label. A warning
        /// is added if the scheduled job last ran more than 5 minutes ago (last run 10:00, now
        /// 10:06 gives 6 &gt; 5). Another is added if existing media has not been parsed yet. A
        /// third lists the queued content ids, comma-separated, when the queue is not empty. The
        /// label is hidden when no warning applies.
        /// </summary>
        protected void RenderQueueAndStat()
        {
            labNumberOfItemsInQueue.Text = UpdateManager.MediaUpdateQueue.Count().ToString();
            labNumberOfFailedItems.Text = UpdateManager.FailedMediaUpdateIds.Count.ToString();
            labNumberOfImages.Text = UpdateManager.StatImageCount.ToString();
            labNumberOfVideos.Text = UpdateManager.StatVideoCount.ToString();
            labNumberOfDocuments.Text = UpdateManager.StatDocumentCount.ToString();

            LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            var statInfo = new StringBuilder();
            if ((DateTime.Now - UpdateManager.LatestRunOfScheduledJob).TotalMinutes > 5)
                statInfo.Append("<br />" + localizationService.GetString("/admin/teltavio/updatejobnotrunning"));
            if (!UpdateManager.ExistingMediaParsed)
            {
                statInfo.Append("<br /><br />"+localizationService.GetString("/admin/teltavio/statisticsnotready"));
            }
            if (UpdateManager.MediaUpdateQueue.Count() > 0)
            {
                statInfo.Append("<br /><br />" + localizationService.GetString("/admin/teltavio/itemsinqueue") + String.Join(", ", UpdateManager.MediaUpdateQueue.Select(m => m.ContentId)));
            }
            if (statInfo.Length > 0)
            {
                labStatInfo.Visible = true;
                labStatInfo.Text = statInfo.ToString();
            }
            else
            {
                labStatInfo.Visible = false;
            }
        }

        /// <summary>
        /// All work is done by Util.AddTeltaVioToolToTinyEditor; the form is not changed.
        /// </summary>
        protected void btnAddTeltaVioToolToTiny_Click(object sender, EventArgs e)
        {
            CymeVan.Core.Util.AddTeltaVioToolToTinyEditor();

        }

        /// <summary>
        /// Only fills the form controls; nothing is stored until the user saves. The set hidden
        /// flag lets that save apply the evaluation passwords even when other passwords are already
        /// stored.
        /// </summary>
        protected void btnFillWithDemoData_Click(object sender, EventArgs e)
        {
            tbEvaluationClick.Value = "evaluation";
            tbTeltaVioClientId.Text = EvaluationClientId;
            tbTeltaVioUserName.Text = EvaluationUserName;
            tbTeltaVioPassword.Text = EvaluationPassword;
            tbTeltaVioU.Text = EvaluationUserName;
            tbTeltaVioP.Text = EvaluationPassword;
            tbServiceUrl.Text = EvaluationServiceUrl;
            tbDeployUrl.Text = EvaluationDeployUrl;
            tbUiUrl.Text = EvaluationUiUrl;
            tbVideoStyle.Text = EvaluationVideoStyle;
            tbTinyTemplateImage.Text = "<div class=\"qbankmediawrapper\">\r\n    <img src=\"{url}\" alt=\"{alttext}\" class=\"qbankmedia qbankimage {mediastyle} {metadataclass}\" title=\"{title}\" />\r\n    <hr />\r\n    <p>{translate:/teltavio/exampledata/akey,\"Detta visas för att nyckeln inte gick att hitta.\"}</p>\r\n    <p class=\"qbankproperty1\">{qbankproperty1}</p>\r\n    <hr />\r\n</div>";
            tbTinyTemplateVideo.Text = "<div class=\"qbankmediawrapper\">\r\n    <video width=\"320\" \r\n      src=\"{externalsource}?epieditmode=False\"      \r\n      class=\"qbankmedia qbankvideo {metadataclass}\"\r\n      controls=\"controls\"\r\n      preload=\"metadata\"\r\n      poster=\"{siteurl}{url}/thumbnail/?epieditmode=False\"\r\n    >\r\n    </video>\r\n</div>";
            tbTinyTemplateDocument.Text = "<a  href=\"{url}\" class=\"qbankmedia qbankdocument\"  title=\"{title}\" alt=\"{alttext}\">{medianame}</a>";
            tbViewStyles.Text = EvaluationViewStyles;
            tbPropertyLabel1.Text = EvaluationPropertyLabel1;
            tbPropertyName1.Text = EvaluationPropertyName1;
            tbTinyMediaFormats.Text = EvaluationTinyeFormats;

            // Only TextBoxes that are direct children of each repeater item are visited. The root
            // folder id box is deliberately left unchanged.
            foreach (RepeaterItem item in repSiteSettings.Items)
            {
                foreach (Control control in item.Controls)
                {
                    var textArea = control as TextBox;

                    if (textArea != null)
                    {
                        switch (textArea.ID)
                        {
                            case "tbTeltaVioRootFolderId":
                                break;
                            case "tbDeploymentSiteId":
                                textArea.Text = EvaluationDeploymentSiteId;
                                break;
                            case "tbDefaultVideoTemplateId":
                                textArea.Text = EvaluationDefaultVideoTemplateId;
                                break;
                            case "tbDefaultViewPath":
                                textArea.Text = EvaluationDefaultViewPath;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies every form value onto the shared settings object, applies the repeater rows, and
        /// saves. It then ensures the update job exists, shows an alert when a site has no assets
        /// folder, and refreshes the form from the saved values.
        /// </summary>
        protected void btnSaveSettings_Click(object sender, EventArgs e)
        {
            // Entering this literal user name deletes the stored settings and returns at once.
            // Nothing else is saved, and the form is not refreshed.
            if (tbTeltaVioUserName.Text.Equals("clear_settings"))
            {
                CymeVan.Models.TeltaVioSettings.DeleteCurrent();
                return;
            }

            var settings = CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings;

            settings.SegmentFormat = ddMediaSegment.SelectedValue;

            // Empty, non-numeric or zero widths parse to 0. They are turned into int.MaxValue so
            // the sort places them last, then turned back into 0. Example: "800", "", "320",
            // "1200" become [800, Max, 320, 1200], sort to [320, 800, 1200, Max], and are stored
            // as 320, 800, 1200, 0.
            var siteSizes = new int[4];
            int.TryParse(tbSiteWidth1.Text, out siteSizes[0]);
            int.TryParse(tbSiteWidth2.Text, out siteSizes[1]);
            int.TryParse(tbSiteWidth3.Text, out siteSizes[2]);
            int.TryParse(tbSiteWidth4.Text, out siteSizes[3]);
            for (var c= 0; c< siteSizes.Length; c++)
                siteSizes[c] = siteSizes[c] == 0 ? int.MaxValue : siteSizes[c];
            Array.Sort(siteSizes);
            for (var c = 0; c < siteSizes.Length; c++)
                siteSizes[c] = siteSizes[c] == int.MaxValue ? 0 : siteSizes[c];
            settings.SiteSize1 = siteSizes[0];
            settings.SiteSize2 = siteSizes[1];
            settings.SiteSize3 = siteSizes[2];
            settings.SiteSize4 = siteSizes[3];

            settings.BaseOnPropertySizes = cbBaseOnPropertySizes.Checked;
            settings.ResponsiveLightActive = cbResponsiveLightActive.Checked;

            // A non-empty password box always replaces the stored password. When it is empty, the
            // stored password is kept. The exception is when the user name equals
            // EvaluationUserName (ignoring case) and either no password is stored or the demo
            // button was used; then the evaluation password is stored.
            settings.Username = tbTeltaVioUserName.Text.Trim();
            if (tbTeltaVioPassword.Text != "")
                settings.Password = tbTeltaVioPassword.Text.Trim();
            else if (EvaluationUserName.Equals(tbTeltaVioUserName.Text, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(settings.Password) || !string.IsNullOrEmpty(tbEvaluationClick.Value)))
                settings.Password = EvaluationPassword;

            // Same password rule as above, applied to the separate service account fields.
            settings.ServiceUsername = tbTeltaVioU.Text.Trim();
            if (tbTeltaVioP.Text != "")
                settings.ServicePassword = tbTeltaVioP.Text.Trim();
            else if (EvaluationUserName.Equals(tbTeltaVioU.Text, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(settings.ServicePassword) || !string.IsNullOrEmpty(tbEvaluationClick.Value)))
                settings.ServicePassword = EvaluationPassword;
            settings.ClientId = tbTeltaVioClientId.Text.Trim();

            settings.ServiceUrl = tbServiceUrl.Text.Trim();
            settings.DeployUrl = tbDeployUrl.Text.Trim();
            settings.UiUrl = tbUiUrl.Text.Trim();

            settings.VideoStyle = tbVideoStyle.Text.Trim();

            settings.ViewStyles = tbViewStyles.Text.Trim();

            settings.TinyBaseFormats = tbTinyMediaFormats.Text.Trim();
            settings.TinyTemplateImage = tbTinyTemplateImage.Text.Trim();
            settings.TinyTemplateVideo = tbTinyTemplateVideo.Text.Trim();
            settings.TinyTemplateDocument = tbTinyTemplateDocument.Text.Trim();

            // Property names have every space removed, not only leading and trailing ones. Labels
            // are only trimmed.
            settings.PropertyName1 = tbPropertyName1.Text.Replace(" ", "").Trim();
            settings.PropertyName2 = tbPropertyName2.Text.Replace(" ", "").Trim();
            settings.PropertyName3 = tbPropertyName3.Text.Replace(" ", "").Trim();
            settings.PropertyLabel1 = tbPropertyLabel1.Text.Trim();
            settings.PropertyLabel2 = tbPropertyLabel2.Text.Trim();
            settings.PropertyLabel3 = tbPropertyLabel3.Text.Trim();

            settings.TemplateRegExp = tbTemplateRegExp.Text.Trim();
            settings.TemplateAdditional = tbAdditionalTemplates.Text.Trim();
            settings.RemoveCropping = cbRemoveCropping.Checked;

            // Save settings
            var siteSettings = CustomSiteSettings;
            // Set when any site ends the loop with AssetsFolderId 0. It triggers the "assets
            // folder missing" alert after saving.
            var changed = false;
            // Each row is read by control ID from the item's direct children. A row whose hidden
            // site id fails to parse keeps Guid.Empty, matches no setting, and is skipped.
            foreach (RepeaterItem item in repSiteSettings.Items)
            {
                var siteId = Guid.Empty;
                var teltaVioRootFolderId = 0;
                var deploySiteId = 0;
                var defaultVideoTemplateId = 0;
                string assetsFolderValue = null;
                string defaultViewPath=null;

                foreach (Control c in item.Controls)
                {
                    var text = c as TextBox;
                    if (text != null)
                    {
                        switch (text.ID)
                        {
                            case "tbTeltaVioRootFolderId":
                                int.TryParse(text.Text, out teltaVioRootFolderId);
                                break;
                            case "tbDeploymentSiteId":
                                int.TryParse(text.Text, out deploySiteId);
                                break;
                            case "tbDefaultVideoTemplateId":
                                int.TryParse(text.Text, out defaultVideoTemplateId);
                                break;
                            case "tbDefaultViewPath":
                                defaultViewPath = text.Text;
                                break;
                        }
                    }
                    var hf = c as HiddenField;
                    if(hf!=null)
                    {
                        switch (hf.ID)
                        {
                            case "tbSiteId":
                                Guid.TryParse(hf.Value, out siteId);
                                break;
                        }
                    }
                    var dd = c as DropDownList;
                    if(dd!=null)
                    {
                        switch (dd.ID)
                        {
                            case "ddAssetsFolders":
                                assetsFolderValue = dd.SelectedValue;
                                break;
                        }
                    }
                }

                var assetsFolderId = 0;
                // An "ADDTO_" value creates a new folder under the given parent id. Any other
                // value is parsed as a folder id. Header and blank options carry "", which parses
                // to 0 and so keeps the previous folder.
                if (assetsFolderValue.StartsWith(AddToString))
                {
                    var parentFolderId = 0;
                    if (int.TryParse(assetsFolderValue.Substring(AddToString.Length), out parentFolderId))
                    {
                        // The new folder's ID becomes this site's assets folder.
                        var folder = AssetsManager.AddFolder(new EPiServer.Core.ContentReference(parentFolderId), DefaultFolderName);
                        assetsFolderId = folder.ID;
                    }
                }
                else
                {
                    int.TryParse(assetsFolderValue, out assetsFolderId);
                }

                var setting = siteSettings.Where(c => c.SiteId == siteId).FirstOrDefault();
                if (setting != null)
                {
                    setting.TeltaVioRootFolderId = teltaVioRootFolderId;
                    setting.TeltaVioDeploymentSiteId = deploySiteId;
                    // Zero means no new folder was chosen, so the stored folder is kept.
                    setting.AssetsFolderId = assetsFolderId==0?setting.AssetsFolderId:assetsFolderId;
                    setting.DefaultVideoTemplateId = defaultVideoTemplateId;
                    // The view path is stored exactly as typed; unlike most text fields it is not
                    // trimmed.
                    setting.DefaultViewPath = defaultViewPath;
                    if (setting.AssetsFolderId == 0)
                        changed = true;
                }
            }
            // Called after the loop so that every row's changes to the cached list are written
            // together.
            settings.SetSiteSettings(siteSettings);

            var propertySettings = CustomPropertySettings;
            // Property rows are read the same way as site rows: hidden fields identify the row,
            // the checkbox sets Custom, and the text boxes hold the formats.
            foreach (RepeaterItem item in repProperties.Items)
            {

                string contentTypeName = null;
                string propertyName = null;
                var custom = false;
                string format = null;
                string alternativeFormat1 = null;
                string alternativeFormat2 = null;
                string alternativeFormat3 = null;
                string alternativeFormat4 = null;
                string alternativeFormat5 = null;

                foreach (Control c in item.Controls)
                {
                    var text = c as TextBox;
                    if (text != null)
                    {
                        switch (text.ID)
                        {
                            case "tbBaseFormat":
                                format = text.Text;
                                break;
                            case "tbFormat1":
                                alternativeFormat1 = text.Text;
                                break;
                            case "tbFormat2":
                                alternativeFormat2 = text.Text;
                                break;
                            case "tbFormat3":
                                alternativeFormat3 = text.Text;
                                break;
                            case "tbFormat4":
                                alternativeFormat4 = text.Text;
                                break;
                            case "tbFormat5":
                                alternativeFormat5 = text.Text;
                                break;
                        }
                    }
                    var hf = c as HiddenField;
                    if (hf != null)
                    {
                        switch (hf.ID)
                        {
                            case "tbContentTypeName":
                                contentTypeName = hf.Value;
                                break;
                            case "tbPropertyName":
                                propertyName= hf.Value;
                                break;
                        }
                    }
                    var cb = c as CheckBox;
                    if(cb!=null)
                    {
                        switch(cb.ID)
                        {
                            case "cbCustom":
                                custom = cb.Checked;
                                break;
                        }
                    }

                }

                // Matched ignoring case on both content type name and property name.
                var setting = propertySettings.Where(p => p.ContentTypeName.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase) && p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if(setting!=null)
                {
                    setting.Custom = custom;

                    // Formats are replaced only while Custom is checked. Unchecking clears the
                    // flag but leaves the earlier formats stored.
                    if (custom)
                    {
                        setting.BaseFormat = format;
                        setting.AlternativeFormat1 = alternativeFormat1;
                        setting.AlternativeFormat2 = alternativeFormat2;
                        setting.AlternativeFormat3 = alternativeFormat3;
                        setting.AlternativeFormat4 = alternativeFormat4;
                        setting.AlternativeFormat5 = alternativeFormat5;
                    }
                }
            }
            settings.SetPropertySettings(propertySettings);

            // Persists the settings object, including the site and property lists set above.
            CymeVan.Models.TeltaVioSettings.Save(settings);

            // The job is looked up by method, type and assembly. If it exists but is disabled, it
            // is set to run every minute and enabled. If it is already enabled, its interval is
            // left as it is. If it is missing, a static job is created that runs every minute, the
            // first time 30 seconds from now.
            if (ServiceSettingsExist)
            {
                // Make sure the update job exists and is enabled to run every minute
                ScheduledJobRepository scheduledJobRepository = ServiceLocator.Current.GetInstance<ScheduledJobRepository>();
                if (scheduledJobRepository != null)
                {
                    ScheduledJob scheduler = scheduledJobRepository.Get("Execute", "CymeVan.ScheduledJobs.UpdateMediaJob", "CymeVan");
                    if (scheduler != null)
                    {
                        if (!scheduler.IsEnabled)
                        {
                            scheduler.IntervalLength = 1;
                            scheduler.IntervalType = ScheduledIntervalType.Minutes;
                            scheduler.IsEnabled = true;
                            scheduledJobRepository.Save(scheduler);
                        }
                    }
                    else
                    {
                        var scheduledJob = new ScheduledJob();
                        scheduledJob.Name = this.Translate("/admin/teltavio/updatemediajob/displayname");
                        scheduledJob.MethodName = "Execute";
                        scheduledJob.TypeName = "CymeVan.ScheduledJobs.UpdateMediaJob";
                        scheduledJob.AssemblyName = "CymeVan";
                        scheduledJob.IsStaticMethod = true;
                        scheduledJob.NextExecution = DateTime.Now.AddSeconds(30);
                        scheduledJob.IntervalType = ScheduledIntervalType.Minutes;
                        scheduledJob.IntervalLength = 1;
                        scheduledJob.IsEnabled = true;
                        scheduledJobRepository.Save(scheduledJob);
                    }
                }
            }

            // The alert is reset on each save so a warning from an earlier save does not linger.
            lblAlertBox.Visible = false;
            if (changed)
            {
                lblAlertBox.Visible = true;
                lblAlertBox.Text = this.Translate("/admin/teltavio/assetsfoldermissing");
            }

            // Clearing the flag stops later saves from forcing evaluation passwords. Repopulating
            // and rebinding show the saved values, including any newly created folder in the
            // dropdowns. The property repeater is not rebound here.
            tbEvaluationClick.Value = "";
            PopulateFields();
            RenderSiteSettings();
        }

        /// <summary>
        /// Media is actually deleted only when the checkbox is ticked and the confirmation box
        /// holds exactly "DODELETE" (case-sensitive). Otherwise the call is a dry run that lists
        /// what it found. Both inputs are reset afterwards, so each deletion needs a fresh
        /// confirmation.
        /// </summary>
        protected void btnPrepareForUninstall_Click(object sender, EventArgs e)
        {
            bool doActualDelete = cbDoDelete.Checked && tbConfirmDelete.Text.Equals("DODELETE");
            
            List<string> info = MediaManager.FindAndDeleteAllTeltaVioMedia(doActualDelete);
            if (doActualDelete)
                labUninstallInfo.Text = "<br />" + this.Translate("/admin/teltavio/prepareforuninstalldone") + "<hr />" + String.Join("<br />", info);
            else
                labUninstallInfo.Text = "<br />" + this.Translate("/admin/teltavio/prepareforuninstallprerun") + "<hr />" + String.Join("<br />", info);

            tbConfirmDelete.Text = "";
            cbDoDelete.Checked = false;
        }

        /// <summary>
        /// Finds the row's hidden content type and property name through the checkbox's parent
        /// item. It flips Custom on the matching entry, ignoring case, writes the list back to
        /// ViewState and rebinds, so the row's format fields reflect the new state before any save.
        /// </summary>
        protected void cbCustom_Clicked(object sender, EventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                var propertyNameControl = checkbox.Parent.FindControl("tbPropertyName") as HiddenField;
                var contentTypeNameControl = checkbox.Parent.FindControl("tbContentTypeName") as HiddenField;

                if (propertyNameControl != null && contentTypeNameControl != null)
                {
                    var propertySettings = CustomPropertySettings;
                    var property = propertySettings.Where(p => p.ContentTypeName.Equals(contentTypeNameControl.Value, StringComparison.OrdinalIgnoreCase) && p.PropertyName.Equals(propertyNameControl.Value, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (property != null)
                    {
                        property.Custom = checkbox.Checked;
                        CustomPropertySettings = propertySettings;
                        RenderPropertySettings();
                    }
                }
            }
        }

        protected void OnSiteIndexChanged(object sender, EventArgs e)
        {
            var dropDown = sender as DropDownList;
            if(dropDown!=null)
            {
                var siteId = dropDown.SelectedValue;
            }
        }

        /// <summary>
        /// Shows or hides the responsive settings panel as soon as the box changes. The value is
        /// stored only on save.
        /// </summary>
        protected void cbResponsiveLightActive_Change(object sender, EventArgs e)
        {
            var checkbox = sender as CheckBox;
            if (checkbox != null)
            {
                panResponsiveView.Visible = checkbox.Checked;
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The ItemDataBound handler is attached on every call, so it can run more than once per
        /// item in a request, for example when save rebinds. The handler clears the dropdown first,
        /// so the dropdown still ends up with one set of options.
        /// </summary>
        private void RenderSiteSettings()
        {
            repSiteSettings.ItemDataBound += repSiteSettings_ItemDataBound;
            repSiteSettings.DataSource = CustomSiteSettings;
            repSiteSettings.DataBind();
        }

        /// <summary>
        /// Fills one row's assets dropdown. The order is: a prompt, a Global Assets header with its
        /// root id and that root's child folders, a blank line, then a Site Assets header and that
        /// root's child folders. The stored AssetsFolderId is selected. All headers and blanks have
        /// value "", which save treats as keeping the current folder. The hidden site id is read
        /// here because the item's own controls are already bound when this event fires.
        /// </summary>
        private void repSiteSettings_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            var assetsDropdown = e.Item.FindControl("ddAssetsFolders") as DropDownList;
            if(assetsDropdown!=null)
            {
                assetsDropdown.Items.Clear();
                var siteIdControl = e.Item.FindControl("tbSiteId") as HiddenField;
                var siteId = Guid.Empty;
                if (siteIdControl != null)
                    Guid.TryParse(siteIdControl.Value, out siteId);
                if(siteId != Guid.Empty)
                {
                    var setting = CustomSiteSettings.Where(c => c.SiteId == siteId).FirstOrDefault();
                    var contentLoader = ServiceLocator.Current.GetInstance<IContentRepository>();
                    var siteDefinitionRepository = ServiceLocator.Current.GetInstance<SiteDefinitionRepository>();
                    var site = siteDefinitionRepository.Get(siteId);
                    var contentRootContentReference = site.GlobalAssetsRoot;
                    var siteAssetsRootContentReference = site.SiteAssetsRoot;

                    LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
                    assetsDropdown.Items.Add(new ListItem { Text = localizationService.GetString("/admin/teltavio/selectmediafolder"), Value = "", Enabled = true });

                    assetsDropdown.Items.Add(new ListItem { Text = string.Format("=== {0} ({1}) ===", localizationService.GetString("/admin/teltavio/globalassets"), contentRootContentReference.ID), Value = "", Enabled = true });
                    var foundDefault = false;
                    foreach (var folder in contentLoader.GetChildren<ContentFolder>(contentRootContentReference))
                    {
                        assetsDropdown.Items.Add(new ListItem { Text = string.Format(" {0}", folder.Name), Value = folder.ContentLink.ID.ToString(), Enabled = true, Selected = folder.ContentLink.ID == setting.AssetsFolderId });
                        if (folder.ContentLink.ID == setting.AssetsFolderId)
                            foundDefault = true;
                    }
                    assetsDropdown.Items.Add(new ListItem { Text="", Value="",Enabled=true});
                    assetsDropdown.Items.Add(new ListItem { Text = string.Format("=== {0} ({1}) ===", localizationService.GetString("/admin/teltavio/siteassets"), siteAssetsRootContentReference.ID), Value = "", Enabled=true});
                    foreach(var folder in contentLoader.GetChildren<ContentFolder>(siteAssetsRootContentReference))
                    {
                        // A match under Global Assets takes precedence, so at most one option ends
                        // up selected.
                        assetsDropdown.Items.Add(new ListItem { Text = string.Format(" {0}", folder.Name), Value = folder.ContentLink.ID.ToString(), Enabled = true, Selected = folder.ContentLink.ID == setting.AssetsFolderId && !foundDefault });
                        if (folder.ContentLink.ID == setting.AssetsFolderId)
                            foundDefault = true;
                    }
                    // If no listed folder matches the stored id (for example an id of 0), two
                    // options are added that ask save to create a folder under the Global Assets
                    // root or the Site Assets root.
                    if (!foundDefault)
                    {
                        assetsDropdown.Items.Add(new ListItem { Text = "", Value = "", Enabled = true });
                        assetsDropdown.Items.Add(new ListItem { Text = "[Add media folder to Global Assets]", Value = string.Format("{0}{1}", AddToString, contentRootContentReference.ID), Enabled = true });
                        assetsDropdown.Items.Add(new ListItem { Text = "[Add media folder to Site Assets]", Value = string.Format("{0}{1}", AddToString, siteAssetsRootContentReference.ID), Enabled = true });
                    }
                }
            }
        }

        /// <summary>
        /// Binds the property rows from the ViewState-cached list, already sorted for
        /// ShowSeparator's grouping.
        /// </summary>
        private void RenderPropertySettings()
        {
            repProperties.DataSource = CustomPropertySettings;
            repProperties.DataBind();
        }

        /// <summary>
        /// Copies the stored settings into the form controls, showing null strings as empty text.
        /// The segment description reads "globalassets/" when no active site rows exist, and
        /// "siteassets/" otherwise. A stored segment format is matched to the dropdown options
        /// ignoring case.
        /// </summary>
        private void PopulateFields()
        {
            var settings = CymeVan.Models.TeltaVioSettings.CurrentTeltaVioSettings;

            string segmentFormatDescription = CustomSiteSettings.Count== 0 ? "globalassets/" : "siteassets/";
            LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            ddMediaSegment.Items.Clear();
            ddMediaSegment.Items.Add(new ListItem { Text = localizationService.GetString("/admin/teltavio/dontusesegments"), Value = "", Selected = string.IsNullOrEmpty(settings.SegmentFormat) });
            ddMediaSegment.Items.Add(new ListItem { Text = string.Format(localizationService.GetString("/admin/teltavio/patternyearmonth"), segmentFormatDescription), Value = AssetsManager.MediaFormatYearMonth, Selected = AssetsManager.MediaFormatYearMonth.Equals(settings.SegmentFormat, StringComparison.OrdinalIgnoreCase) });
            ddMediaSegment.Items.Add(new ListItem { Text = string.Format(localizationService.GetString("/admin/teltavio/patternyearmonhday"), segmentFormatDescription), Value = AssetsManager.MediaFormatYearMonthDay, Selected = AssetsManager.MediaFormatYearMonthDay.Equals(settings.SegmentFormat, StringComparison.OrdinalIgnoreCase) });

            // A width of 0 is shown as an empty box. Save turns an empty box back into 0, so unset
            // widths round-trip.
            tbSiteWidth1.Text = settings.SiteSize1 == 0 ? "" : settings.SiteSize1.ToString();
            tbSiteWidth2.Text = settings.SiteSize2 == 0 ? "" : settings.SiteSize2.ToString();
            tbSiteWidth3.Text = settings.SiteSize3 == 0 ? "" : settings.SiteSize3.ToString();
            tbSiteWidth4.Text = settings.SiteSize4 == 0 ? "" : settings.SiteSize4.ToString();

            cbBaseOnPropertySizes.Checked = settings.BaseOnPropertySizes;

            cbResponsiveLightActive.Checked = settings.ResponsiveLightActive;
            panResponsiveView.Visible = settings.ResponsiveLightActive;

            tbTeltaVioUserName.Text = settings.Username??"";
            tbTeltaVioPassword.Text = settings.Password??"";
            tbTeltaVioU.Text = settings.ServiceUsername??"";
            tbTeltaVioP.Text = settings.ServicePassword??"";
            tbTeltaVioClientId.Text = settings.ClientId??"";

            tbServiceUrl.Text = settings.ServiceUrl??"";
            tbDeployUrl.Text = settings.DeployUrl??"";
            tbUiUrl.Text = settings.UiUrl??"";
            tbVideoStyle.Text = settings.VideoStyle??"";

            tbTinyMediaFormats.Text = settings.TinyBaseFormats??"";
            tbViewStyles.Text = settings.ViewStyles??"";

            tbPropertyName1.Text = settings.PropertyName1??"";
            tbPropertyName2.Text = settings.PropertyName2??"";
            tbPropertyName3.Text = settings.PropertyName3??"";
            tbPropertyLabel1.Text = settings.PropertyLabel1??"";
            tbPropertyLabel2.Text = settings.PropertyLabel2??"";
            tbPropertyLabel3.Text = settings.PropertyLabel3??"";

            tbTinyTemplateImage.Text = settings.TinyTemplateImage??"";
            tbTinyTemplateVideo.Text = settings.TinyTemplateVideo??"";
            tbTinyTemplateDocument.Text = settings.TinyTemplateDocument??"";

            tbTemplateRegExp.Text = settings.TemplateRegExp??"";
            tbAdditionalTemplates.Text = settings.TemplateAdditional??"";
            cbRemoveCropping.Checked = settings.RemoveCropping;
        }

        /// <summary>
        /// Links the plug-in stylesheet, with its URL resolved relative to this page, into the page
        /// header.
        /// </summary>
        private void AddStyleSheet()
        {
            var cssLink = new System.Web.UI.HtmlControls.HtmlLink();
            cssLink.Href = ResolveUrl("clientresources/styles/qbankplugin.css");
            cssLink.Attributes["rel"] = "stylesheet";
            cssLink.Attributes["type"] = "text/css";
            cssLink.Attributes["media"] = "all";
            Page.Header.Controls.Add(cssLink);
        }
    }
}
