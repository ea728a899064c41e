/*
 * Rewrites an XSL file so that its xsl:import and xsl:include hrefs pointing at http URLs point at
 * local copies under a fixed root folder. Each missing file is downloaded, and its own imports are
 * localised recursively before the parent's href is replaced. PrepareXslAsync overwrites the main
 * file in place and returns the same path.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;



namespace fenlevex
{
    public static class KsefXslManager
    {
        private static readonly string Root = @"C:\obvavan\";
        private static readonly HttpClient http = new HttpClient();

        private static readonly Regex ImportRegex = new Regex(
            @"<xsl:(import|include)\s+href=""([^""]+)""",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static async Task<string> PrepareXslAsync(string mainXslPath)
        {
            string xslText = File.ReadAllText(mainXslPath);
            string baseFolder = Path.GetDirectoryName(mainXslPath)!;
            string processed = await ProcessImportsRecursive(xslText, baseFolder);
            // Because the rewritten hrefs no longer start with http, a second call on the same
            // file leaves the text unchanged.
            File.WriteAllText(mainXslPath, processed);
            return mainXslPath;
        }

        private static async Task<string> ProcessImportsRecursive(string xslContent, string baseFolder)
        {
            var matches = ImportRegex.Matches(xslContent);
            foreach (Match m in matches)
            {
                string originalImport = m.Groups[0].Value;
                string url = m.Groups[2].Value;

                // Relative or already localised hrefs are left as they are.
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;

                string localFile = Path.GetFileName(url);
                // Root already ends with a backslash, so an href ending in "common.xsl" maps to
                // Root + "common.xsl". Same-named files from different URLs therefore share one
                // copy.
                string localPath = Root + localFile;

                if (!File.Exists(localPath))
                {
                    try
                    {
                        var bytes = await http.GetByteArrayAsync(url);
                        File.WriteAllBytes(localPath, bytes);
                    }
                    catch (Exception dl)
                    {
                        // Wraps the failure in a new exception carrying the URL and the original
                        // message, which aborts the whole preparation.
                        throw new Exception("Nie można pobrać XSL: " + url + "\n" + dl.Message);
                    }
                }

                // The child is processed before its href is replaced, so nested imports are
                // localised too. A cached child is still reread and rewritten on every call.
                string childContent = await ProcessImportsRecursive(File.ReadAllText(localPath), Root);
                File.WriteAllText(localPath, childContent);

                string replacement = originalImport.Replace(url, localPath);
                // Replaces every occurrence of the exact matched tag text, not just this match.
                xslContent = xslContent.Replace(originalImport, replacement);
            }

            return xslContent;
        }
    }
}
