#region using

using System.Xml;

#endregion using


namespace ELRONEX.Integration
{
    /// <summary>
    /// Reads the application parameters record, e.g.
    /// &lt;ApplicationParameters&gt;&lt;ConsumerKey&gt;…&lt;/ConsumerKey&gt;&lt;/ApplicationParameters&gt;.
    /// </summary>
    class SettingsConfiguration
    {
        /// <summary>
        /// Returns the text of the element name under the root. A missing element throws
        /// NullReferenceException.
        /// </summary>
        public static string GetConfigDataString(XmlDocument doc, string name)
        {
            return doc.DocumentElement[name].InnerText;
        }
    }
}
