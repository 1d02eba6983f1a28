<%@ Page Language="C#" AutoEventWireup="true" Inherits="CymeVan.TeltaVioMenuItem" %>
<asp:Content ContentPlaceHolderID="MainRegion" runat="server">
    <h1>TeltaVio</h1>
    <p>TeltaVio: <a href="<%: InfoUrl %>"><%: InfoUrl %></a></p>
    <p><a id="accountsettings" href="<%: AuthUrl %>">Your TeltaVio account settings</a></p>
</asp:Content>
