/*
 * Serves stream requests for http or https URIs on one government host from a local disk cache,
 * downloading each file only when it is not yet cached. All other requests go to the default
 * XmlUrlResolver behaviour. When attached to schema or stylesheet loading, imports resolve from
 * disk after the first fetch.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml;



namespace fenlevex
{
    public class KsefXmlResolver : XmlUrlResolver
    {
        private static readonly HttpClient _http = new HttpClient();
        private static readonly string CacheRoot = @"C:\obvavan\xmlcache\";

        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Requests for anything other than a Stream pass through unchanged.
            if (ofObjectToReturn != null && ofObjectToReturn != typeof(Stream))
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);

            if (absoluteUri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                absoluteUri.Host.Contains("crd.gov.pl", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(CacheRoot);
                // The cache key is the file name alone, so two URIs ending in the same file name
                // share one cached file.
                string fileName = Path.GetFileName(absoluteUri.LocalPath);
                string localPath = Path.Combine(CacheRoot, fileName);

                try
                {
                    if (!File.Exists(localPath))
                    {
                        // Blocks on the download because GetEntity is synchronous.
                        var bytes = _http.GetByteArrayAsync(absoluteUri).GetAwaiter().GetResult();
                        File.WriteAllBytes(localPath, bytes);
                    }
                    return File.OpenRead(localPath);
                }
                catch
                {
                    // On any failure this returns an empty XSD schema element for .xsd URIs and a
                    // bare root element otherwise, so loading continues instead of throwing.
                    string dummy = absoluteUri.AbsoluteUri.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)
                        ? "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"></xs:schema>"
                        : "<root/>";
                    return new MemoryStream(Encoding.UTF8.GetBytes(dummy));
                }
            }

            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
