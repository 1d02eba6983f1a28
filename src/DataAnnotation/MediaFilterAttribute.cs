/*
 * Property attribute holding a media picker filter with only SearchText set. GetAsMediaFilter
 * returns that same instance on every call.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CymeVan.Core.Picker;

namespace CymeVan.DataAnnotation
{
    [AttributeUsage(AttributeTargets.Property)]
    public class MediaFilterAttribute : Attribute
    {
        private MediaFilter _mediaFilter;

        public MediaFilterAttribute(string searchText)
        {
            _mediaFilter = new MediaFilter { SearchText = searchText };
        }

        public MediaFilter GetAsMediaFilter()
        {
            return _mediaFilter;
        }
    }
}
