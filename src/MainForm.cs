/*
 * A Windows Forms window for a KSeF invoice register. It edits and saves the firm's settings,
 * keeps the FA(3) schema and stylesheet up to date, validates and imports FA(3) XML files into
 * InvoiceRepo, and renders invoices and UPO files as HTML. Every button sends its work through
 * JobButton and Run, so any exception ends as a logged message box and does not escape the form.
 * The settings object is shared with FirmContext: SaveSettings and LoadCertificate change it in
 * place and then store it through FirmContext.Repository. ReadInvoice and the static
 * LoadCertificate never touch controls, so they can be called on their own.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace fenlevex
{
    public class MainForm : Form
    {
        /// <summary>
        /// The same two strings fill the type combo box and become InvoiceRecord.Type, so GetByType
        /// with the selected item finds exactly the records that ReadInvoice labelled with them.
        /// </summary>
        public const string Sales = "Sprzedaż", Purchases = "Zakup";
        private const string StylPath = @"C:\obvavan\FA3_styl.xsl";

        /// <summary>
        /// Holds the object that FirmContext.Settings returned when the form was built; edits
        /// change that object and reach storage only through FirmContext.Repository.Save.
        /// </summary>
        private readonly AppSettings _settings = FirmContext.Settings;
        private readonly InvoiceRepo _repo = new InvoiceRepo(FirmContext.DbPath);
        private readonly Fa3Service _fa3 = new Fa3Service();
        private readonly ComboBox _environment = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _nip = new TextBox(), _companyName = new TextBox { Width = 200 }, _token = new TextBox { Width = 200 };
        private readonly TextBox _passwordT = new TextBox { UseSystemPasswordChar = true }, _passwordD = new TextBox { UseSystemPasswordChar = true }, _passwordP = new TextBox { UseSystemPasswordChar = true };
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { Sales, Purchases } };
        /// <summary>
        /// Read-only with single full-row selection, so CurrentRow, and with it Selected, always
        /// means one whole register row.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        private readonly TextBox _output = new TextBox { Dock = DockStyle.Bottom, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly Label _fa3Status = new Label { AutoSize = true, Text = "Pliki FA(3): sprawdzanie..." }, _certificates = new Label { AutoSize = true };

        public MainForm()
        {
            Text = "fenlevex - faktury KSeF";
            Size = new System.Drawing.Size(1200, 750);

            // The combo box holds boxed KsefEnvironment values, which is why SaveSettings can cast
            // SelectedItem straight back to the enum.
            _environment.Items.AddRange(Enum.GetValues(typeof(KsefEnvironment)).Cast<object>().ToArray());
            _environment.SelectedItem = _settings.Environment;
            _nip.Text = _settings.NIP;
            _companyName.Text = _settings.CompanyName;
            _passwordT.Text = _settings.CertT_PfxPassword;
            _passwordD.Text = _settings.CertD_PfxPassword;
            _passwordP.Text = _settings.CertP_PfxPassword;
            _token.Text = _settings.MFToken;

            var settingsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            foreach (var (label, box) in new (string, Control)[] { ("Środowisko", _environment), ("NIP", _nip), ("Nazwa firmy", _companyName),
                ("Hasło PFX (T)", _passwordT), ("Hasło PFX (D)", _passwordD), ("Hasło PFX (P)", _passwordP), ("Token MF", _token) })
                settingsPanel.Controls.AddRange(new Control[] { new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, box });
            // The async lambdas around synchronous methods only adapt them to Func<Task>; the work
            // still runs on the UI thread, and its exceptions reach Run's catch.
            settingsPanel.Controls.Add(JobButton("Zapisz ustawienia", async () => SaveSettings()));

            var jobsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            jobsPanel.Controls.AddRange(new Control[] {
                JobButton("Pobierz pliki FA(3)", () => UpdateFa3(true)),
                JobButton("Waliduj XML", async () => ValidateXml()),
                JobButton("Importuj faktury", async () => Import()),
                _type,
                JobButton("Oznacz jako przetworzoną", async () => { _repo.MarkProcessed(Selected.Id); ShowRegister(); }),
                JobButton("Podgląd faktury", PreviewInvoice),
                JobButton("Podgląd UPO", async () => PreviewUpo()),
                JobButton("Wczytaj certyfikat", async () => LoadCertificate()),
                _fa3Status, _certificates });

            // WinForms docks from the end of the collection backward, so settingsPanel takes the
            // top first, jobsPanel goes below it, _output takes the bottom, and _grid, which is
            // first, fills what is left.
            Controls.AddRange(new Control[] { _grid, _output, jobsPanel, settingsPanel });

            ShowCertificates();
            // The handler is attached before SelectedIndex is set, so that assignment raises
            // SelectedIndexChanged and the sales register fills the grid at start.
            _type.SelectedIndexChanged += (s, e) => Run("Rejestr faktur", async () => ShowRegister());
            _type.SelectedIndex = 0;
            // The unforced FA(3) check waits for Load, so its status text and any error box belong
            // to a window that exists.
            Load += (s, e) => Run("Pliki FA(3)", () => UpdateFa3(false));
        }

        /// <summary>
        /// Throws when no row is current or the row is not an InvoiceRecord; every caller runs
        /// inside Run, which shows this message to the user.
        /// </summary>
        private InvoiceRecord Selected => _grid.CurrentRow?.DataBoundItem as InvoiceRecord ?? throw new InvalidOperationException("Wybierz fakturę w rejestrze.");

        /// <summary>
        /// The button caption is also the job name, which Run uses as the log prefix and the
        /// message box title.
        /// </summary>
        private Button JobButton(string text, Func<Task> job)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => Run(text, job);
            return button;
        }

        /// <summary>
        /// Whatever fails in a job is written to that day's log and shown to the user.
        /// </summary>
        private async void Run(string job, Func<Task> action)
        {
            // Run is async void, so this catch is the only place where a failing job is observed;
            // an exception left unhandled here would escape to the UI thread's message loop.
            try { await action(); }
            catch (Exception ex)
            {
                // The log gets ex.ToString(), which includes the stack trace, while the user sees
                // only Message.
                KsefLogger.Log(job + ": " + ex);
                MessageBox.Show(this, ex.Message, job, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string[] PickFiles(string filter, bool multiselect = false)
        {
            using var dialog = new OpenFileDialog { Filter = filter, Multiselect = multiselect };
            // A cancelled dialog gives an empty array, so the callers' loops just do nothing.
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : new string[0];
        }

        private void ShowHtml(string xmlPath, string html)
        {
            // For example, a.xml becomes a.html in the same folder, and any existing file with
            // that name is overwritten.
            string htmlPath = Path.ChangeExtension(xmlPath, ".html");
            File.WriteAllText(htmlPath, html);
            _output.Text = "Zapisano " + htmlPath;
            Process.Start(htmlPath);
        }

        private void SaveSettings()
        {
            // Every box is copied into the shared object before the single Save call, so the
            // stored settings always reflect all fields together.
            _settings.Environment = (KsefEnvironment)_environment.SelectedItem;
            _settings.NIP = _nip.Text;
            _settings.CompanyName = _companyName.Text;
            _settings.CertT_PfxPassword = _passwordT.Text;
            _settings.CertD_PfxPassword = _passwordD.Text;
            _settings.CertP_PfxPassword = _passwordP.Text;
            _settings.MFToken = _token.Text;
            FirmContext.Repository.Save(_settings);
            _output.Text = "Ustawienia zapisane.";
        }

        private async Task UpdateFa3(bool forceUpdate)
        {
            // forceUpdate is true from the button and false from form load. The label below is
            // built from what the database holds afterwards, not from what this call returned.
            await _fa3.EnsureFa3FilesAsync(forceUpdate);
            var (schema, styl) = _fa3.GetFa3FilesFromDb();
            // Each file shows as its length in bytes, or brak when the database has none. For
            // example, a 2048-byte schema reads 2048 B.
            _fa3Status.Text = $"Schemat FA(3): {(schema == null ? "brak" : schema.Length + " B")}, styl FA(3): {(styl == null ? "brak" : styl.Length + " B")}";
        }

        private void ValidateXml()
        {
            // PickFiles is single-select here, so the loop runs at most once. ValidateFa3 returns
            // false and puts the messages in errors rather than throwing.
            foreach (string path in PickFiles("Pliki XML|*.xml"))
                _output.Text = KsefValidator.ValidateFa3(File.ReadAllText(path), out string errors)
                    ? path + ": plik jest poprawny."
                    : path + ": błędy walidacji:" + Environment.NewLine + errors;
        }

        private void Import()
        {
            // Every selected file is parsed before SaveInvoices is called, so one unreadable file
            // throws out of ToList and nothing from the batch is saved.
            _repo.SaveInvoices(PickFiles("Faktury FA(3)|*.xml", true).Select(path => ReadInvoice(path, _settings.NIP)).ToList());
            ShowRegister();
        }

        private void ShowRegister()
        {
            // The cast holds because the type combo box only ever contains the Sales and Purchases
            // strings.
            _grid.DataSource = _repo.GetByType((string)_type.SelectedItem);
        }

        /// <summary>
        /// KSeF names a downloaded invoice by its KSeF number; the other fields come from the FA(3)
        /// XML. The invoice is a sale when the firm is its seller.
        /// </summary>
        public static InvoiceRecord ReadInvoice(string path, string? firmNip)
        {
            // The root and the Fa element are required. The (DateTime) and (decimal) casts throw
            // when P_1 or P_15 is missing, while (string) casts give null for absent text fields.
            var root = XDocument.Load(path).Root!;
            XNamespace ns = root.Name.Namespace;
            var fa = root.Element(ns + "Fa")!;
            // When Podmiot1 or Podmiot2 is absent, the null-conditional chain leaves that party's
            // NIP and name null.
            var seller = root.Element(ns + "Podmiot1")?.Element(ns + "DaneIdentyfikacyjne");
            var buyer = root.Element(ns + "Podmiot2")?.Element(ns + "DaneIdentyfikacyjne");
            // Adds up every direct child of Fa whose local name starts with the prefix, skipping
            // names that end in W. For example, P_13_1 = 100 and P_13_2 = 50, with a P_13_1W also
            // present, give 150. Values are parsed with the invariant culture, so a dot is the
            // decimal separator.
            decimal Sum(string prefix) => fa.Elements().Where(e => e.Name.LocalName.StartsWith(prefix) && !e.Name.LocalName.EndsWith("W"))
                .Sum(e => decimal.Parse(e.Value, CultureInfo.InvariantCulture));

            var invoice = new InvoiceRecord
            {
                KsefNumber = Path.GetFileNameWithoutExtension(path),
                XmlPath = path,
                InvoiceNumber = (string)fa.Element(ns + "P_2"),
                IssueDate = (DateTime)fa.Element(ns + "P_1"),
                SellerNip = (string)seller?.Element(ns + "NIP"),
                SellerName = (string)seller?.Element(ns + "Nazwa"),
                BuyerNip = (string)buyer?.Element(ns + "NIP"),
                BuyerName = (string)buyer?.Element(ns + "Nazwa"),
                Currency = (string)fa.Element(ns + "KodWaluty"),
                GrossAmount = (decimal)fa.Element(ns + "P_15"),
                NetAmount = Sum("P_13_"),
                VatAmount = Sum("P_14_")
            };
            // This is an exact string comparison, so the same NIP written differently makes the
            // invoice a purchase. When both the seller NIP and firmNip are null, the invoice
            // counts as a sale.
            invoice.Type = invoice.SellerNip == firmNip ? Sales : Purchases;
            return invoice;
        }

        private void PreviewUpo()
        {
            foreach (string path in PickFiles("UPO|*.xml"))
            {
                string html = UpoVisualizer.GenerateHtmlFromUpo(File.ReadAllText(path));
                // An empty result marks input that is not UPO XML. The throw stops the loop, and
                // files already shown stay open.
                if (html == "") throw new InvalidDataException("Plik " + path + " nie jest dokumentem XML UPO.");
                ShowHtml(path, html);
            }
        }

        private async Task PreviewInvoice()
        {
            // Read first so that a missing selection fails before the stylesheet is prepared.
            var invoice = Selected;
            // PrepareXslAsync gives the path of the stylesheet to apply. The transform also gets
            // the KSeF number so the page can show it.
            string xslPath = await KsefXslManager.PrepareXslAsync(StylPath);
            ShowHtml(invoice.XmlPath, KsefVisualizer.TransformXmlWithXsl(File.ReadAllText(invoice.XmlPath), xslPath, invoice.KsefNumber));
        }

        private void LoadCertificate()
        {
            foreach (string path in PickFiles("Certyfikat PFX|*.pfx"))
            {
                var info = LoadCertificate(_settings, path);
                // Reached only after the static LoadCertificate succeeds, so a failed read leaves
                // storage unchanged.
                FirmContext.Repository.Save(_settings);
                ShowCertificates();
                _output.Text = string.Join(Environment.NewLine, "Podmiot: " + info.Subject, "Wystawca: " + info.Issuer,
                    $"Ważny od {info.ValidFrom} do {info.ValidTo}", "Odcisk: " + info.Thumbprint, "Numer seryjny: " + info.SerialNumber,
                    "Klucz prywatny: " + (info.HasPrivateKey ? "tak" : "nie"), "Algorytm podpisu: " + info.SignatureAlgorithm,
                    "Algorytm klucza: " + info.KeyAlgorithm, "Łańcuch:", info.ChainInfo);
            }
        }

        private void ShowCertificates()
        {
            // Reports only whether each environment's slot holds PFX bytes, not whether they are
            // valid or current.
            _certificates.Text = $"Certyfikat PFX: T {(_settings.CertT_Pfx == null ? "brak" : "jest")}, D {(_settings.CertD_Pfx == null ? "brak" : "jest")}, P {(_settings.CertP_Pfx == null ? "brak" : "jest")}";
        }

        /// <summary>
        /// Reads the file with the PFX password of the chosen environment and keeps it in that
        /// environment's slot; a wrong password throws before anything is kept.
        /// </summary>
        public static CertificateInfo LoadCertificate(AppSettings settings, string path)
        {
            // Test and Demo have their own passwords; any other environment value uses the P
            // password, which matches the storage branch below.
            string? password = settings.Environment switch
            {
                KsefEnvironment.Test => settings.CertT_PfxPassword,
                KsefEnvironment.Demo => settings.CertD_PfxPassword,
                _ => settings.CertP_PfxPassword
            };
            // Opening the file here is what checks the password. What gets stored is the raw file
            // content read next, not anything derived from the parsed certificate.
            var info = CertificateInfoReader.LoadFromPfx(path, password!);
            byte[] pfx = File.ReadAllBytes(path);
            if (settings.Environment == KsefEnvironment.Test) settings.CertT_Pfx = pfx;
            else if (settings.Environment == KsefEnvironment.Demo) settings.CertD_Pfx = pfx;
            else settings.CertP_Pfx = pfx;
            return info;
        }
    }
}
