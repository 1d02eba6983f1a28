/*
 * The attribute alone registers a TeltaVio button in the TinyMCE media group. The class needs no
 * members.
 */
using EPiServer.Editor.TinyMCE;


namespace CymeVan.Core
{
    [TinyMCEPluginButton(Description = "TeltaVio", GroupName = "media", ButtonSortIndex = 10, ButtonName = Util.ToolName, PlugInName = "cymevan", LanguagePath = "/admin/tinymce/plugins/teltavio/qbankbtn", IconUrl = "/util/Editor/tinymce/plugins/cymevan/img/teltavio.png")]
    public class TeltaVioTinyMcePlugin
    {
    }
}
