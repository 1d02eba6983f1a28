using System;
using CymeVan.Core;

namespace CymeVan.DataAnnotation
{
    /// <summary>
    /// Settings of the picker's UI for a property, e.g. [UISetting(HideCropping = true)]
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UISettingAttribute : Attribute
    {
        public bool HideCropping { get; set; }

        public UISettings GetAsUISettings()
        {
            // A new object on every call, so the registered entry can be changed without touching
            // the attribute.
            return new UISettings { HideCropping = HideCropping };
        }
    }
}
