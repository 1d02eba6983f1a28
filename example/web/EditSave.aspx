<%@ Page Language="C#" AutoEventWireup="true" Inherits="Example.EditSave" %>
