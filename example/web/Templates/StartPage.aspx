<%@ Page Language="C#" AutoEventWireup="true" Inherits="Example.StartPageTemplate" %>
<!DOCTYPE html>
<html>
<head>
    <title><%: CurrentPage.Name %></title>
    <%= RequiredClientResources() %>
</head>
<body>
    <h1><%: CurrentPage.Name %></h1>
    <div class="media">
        <p>Media: <%= MediaValue("medianame") %></p>
        <p>Title: <%= MediaValue("c_title") %></p>
        <p>Property 1: <%= MediaValue("qbankproperty1") %></p>
        <p>URL: <%= MediaValue("url") %></p>
    </div>
</body>
</html>
