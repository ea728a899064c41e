/*
 * Renders an invoice XML string to text with an XSLT file and injects the KSeF number as a
 * stylesheet parameter. The stylesheet is loaded into an XmlDocument and given a top-level
 * KsefNumber parameter declaration. It is then compiled and run, with the number passed as that
 * parameter's value.
 */
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace fenlevex
{
    public static class KsefVisualizer
    {
        public static string TransformXmlWithXsl(string xmlString, string xslPath, string ksefNumber)
        {
            // document() and embedded script stay off; the custom resolver is used both when
            // loading the stylesheet and during the transform.
            XsltSettings settings = XsltSettings.Default;
            XmlUrlResolver resolver = new KsefXmlResolver();

            XmlDocument xslDoc = new XmlDocument();
            xslDoc.Load(xslPath);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xslDoc.NameTable);
            nsmgr.AddNamespace("xsl", "http://www.w3.org/1999/XSL/Transform");

            // When the root is not an xsl:stylesheet element, no declaration is added and the
            // stylesheet compiles as loaded.
            XmlNode styleNode = xslDoc.SelectSingleNode("//xsl:stylesheet", nsmgr);
            if (styleNode != null)
            {
                XmlElement paramElement = xslDoc.CreateElement("xsl", "param", "http://www.w3.org/1999/XSL/Transform");
                paramElement.SetAttribute("name", "KsefNumber");

                // Top-level imports must come before other declarations, so the new parameter goes
                // after the last import or include, or first when there is none.
                XmlNode lastImportOrInclude = null;
                foreach (XmlNode child in styleNode.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                        if (child.LocalName == "import" || child.LocalName == "include")
                            lastImportOrInclude = child;
                }

                if (lastImportOrInclude != null)
                    styleNode.InsertAfter(paramElement, lastImportOrInclude);
                else
                    styleNode.PrependChild(paramElement);
            }

            XslCompiledTransform xslt = new XslCompiledTransform();
            using (XmlNodeReader xslReader = new XmlNodeReader(xslDoc))
            {
                xslt.Load(xslReader, settings, resolver);
            }

            XsltArgumentList args = new XsltArgumentList();
            // The empty namespace matches the unprefixed name declared above.
            args.AddParam("KsefNumber", "", ksefNumber);

            using (StringReader inputReader = new StringReader(xmlString))
            using (XmlReader xmlReader = XmlReader.Create(inputReader))
            using (StringWriter sw = new StringWriter())
            using (XmlWriter writer = XmlWriter.Create(sw, xslt.OutputSettings))
            {
                xslt.Transform(xmlReader, args, writer, resolver);
                return sw.ToString();
            }
        }
    }
}
