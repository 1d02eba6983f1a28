using EPiServer.Core;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using System;
using System.Collections.Generic;
using System.Web;
using CymeVan.Web;

namespace CymeVan.Core
{
    /// <summary>
    /// TeltaVio content reference picker, shows the TeltaVio search dialog instead of the default Picker dialog
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = UIHint.TeltaVioMedia)]
    public class TeltaVioContentReferenceMediaDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Applies to every ContentReference property with the TeltaVioMedia UI hint. The client
        /// class is set before the base call, which applies the descriptor's settings to the
        /// metadata.
        /// </summary>
        public override void ModifyMetadata(EPiServer.Shell.ObjectEditing.ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            ClientEditingClass = "teltavio.editors.TeltaVioMediaPicker";
            base.ModifyMetadata(metadata, attributes);
        }
    }

}
