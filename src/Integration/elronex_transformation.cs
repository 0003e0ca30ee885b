#region using

using System.IO;
using System.Xml;
using System.Xml.Xsl;

#endregion using


namespace ELRONEX.Integration
{
    /// <summary>
    /// Turns a social network's XML into the record document that inbound reads, with an XSLT
    /// held in an integration configuration record.
    /// </summary>
    class elronex_transformation
    {
        /// <summary>
        /// Returns the XSLT's output as text. With debug set the stylesheet is compiled with
        /// debugging enabled.
        /// </summary>
        public static string Transform(string xmlIn, string xslt, bool debug)
        {
            XslCompiledTransform transformation = new XslCompiledTransform(debug);
            using (XmlReader xsltReader = XmlReader.Create(new StringReader(xslt)))
            {
                transformation.Load(xsltReader);
            }

            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xmlIn)))
            using (StringWriter xmlOut = new StringWriter())
            {
                transformation.Transform(xmlReader, null, xmlOut);
                return xmlOut.ToString();
            }
        }
    }
}
