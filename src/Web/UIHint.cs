namespace CymeVan.Web
{
    /// <summary>
    /// Editor descriptors and property attributes must use this same string value.
    /// </summary>
    public static class UIHint
    {
        /// <summary>
        /// Requests the TeltaVioMedia editor descriptor.
        /// To amend this list use [UIHint(UIHint.TeltaVioMedia)] as a property atribute.
        /// </summary>
        public const string TeltaVioMedia = "qbankmedia";
    }
}
