/*
 * Turns a UPO XML document into a standalone HTML page. Fields are read by XPath in one fixed
 * namespace and then written into three boxes: a header, session details and document details.
 * Values taken from the XML are HTML-encoded, while labels are constants written as they are. A
 * document that fails to parse yields an empty string rather than an exception.
 */
using System.Net;
using System.Text;
using System.Xml;

namespace fenlevex
{
    public static class UpoVisualizer
    {
        public static string GenerateHtmlFromUpo(string xml)
        {
            var doc = new XmlDocument();
            try { doc.LoadXml(xml); }
            catch { return ""; }

            var ns = new XmlNamespaceManager(doc.NameTable);
            // Every path uses the u prefix, so elements outside this namespace are not matched and
            // their fields come out empty.
            ns.AddNamespace("u", "http://upo.schematy.mf.gov.pl/KSeF/v4-3");

            // Each field takes its first match in document order. With several Dokument elements,
            // the page shows one value per field, each taken from the first element that has it.
            string entity = Get(doc, "//u:NazwaPodmiotuPrzyjmujacego", ns);
            string session = Get(doc, "//u:NumerReferencyjnySesji", ns);
            string nip = Get(doc, "//u:Uwierzytelnienie/u:IdKontekstu/u:Nip", ns);
            string uwHash = Get(doc, "//u:Uwierzytelnienie/u:SkrotDokumentuUwierzytelniajacego", ns);
            string kodForm = Get(doc, "//u:KodFormularza", ns);
            string structure = Get(doc, "//u:NazwaStrukturyLogicznej", ns);
            string nipSeller = Get(doc, "//u:Dokument/u:NipSprzedawcy", ns);
            string ksefNumber = Get(doc, "//u:Dokument/u:NumerKSeFDokumentu", ns);
            string invNumber = Get(doc, "//u:Dokument/u:NumerFaktury", ns);
            string issueDate = Get(doc, "//u:Dokument/u:DataWystawieniaFaktury", ns);
            string sendDate = Get(doc, "//u:Dokument/u:DataPrzeslaniaDokumentu", ns);
            string nadDate = Get(doc, "//u:Dokument/u:DataNadaniaNumeruKSeF", ns);
            string hash = Get(doc, "//u:Dokument/u:SkrotDokumentu", ns);
            string tryb = Get(doc, "//u:Dokument/u:TrybWysylki", ns);
            // Both Signature and SigningTime are matched in the u namespace, with SigningTime at
            // any depth below Signature.
            string signTime = Get(doc, "//u:Signature//u:SigningTime", ns);

            var sb = new StringBuilder();

            sb.AppendLine("<html><head><meta charset='UTF-8'>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: Arial; margin: 20px; }");
            sb.AppendLine(".box { border:1px solid #888; padding:15px; margin-bottom:20px; }");
            sb.AppendLine(".title { font-size:20px; font-weight:bold; margin-bottom:10px; }");
            sb.AppendLine("table { border-collapse: collapse; width:100%; }");
            sb.AppendLine("td { padding:4px; border-bottom:1px solid #ddd; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head><body>");

            sb.AppendLine("<div class='box'>");
            sb.AppendLine("<div class='title'>UPO – Urzędowe Poświadczenie Odbioru (KSeF)</div>");
            // entity and signTime come from the document, so they are encoded before insertion;
            // for example, a name containing & becomes &amp;.
            sb.AppendLine($"<b>{WebUtility.HtmlEncode(entity)}</b><br>");
            sb.AppendLine($"<i>Data podpisania: {WebUtility.HtmlEncode(signTime)}</i>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='box'><div class='title'>Informacje o sesji</div><table>");
            Row(sb, "Numer referencyjny sesji", session);
            Row(sb, "Tryb wysyłki", tryb);
            Row(sb, "NIP kontekstu", nip);
            Row(sb, "Skrót dokumentu uwierzytelniającego", uwHash);
            sb.AppendLine("</table></div>");

            sb.AppendLine("<div class='box'><div class='title'>Informacje o dokumencie FA(3)</div><table>");
            Row(sb, "Kod formularza", kodForm);
            Row(sb, "Struktura logiczna", structure);
            Row(sb, "NIP sprzedawcy", nipSeller);
            Row(sb, "Numer KSeF dokumentu", ksefNumber);
            Row(sb, "Numer faktury", invNumber);
            Row(sb, "Data wystawienia", issueDate);
            Row(sb, "Data przesłania", sendDate);
            Row(sb, "Data nadania numeru", nadDate);
            Row(sb, "Skrót dokumentu", hash);
            sb.AppendLine("</table></div>");

            sb.AppendLine("</body></html>");

            return sb.ToString();
        }

        private static string Get(XmlDocument doc, string xpath, XmlNamespaceManager ns)
        {
            // A missing node gives an empty string, so its row still renders with a blank value.
            // InnerText joins the text of all descendants.
            return doc.SelectSingleNode(xpath, ns)?.InnerText ?? "";
        }

        private static void Row(StringBuilder sb, string name, string value)
        {
            // Only the value is encoded; every caller passes a constant label as name.
            sb.AppendLine($"<tr><td><b>{name}</b></td><td>{WebUtility.HtmlEncode(value)}</td></tr>");
        }
    }
}
