<%@ Page Language="C#" AutoEventWireup="true" Inherits="CymeVan.Views.TeltaVioPlugIn" %>
<asp:Content ContentPlaceHolderID="MainRegion" runat="server">
    <h1>TeltaVio</h1>
    <asp:Label ID="lblDescription" runat="server" Text="Settings of the TeltaVio media bank connection." />
    <asp:HiddenField ID="tbSelectedTabId" runat="server" />
    <asp:HiddenField ID="tbEvaluationClick" runat="server" />
    <p><asp:Label ID="lblAlertBox" runat="server" Visible="false" CssClass="alert" /></p>

    <h2>Update queue and statistics</h2>
    <table>
        <tr><td>Media in the update queue</td><td><asp:Label ID="labNumberOfItemsInQueue" runat="server" /></td></tr>
        <tr><td>Media that failed to update</td><td><asp:Label ID="labNumberOfFailedItems" runat="server" /></td></tr>
        <tr><td>Images</td><td><asp:Label ID="labNumberOfImages" runat="server" /></td></tr>
        <tr><td>Videos</td><td><asp:Label ID="labNumberOfVideos" runat="server" /></td></tr>
        <tr><td>Documents</td><td><asp:Label ID="labNumberOfDocuments" runat="server" /></td></tr>
    </table>
    <asp:Label ID="labStatInfo" runat="server" />

    <h2>Accounts and service</h2>
    <table>
        <tr><td>Editor user name</td><td><asp:TextBox ID="tbTeltaVioUserName" runat="server" /></td></tr>
        <tr><td>Editor password</td><td><asp:TextBox ID="tbTeltaVioPassword" runat="server" TextMode="Password" /></td></tr>
        <tr><td>Service user name</td><td><asp:TextBox ID="tbTeltaVioU" runat="server" /></td></tr>
        <tr><td>Service password</td><td><asp:TextBox ID="tbTeltaVioP" runat="server" TextMode="Password" /></td></tr>
        <tr><td>Client id</td><td><asp:TextBox ID="tbTeltaVioClientId" runat="server" /></td></tr>
        <tr><td>Service URL</td><td><asp:TextBox ID="tbServiceUrl" runat="server" /></td></tr>
        <tr><td>Deploy URL</td><td><asp:TextBox ID="tbDeployUrl" runat="server" /></td></tr>
        <tr><td>UI URL</td><td><asp:TextBox ID="tbUiUrl" runat="server" /></td></tr>
    </table>

    <h2>Media folders</h2>
    <p>Segments <asp:DropDownList ID="ddMediaSegment" runat="server" /></p>
    <table>
        <tr><th>Site</th><th>Assets folder</th><th>TeltaVio root folder id</th><th>Deployment site id</th><th>Default video template id</th><th>Default view path</th></tr>
        <asp:Repeater ID="repSiteSettings" runat="server">
            <ItemTemplate>
                <tr><td><%# Eval("Name") %><asp:HiddenField ID="tbSiteId" runat="server" Value='<%# Eval("SiteId") %>' /></td>
                <td><asp:DropDownList ID="ddAssetsFolders" runat="server" /></td>
                <td><asp:TextBox ID="tbTeltaVioRootFolderId" runat="server" Text='<%# Eval("TeltaVioRootFolderId") %>' /></td>
                <td><asp:TextBox ID="tbDeploymentSiteId" runat="server" Text='<%# Eval("TeltaVioDeploymentSiteId") %>' /></td>
                <td><asp:TextBox ID="tbDefaultVideoTemplateId" runat="server" Text='<%# Eval("DefaultVideoTemplateId") %>' /></td>
                <td><asp:TextBox ID="tbDefaultViewPath" runat="server" Text='<%# Eval("DefaultViewPath") %>' /></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>

    <h2>Responsive light</h2>
    <p><asp:CheckBox ID="cbResponsiveLightActive" runat="server" Text="Active" AutoPostBack="true" OnCheckedChanged="cbResponsiveLightActive_Change" /></p>
    <asp:Panel ID="panResponsiveView" runat="server">
        Site widths <asp:TextBox ID="tbSiteWidth1" runat="server" /> <asp:TextBox ID="tbSiteWidth2" runat="server" />
        <asp:TextBox ID="tbSiteWidth3" runat="server" /> <asp:TextBox ID="tbSiteWidth4" runat="server" />
        <asp:CheckBox ID="cbBaseOnPropertySizes" runat="server" Text="Base on property sizes" />
    </asp:Panel>

    <h2>Property formats</h2>
    <table>
        <tr><th>Property</th><th>Custom</th><th>Base format</th><th>Format 1 to 5</th></tr>
        <asp:Repeater ID="repProperties" runat="server">
            <ItemTemplate>
                <%# ShowSeparator((CymeVan.Models.TeltaVioSettings.CustomPropertySetting)Container.DataItem) %>
                <tr><td><%# Eval("ContentTypeName") %>.<%# Eval("PropertyName") %>
                    <asp:HiddenField ID="tbContentTypeName" runat="server" Value='<%# Eval("ContentTypeName") %>' />
                    <asp:HiddenField ID="tbPropertyName" runat="server" Value='<%# Eval("PropertyName") %>' /></td>
                <td><asp:CheckBox ID="cbCustom" runat="server" AutoPostBack="true" OnCheckedChanged="cbCustom_Clicked" Checked='<%# (bool)Eval("Custom") %>' /></td>
                <td><asp:TextBox ID="tbBaseFormat" runat="server" Text='<%# Eval("BaseFormat") %>' Visible='<%# (bool)Eval("Custom") %>' /></td>
                <td><asp:TextBox ID="tbFormat1" runat="server" Text='<%# Eval("AlternativeFormat1") %>' Visible='<%# (bool)Eval("Custom") %>' />
                    <asp:TextBox ID="tbFormat2" runat="server" Text='<%# Eval("AlternativeFormat2") %>' Visible='<%# (bool)Eval("Custom") %>' />
                    <asp:TextBox ID="tbFormat3" runat="server" Text='<%# Eval("AlternativeFormat3") %>' Visible='<%# (bool)Eval("Custom") %>' />
                    <asp:TextBox ID="tbFormat4" runat="server" Text='<%# Eval("AlternativeFormat4") %>' Visible='<%# (bool)Eval("Custom") %>' />
                    <asp:TextBox ID="tbFormat5" runat="server" Text='<%# Eval("AlternativeFormat5") %>' Visible='<%# (bool)Eval("Custom") %>' /></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>

    <h2>TinyMCE</h2>
    <table>
        <tr><td>Formats</td><td><asp:TextBox ID="tbTinyMediaFormats" runat="server" /></td></tr>
        <tr><td>Image template</td><td><asp:TextBox ID="tbTinyTemplateImage" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td>Video template</td><td><asp:TextBox ID="tbTinyTemplateVideo" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td>Document template</td><td><asp:TextBox ID="tbTinyTemplateDocument" runat="server" TextMode="MultiLine" /></td></tr>
        <tr><td>View styles</td><td><asp:TextBox ID="tbViewStyles" runat="server" /></td></tr>
        <tr><td>Video style</td><td><asp:TextBox ID="tbVideoStyle" runat="server" /></td></tr>
        <tr><td>Template regular expression</td><td><asp:TextBox ID="tbTemplateRegExp" runat="server" /></td></tr>
        <tr><td>Additional templates</td><td><asp:TextBox ID="tbAdditionalTemplates" runat="server" /></td></tr>
        <tr><td>Remove cropping</td><td><asp:CheckBox ID="cbRemoveCropping" runat="server" /></td></tr>
    </table>
    <p><asp:Label ID="lblAddTeltaVioToolToTiny" runat="server" Text="Add the TeltaVio tool to the TinyMCE toolbar" />
        <asp:Button ID="btnAddTeltaVioToolToTiny" runat="server" Text="Add to TinyMCE" OnClick="btnAddTeltaVioToolToTiny_Click" /></p>

    <h2>Media properties</h2>
    <table>
        <tr><th></th><th>Property name</th><th>Label</th></tr>
        <tr><td>1</td><td><asp:TextBox ID="tbPropertyName1" runat="server" /></td><td><asp:TextBox ID="tbPropertyLabel1" runat="server" /></td></tr>
        <tr><td>2</td><td><asp:TextBox ID="tbPropertyName2" runat="server" /></td><td><asp:TextBox ID="tbPropertyLabel2" runat="server" /></td></tr>
        <tr><td>3</td><td><asp:TextBox ID="tbPropertyName3" runat="server" /></td><td><asp:TextBox ID="tbPropertyLabel3" runat="server" /></td></tr>
    </table>

    <p><asp:Label ID="lblSaveSettings" runat="server" Text="Save the settings" />
        <asp:Button ID="btnSaveSettings" runat="server" Text="Save" OnClick="btnSaveSettings_Click" />
        <asp:Button ID="btnCancelSettings" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
        <asp:Label ID="lblFillWithDemoData" runat="server" Text="Fill the form with evaluation values" />
        <asp:Button ID="btnFillWithDemoData" runat="server" Text="Fill with demo data" OnClick="btnFillWithDemoData_Click" /></p>

    <h2>Prepare for uninstall</h2>
    <asp:Label ID="labPrepareForUninstallInfo" runat="server" Text="Lists all TeltaVio media." />
    <asp:Label ID="labPrepareForUninstallWarning" runat="server" Text="To delete them, check the box and type DODELETE." />
    <p><asp:CheckBox ID="cbDoDelete" runat="server" Text="Delete" /> <asp:Label ID="labDoDeleteInfo" runat="server" Text="Confirm:" />
        <asp:TextBox ID="tbConfirmDelete" runat="server" />
        <asp:Button ID="btnPrepareForUninstall" runat="server" Text="Prepare for uninstall" OnClick="btnPrepareForUninstall_Click" /></p>
    <asp:Label ID="labUninstallInfo" runat="server" />
    <asp:Label ID="Label2" runat="server" />
</asp:Content>
