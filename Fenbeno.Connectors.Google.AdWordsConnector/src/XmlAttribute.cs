/*
 * Extension helpers that read an optional XML attribute into a typed out value, falling back to a
 * default. The typed overloads go through the string overload.
 */
using System;
using System.Xml.Linq;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class XmlAttribute
    {
        public static void TryGetAttribute(this XElement el, string attrName, out string ret, string def = null)
        {
            var attr = el.Attribute(attrName);
            // Only a missing attribute gives the default; a present but empty attribute returns an
            // empty string.
            ret = attr != null ? attr.Value : def;
        }

        public static void TryGetAttribute(this XElement el, string attrName, out int ret, int def = 0)
        {
            ret = def;
            string _ret;
            TryGetAttribute(el, attrName, out _ret);
            // For int and bool, a missing, empty or unparseable value leaves the default, so "yes"
            // stays false while "True" parses.
            if (string.IsNullOrEmpty(_ret))
                return;
            if (int.TryParse(_ret, out int outval))
                ret = outval;
        }

        public static void TryGetAttribute(this XElement el, string attrName, out bool ret, bool def = false)
        {
            ret = def;
            string _ret;
            TryGetAttribute(el, attrName, out _ret);
            if (string.IsNullOrEmpty(_ret))
                return;
            if (bool.TryParse(_ret, out bool outval))
                ret = outval;
        }

        public static void TryGetAttribute(this XElement el, string attrName, out Type ret, Type def = null)
        {
            // With no default, a missing attribute means typeof(string). Type.GetType returns null
            // for a name it cannot resolve, and that null replaces the default.
            ret = def ?? typeof(string);
            string _ret;
            TryGetAttribute(el, attrName, out _ret);
            if (!string.IsNullOrEmpty(_ret))
                ret = Type.GetType(_ret);
        }
    }
}
