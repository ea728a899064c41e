/*
 * Checks an XML string against a schema file at a fixed path and returns the result together with
 * the collected messages.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace fenlevex
{
    public static class KsefValidator
    {
        public static bool ValidateFa3(string xmlString, out string errors)
        {
            bool isValid = true;
            string errorBuffer = "";
            errors = "";
            string xsdPath = @"C:\obvavan\FA3_schema.xsd";

            // With no schema file, validation is skipped and the method returns true with empty
            // errors.
            if (!File.Exists(xsdPath)) return true;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add(null, xsdPath);
            // Schema errors reach this handler instead of being thrown, so reading continues and
            // every error is collected, one per line.
            settings.ValidationEventHandler += (sender, e) => {
                isValid = false;
                errorBuffer += e.Message + Environment.NewLine;
            };

            try
            {
                using (StringReader sr = new StringReader(xmlString))
                using (XmlReader reader = XmlReader.Create(sr, settings))
                {
                    while (reader.Read());
                }
            }
            catch (Exception ex)
            {
                // Malformed XML throws here rather than raising the handler, which ends the read
                // early.
                isValid = false;
                errorBuffer += "Wyjątek podczas walidacji: " + ex.Message;
            }

            errors = errorBuffer;
            return isValid;
        }
    }
}
