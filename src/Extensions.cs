/*
 * Small extension helpers for reading XML attributes, parsing SharePoint lookup strings, making
 * slugs and sending ProgressReport objects through a BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

namespace MigrateSharePointToWordPress
{
    public static class Extensions
    {
        private const string Seperator = ";#";

        public static string GetAttributeValue(this XElement element, string attributeName)
        {
            XAttribute attr = element.Attribute(attributeName);
            return (attr != null ? attr.Value : null);
        }

        /// <summary>
        /// Lookup strings have the form id;#value, possibly repeated, so the first piece is the ID:
        /// "12;#News" gives 12. Null or empty input gives 0, and a first piece that is not a number
        /// makes Convert throw.
        /// </summary>
        public static int GetLookupId(this string lookupValue)
        {
            if (string.IsNullOrEmpty(lookupValue))
                return 0;

            string[] val = lookupValue.Split(new string[] { Seperator }, StringSplitOptions.RemoveEmptyEntries);
            return Convert.ToInt32(val[0]);
        }

        /// <summary>
        /// Takes the pieces at odd positions, which in id;#value pairs are the values:
        /// "3;#Tech;#7;#Web" splits into 3, Tech, 7 and Web, and yields Tech and Web.
        /// </summary>
        public static List<string> GetLookupValues(this string lookupValue)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrEmpty(lookupValue))
                return values;

            string[] vals = lookupValue.Split(new string[] { Seperator }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 1; i < vals.Length; i += 2)
            {
                values.Add(vals[i]);
            }

            return values;
        }

        /// <summary>
        /// Only removes spaces and keeps case and all other characters, so "My Post" becomes
        /// "MyPost".
        /// </summary>
        public static string ToSlug(this string str)
        {
            return str.Replace(" ", string.Empty);
        }

        /// <summary>
        /// The percentage argument is always 0; the receiver reads the ProgressReport from the user
        /// state instead.
        /// </summary>
        public static void ReportProgress(this BackgroundWorker worker, ProgressReport data)
        {
            worker.ReportProgress(0, data);
        }
    }
}
