/*
 * Copies configuration rows from a point-of-sale SQL Server database into a JSON package and then
 * either saves that package to a file or uploads it to a server's import endpoint. Main parses the
 * switches and picks one of three sources: a JSON package already exported (ReadJson), a .bak or
 * .zip backup that is temporarily restored (ReadBackup, which then calls Read), or a live database
 * (Read). Read drops sensitive tables and columns as it copies rows. The resulting package
 * dictionary, whose "tables" entry maps table names to row lists, is then changed in place by
 * ChooseImport and FilterCustomers. Finally it is serialized once and either written to disk or
 * sent by Send through Post.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelreNex {
    public static class Program {
        /// <summary>
        /// Tables read first and in this order. Other dbo tables found in the database are appended
        /// after them. A name listed here is still skipped when the database lacks it or when
        /// SensitiveTables contains it. Distinct in Read drops a repeated name, compared
        /// case-insensitively.
        /// </summary>
        private static readonly string[] Tables = {
            "MenuItems","MenuItemPortions","MenuItemPrices","MenuItemPriceDefinitions",
            "ScreenMenus","ScreenMenuCategories","ScreenMenuItems","MenuAssignments",
            "OrderTagGroups","OrderTags","OrderTagMaps","TicketTagGroups","TicketTags","TicketTagMaps",
            "EntityTypes","EntityCustomFields","Entities","EntityScreens","EntityScreenItems",
            "EntityScreenMaps","EntityTypeAssignments","EntityStateValues",
            "Departments","TicketTypes","Terminals","Numerators","States",
            "Users","UserRoles","Permissions",
            "PaymentTypes","PaymentTypeMaps","ChangePaymentTypes","ChangePaymentTypeMaps",
            "CalculationTypes","CalculationSelectors","CalculationSelectorCalculationTypes","CalculationSelectorMaps",
            "TaxTemplates","TaxTemplateMaps",
            "AppRules","AppRuleMaps","AppActions","ActionContainers",
            "AutomationCommands","AutomationCommandMaps","Scripts","Triggers","TaskTypes","TaskTypeCustomFields",
            "Printers","PrinterTemplates","PrintJobs","PrinterMaps",
            "CustomReports","DataExports","Widgets",
            "ProgramSettingValues","AccountTypes","Accounts","AccountTransactionTypes",
            "AccountTransactionDocumentTypes","AccountTransactionDocumentTypeMaps",
            "AccountTransactionDocumentTypeAccountTransactionTypes","AccountScreens","AccountScreenValues",
            "ForeignCurrencies","Warehouses","WarehouseTypes","InventoryItems","InventoryItemUnits",
            "Recipes","RecipeItems","InventoryTransactionTypes","InventoryTransactionDocumentTypes",
            "ProductTimers","ProductTimerMaps","TaskTypes","TaskCustomFields"
        };

        /// <summary>
        /// Tables that are never read, whether they come from the fixed list or from discovery.
        /// Comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> SensitiveTables = new HashSet<string>(
            new [] { "RefreshTokens", "TaskTokens", "AddonLicenses", "GraphqlClients" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These tables are not in the fixed Tables list, so Read only picks them up through table
        /// discovery. ChooseImport uses the set solely to build the sales-history group the user
        /// can untick.
        /// </summary>
        private static readonly HashSet<string> HistoryTables = new HashSet<string>(
            new [] { "Tickets", "Orders", "Payments", "Calculations", "TicketEntities", "WorkPeriods" },
            StringComparer.OrdinalIgnoreCase);

        // Parola/lisans/yenileme anahtarı/oturum belirteçlerine benzeyen her
        // sütun transfer edilmez; tablo listesinden bağımsız olarak uygulanır.
        private static readonly HashSet<string> SensitiveColumns = new HashSet<string>(
            new [] { "Password", "Secret", "ApiKey", "AccessToken", "RefreshToken",
                     "ConnectionString", "LicenseKey", "PrivateKey", "Token",
                     "SevenShiftsEmployeeId" },
            StringComparer.OrdinalIgnoreCase);

        // Tablo geneli aktarılmayan, ancak aynı tabloda başka verileri de bulunan
        // kişisel/ayar sütunları.
        private static readonly Dictionary<string, string[]> SkipCols = new Dictionary<string, string[]> {
            { "Users", new [] { "Password", "SevenShiftsEmployeeId" } }
        };

        /// <summary>
        /// One checkbox in the selection dialog and the tables it controls. Box stays null until
        /// ChooseImport creates the controls.
        /// </summary>
        private sealed class ImportGroup {
            public string Label;
            public string[] Tables;
            public CheckBox Box;
        }

        /// <summary>
        /// An entity screen entry in the checked list. ToString supplies the text the list box
        /// shows, and Id is what is matched against screen rows afterwards.
        /// </summary>
        private sealed class ScreenChoice {
            public long Id;
            public string Name;
            public ScreenChoice(long id, string name) { Id = id; Name = name; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Windows Forms dialogs such as MessageBox and OpenFileDialog need a single-threaded
        /// apartment thread. Main returns 0 on success or cancel and 1 on any exception.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            // UTF-8 output keeps the Turkish console messages readable.
            Console.OutputEncoding = Encoding.UTF8;
            // Switch names are case-insensitive. A later switch with the same name overwrites an
            // earlier one.
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args) {
                // Each argument loses any leading '/' or '-' characters. For example,
                // "/dosya:out.json" becomes key "dosya" with value "out.json". "-sessiz" becomes
                // key "sessiz" with an empty value. A colon at position 0 or 1 is not treated as a
                // separator, so the whole text becomes the key.
                var s = a.TrimStart('/', '-');
                int i = s.IndexOf(':');
                if (i > 1) opts[s.Substring(0, i)] = s.Substring(i + 1); else opts[s] = "";
            }
            // Enables the newer TLS versions for Post. An exception from runtimes that reject a
            // flag is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch {}
            Console.WriteLine("MimeroPOS Aktarım — SambaPOS / AlfaPOS ayarlarını MimeroPOS'a taşır\n");
            try {
                // If "bak" is present, "zip" is never looked at. If "bak" is absent, TryGetValue
                // resets zipOrBak to null before "zip" is tried.
                string zipOrBak = null; bool backupRequested = opts.TryGetValue("bak", out zipOrBak) || opts.TryGetValue("zip", out zipOrBak);
                string requestedJson; bool jsonRequested = opts.TryGetValue("json", out requestedJson);
                // When "json" is given, it wins over any "bak" or "zip" path.
                if (jsonRequested) zipOrBak = requestedJson;
                // Without any source switch and outside silent mode, the user picks the source.
                // Yes opens a file picker, No keeps the live database path, and Cancel exits with
                // 0.
                if (!backupRequested && !jsonRequested && !opts.ContainsKey("sessiz")) {
                    var kaynak = MessageBox.Show("SambaPOS yedek dosyası mı kullanılsın?\n\nEvet: .bak / .zip / JSON dosyası seç\nHayır: Canlı SambaPOS SQL Server bağlantısı",
                        "MimeroPOS · Aktarım kaynağı", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (kaynak == DialogResult.Cancel) { Console.WriteLine("Aktarım iptal edildi."); return 0; }
                    if (kaynak == DialogResult.Yes) {
                        using (var pick = new OpenFileDialog {
                            Title = "SambaPOS yedeği veya aktarım JSON dosyası seçin",
                            Filter = "Desteklenen dosyalar (*.bak;*.zip;*.json)|*.bak;*.zip;*.json|SQL Server yedeği (*.bak)|*.bak|Sıkıştırılmış yedek (*.zip)|*.zip|Aktarım JSON (*.json)|*.json",
                            CheckFileExists = true, Multiselect = false
                        }) {
                            if (pick.ShowDialog() != DialogResult.OK) { Console.WriteLine("Aktarım iptal edildi."); return 0; }
                            zipOrBak = pick.FileName;
                        }
                        string selectedExtension = Path.GetExtension(zipOrBak);
                        // The assignment inside the expression sets jsonRequested from the chosen
                        // file's extension, and backupRequested becomes its opposite. So a .zip or
                        // .bak file takes the backup route.
                        backupRequested = !(jsonRequested = string.Equals(selectedExtension, ".json", StringComparison.OrdinalIgnoreCase));
                    }
                }
                // Connection is called only for the two database routes, so a JSON source never
                // prompts for server details.
                var pkg = jsonRequested ? ReadJson(zipOrBak) : (backupRequested ? ReadBackup(Connection(opts), zipOrBak) : Read(Connection(opts)));
                // The selection dialog is skipped in silent mode and with "tumunuaktar". In that
                // case every table in the package is kept.
                if (!opts.ContainsKey("sessiz") && !opts.ContainsKey("tumunuaktar") && !ChooseImport(pkg)) { Console.WriteLine("Aktarım iptal edildi."); return 0; }
                // The "musteriler" switch forces customers in. Otherwise a value already in the
                // package, from the dialog or a loaded JSON file, is kept, and a missing value
                // defaults to false.
                if (opts.ContainsKey("musteriler")) pkg["includeCustomers"] = true;
                else if (!pkg.ContainsKey("includeCustomers")) pkg["includeCustomers"] = false;
                // Convert.ToBoolean accepts both a real bool and the strings "True"/"False" that a
                // loaded package might hold. Filtering again after ChooseImport has already done
                // so removes nothing further.
                if (!Convert.ToBoolean(pkg["includeCustomers"], System.Globalization.CultureInfo.InvariantCulture)) FilterCustomers(pkg);
                // Limits are raised because a whole database export easily exceeds the
                // serializer's default maximum length.
                string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 }.Serialize(pkg);
                string dosya;
                if (opts.TryGetValue("dosya", out dosya)) {
                    // "/dosya" with no value writes to a default file name in the current
                    // directory.
                    if (dosya.Length == 0) dosya = "samba-ayarlar.json";
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllText(dosya, json, new UTF8Encoding(false));
                    // The size is the character count divided by 1024 with integer division. For
                    // example, 5000 characters prints as 4 KB.
                    Console.WriteLine("\nDosyaya yazıldı: " + Path.GetFullPath(dosya) + " (" + (json.Length/1024) + " KB)");
                    Console.WriteLine("MimeroPOS → Yönetim → İçe / Dışa Aktar ekranından yükleyin.");
                    return 0;
                }
                // Without "dosya", the package is uploaded instead of saved.
                Send(opts, json);
                return 0;
            } catch (Exception ex) {
                Console.WriteLine("\nHATA: " + ex.Message);
                // Outside silent mode, the window waits for Enter so the error stays visible.
                if (!opts.ContainsKey("sessiz")) { Console.WriteLine("Kapatmak için Enter"); Console.ReadLine(); }
                return 1;
            }
        }

        /// <summary>
        /// Shows a modal checkbox dialog and applies the choices to pkg in place. It returns false
        /// on cancel, leaving pkg unchanged. It throws when "tables" is missing or is not a
        /// dictionary.
        /// </summary>
        private static bool ChooseImport(Dictionary<string, object> pkg) {
            var tables = pkg["tables"] as Dictionary<string, object>; if (tables == null) throw new InvalidDataException("SambaPOS aktarım paketi okunamadı.");
            // Group order matters. Index 1 must stay the entity group, because the screen filter
            // below checks groups[1].
            var groups = new List<ImportGroup> {
                new ImportGroup { Label = "Menü ve ürünler", Tables = new[] { "MenuItems", "MenuItemPortions", "MenuItemPrices", "MenuItemPriceDefinitions", "ScreenMenus", "ScreenMenuCategories", "ScreenMenuItems", "MenuAssignments" } },
                new ImportGroup { Label = "Müşteri / masa / paketçi varlıkları", Tables = new[] { "EntityTypes", "EntityCustomFields", "Entities", "EntityScreens", "EntityScreenItems", "EntityScreenMaps", "EntityTypeAssignments", "EntityStateValues" } },
                new ImportGroup { Label = "Sipariş ve adisyon etiketleri", Tables = new[] { "OrderTagGroups", "OrderTags", "OrderTagMaps", "TicketTagGroups", "TicketTags", "TicketTagMaps" } },
                new ImportGroup { Label = "Departman ve adisyon tipleri", Tables = new[] { "Departments", "TicketTypes", "Terminals", "Numerators", "States" } },
                new ImportGroup { Label = "Kullanıcılar ve roller", Tables = new[] { "Users", "UserRoles", "Permissions" } },
                new ImportGroup { Label = "Ödeme ve hesaplama tipleri", Tables = new[] { "PaymentTypes", "PaymentTypeMaps", "ChangePaymentTypes", "ChangePaymentTypeMaps", "CalculationTypes", "CalculationSelectors", "CalculationSelectorCalculationTypes", "CalculationSelectorMaps", "TaxTemplates", "TaxTemplateMaps" } },
                new ImportGroup { Label = "Kurallar ve otomasyon", Tables = new[] { "AppRules", "AppRuleMaps", "AppActions", "ActionContainers", "AutomationCommands", "AutomationCommandMaps", "Scripts", "Triggers", "TaskTypes", "TaskTypeCustomFields", "TaskCustomFields" } },
                new ImportGroup { Label = "Yazıcılar ve raporlar", Tables = new[] { "Printers", "PrinterTemplates", "PrintJobs", "PrinterMaps", "CustomReports", "DataExports", "Widgets" } },
                new ImportGroup { Label = "Hesaplar, stok ve diğer ayarlar", Tables = new[] { "ProgramSettingValues", "AccountTypes", "Accounts", "AccountTransactionTypes", "AccountTransactionDocumentTypes", "AccountTransactionDocumentTypeMaps", "AccountTransactionDocumentTypeAccountTransactionTypes", "AccountScreens", "AccountScreenValues", "ForeignCurrencies", "Warehouses", "WarehouseTypes", "InventoryItems", "InventoryItemUnits", "Recipes", "RecipeItems", "InventoryTransactionTypes", "InventoryTransactionDocumentTypes", "ProductTimers", "ProductTimerMaps" } }
            };
            // Sales-history tables get their own group so they can be left out.
            groups.Add(new ImportGroup { Label = "Adisyonlar ve satış geçmişi", Tables = HistoryTables.ToArray() });
            var knownTables = new HashSet<string>(groups.SelectMany(g => g.Tables), StringComparer.OrdinalIgnoreCase);
            // Any package table that no group names ends up in an extra group, sorted
            // case-insensitively, so it can still be switched off.
            string[] unknownOrRawTables = tables.Keys.Where(t => !knownTables.Contains(t)).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToArray();
            if (unknownOrRawTables.Length > 0) groups.Add(new ImportGroup { Label = "Diğer yapılandırma tabloları (ham aktarım)", Tables = unknownOrRawTables });
            var screenRows = Rows(tables, "EntityScreens");
            var screenList = new CheckedListBox {
                Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Height = 150
            };
            // Every entity screen starts checked. A row without a usable Id is listed with Id 0.
            foreach (var row in screenRows) screenList.Items.Add(new ScreenChoice(ToLong(row, "Id"), ToStringValue(row, "Name")), true);
            var customers = new CheckBox { Text = "Müşteri listesini aktar", Checked = false, AutoSize = true, Padding = new Padding(18, 0, 0, 0) };
            var screenButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            var selectAll = new Button { Text = "Tümünü seç", AutoSize = true };
            var clearAll = new Button { Text = "Tümünü kaldır", AutoSize = true };
            selectAll.Click += (s, e) => { for (int i = 0; i < screenList.Items.Count; i++) screenList.SetItemChecked(i, true); };
            clearAll.Click += (s, e) => { for (int i = 0; i < screenList.Items.Count; i++) screenList.SetItemChecked(i, false); };
            screenButtons.Controls.Add(selectAll); screenButtons.Controls.Add(clearAll);
            var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(14) };
            root.Controls.Add(new Label {
                Text = "SambaPOS'tan hangi veriler alınsın? İşaretli olmayan gruplar MimeroPOS'taki mevcut verileri değiştirmez. Müşteri listesi varsayılan olarak aktarılmaz.",
                AutoSize = true, MaximumSize = new Size(550, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold), Padding = new Padding(0, 0, 0, 8)
            });
            foreach (var g in groups) {
                // Each group starts checked, which means everything is imported unless the user
                // unticks it.
                g.Box = new CheckBox { Text = g.Label, Checked = true, AutoSize = true, Padding = new Padding(0, 3, 0, 3) };
                root.Controls.Add(g.Box);
            }
            root.Controls.Add(customers);
            root.Controls.Add(new Label { Text = "Varlık ekranları · gösterilecek ekranları seçin", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(0, 8, 0, 0) });
            root.Controls.Add(screenButtons); root.Controls.Add(screenList);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var ok = new Button { Text = "Seçilenleri aktar", Width = 140, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Vazgeç", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            using (var picker = new Form { Text = "MimeroPOS · SambaPOS aktarım seçimi", StartPosition = FormStartPosition.CenterScreen, Size = new Size(620, 720), MinimumSize = new Size(520, 540), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, Font = new Font("Segoe UI", 9F) }) {
                picker.Controls.Add(root); picker.Controls.Add(buttons); picker.AcceptButton = ok; picker.CancelButton = cancel;
                // Closing the window or pressing Vazgeç returns false before pkg is touched.
                if (picker.ShowDialog() != DialogResult.OK) return false;
            }
            // Records the table names from ticked groups, without duplicates. This list is stored
            // beside the table data, which is still sent for every table.
            pkg["selectedTables"] = groups.Where(g => g.Box.Checked).SelectMany(g => g.Tables).Distinct().Cast<object>().ToList();
            pkg["includeCustomers"] = customers.Checked;
            // Tables of unticked groups are set to empty lists rather than removed, so the key
            // exists even if the source lacked that table.
            foreach (var group in groups) if (!group.Box.Checked) foreach (var table in group.Tables) tables[table] = new List<object>();
            if (!customers.Checked) FilterCustomers(pkg);
            // Screen filtering only matters when the entity group is kept. When it is unticked,
            // those tables are already empty.
            if (groups[1].Box.Checked) {
                // Collects the Ids of checked screens. Screen rows are kept only if their Id is in
                // that set, and screen items and maps only if their EntityScreenId is. A row
                // missing that column reads as 0 and is dropped unless a screen with Id 0 was
                // checked.
                var selected = Enumerable.Range(0, screenList.Items.Count)
                    .Where(i => screenList.GetItemChecked(i))
                    .Select(i => ((ScreenChoice)screenList.Items[i]).Id)
                    .ToHashSet();
                tables["EntityScreens"] = Rows(tables, "EntityScreens")
                    .Where(r => selected.Contains(ToLong(r, "Id"))).Cast<object>().ToList();
                foreach (string name in new[] { "EntityScreenItems", "EntityScreenMaps" })
                    if (tables.ContainsKey(name)) tables[name] = Rows(tables, name)
                        .Where(r => selected.Contains(ToLong(r, "EntityScreenId"))).Cast<object>().ToList();
            }
            return true;
        }

        /// <summary>
        /// Returns the dictionary rows of a table as a new list, so callers can filter it without
        /// touching the stored value. A missing table, a non-enumerable value, or non-dictionary
        /// elements all yield fewer or no rows rather than an error.
        /// </summary>
        private static List<Dictionary<string, object>> Rows(Dictionary<string, object> tables, string name) {
            object raw; if (!tables.TryGetValue(name, out raw)) return new List<Dictionary<string, object>>();
            var rows = raw as IEnumerable;
            return rows == null ? new List<Dictionary<string, object>>() : rows.OfType<Dictionary<string, object>>().ToList();
        }
        /// <summary>
        /// Returns 0 when the key is missing or its text is not a whole number. For example, 42 and
        /// "42" give 42, while 3.5 or null give 0.
        /// </summary>
        private static long ToLong(Dictionary<string, object> row, string key) {
            object value; long result; return row.TryGetValue(key, out value) && long.TryParse(Convert.ToString(value), out result) ? result : 0;
        }
        /// <summary>
        /// Missing keys give an empty string, and a null value also converts to an empty string.
        /// </summary>
        private static string ToStringValue(Dictionary<string, object> row, string key) {
            object value; return row.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
        /// <summary>
        /// Treats an entity type as a customer type when its Name or EntityName contains one of the
        /// patterns, ignoring case. For example, "Customers" matches.
        /// </summary>
        private static bool IsCustomerType(Dictionary<string, object> row) {
            string label = ToStringValue(row, "Name") + " " + ToStringValue(row, "EntityName");
            return System.Text.RegularExpressions.Regex.IsMatch(label, "musteri|müşteri|customer", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Removes customer entities and anything tied to them. Entities whose EntityTypeId is a
        /// customer type are dropped. State values are kept only if they belong to a surviving
        /// entity, and screen items only if they point to a surviving entity or to none. The entity
        /// types themselves stay.
        /// </summary>
        private static void FilterCustomers(Dictionary<string, object> pkg) {
            var tables = pkg.ContainsKey("tables") ? pkg["tables"] as Dictionary<string, object> : null;
            if (tables == null) return;
            var customerTypes = Rows(tables, "EntityTypes").Where(IsCustomerType).Select(r => ToLong(r, "Id")).ToHashSet();
            var entities = Rows(tables, "Entities").Where(r => !customerTypes.Contains(ToLong(r, "EntityTypeId"))).ToList();
            var entityIds = entities.Select(r => ToLong(r, "Id")).ToHashSet();
            // Each table is replaced only when the key exists, so filtering never adds empty
            // tables to the package.
            if (tables.ContainsKey("Entities")) tables["Entities"] = entities.Cast<object>().ToList();
            if (tables.ContainsKey("EntityStateValues")) tables["EntityStateValues"] = Rows(tables, "EntityStateValues").Where(r => entityIds.Contains(ToLong(r, "EntityId"))).Cast<object>().ToList();
            // An EntityId of 0 or less, or a missing EntityId, marks an item not bound to an
            // entity, and such items are kept.
            if (tables.ContainsKey("EntityScreenItems")) tables["EntityScreenItems"] = Rows(tables, "EntityScreenItems").Where(r => ToLong(r, "EntityId") <= 0 || entityIds.Contains(ToLong(r, "EntityId"))).Cast<object>().ToList();
        }

        /// <summary>
        /// Builds the source connection string. It tries the "sunucu" switch with Windows
        /// authentication, then the first settings file on disk that holds a ConnectionString
        /// element, and finally console prompts.
        /// </summary>
        private static string Connection(Dictionary<string, string> opts) {
            string s; if (opts.TryGetValue("sunucu", out s) && !string.IsNullOrWhiteSpace(s)) {
                // Without "veritabani", the database name is asked for, and an empty answer falls
                // back to "master".
                string d; if (!opts.TryGetValue("veritabani", out d) || string.IsNullOrWhiteSpace(d)) d = Ask("SQL Server veritabanı", "master");
                return new SqlConnectionStringBuilder { DataSource = s, InitialCatalog = d, IntegratedSecurity = true, ConnectTimeout = 30 }.ConnectionString;
            }
            string[] configs = {
                @"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt",
                @"C:\ProgramData\AlfaPOS\AlfaPOS5\AlfaSettings.txt"
            };
            foreach (var c in configs) {
                if (!File.Exists(c)) continue;
                // Only the first ConnectionString element in the first settings file found is
                // used. The value is HTML-decoded because the settings file stores it with XML
                // escapes such as "&amp;".
                var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(c), "<ConnectionString>([^<]+)</ConnectionString>");
                if (m.Success) { Console.WriteLine("Veritabanı ayarı bulundu: " + c); return System.Net.WebUtility.HtmlDecode(m.Groups[1].Value); }
            }
            // Both answers are trimmed and put into a Windows-authentication connection string
            // without further checks.
            Console.Write("SambaPOS ayar dosyası bulunamadı. SQL Server adı (ör. .\\SQLEXPRESS): "); string src = Console.ReadLine().Trim();
            Console.Write("Veritabanı adı (ör. SambaPOS5): "); string db = Console.ReadLine().Trim();
            return "Data Source=" + src + ";Initial Catalog=" + db + ";Integrated Security=True";
        }

        /// <summary>
        /// Loads a previously exported package and only checks that it has a "tables" object.
        /// Individual tables and rows are not validated here.
        /// </summary>
        private static Dictionary<string, object> ReadJson(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Aktarım JSON dosyası bulunamadı.", path);
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            var package = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            if (package == null || !package.ContainsKey("tables") || !(package["tables"] is Dictionary<string, object>))
                throw new InvalidDataException("JSON dosyasında geçerli bir SambaPOS aktarım paketi bulunamadı.");
            return package;
        }

        /// <summary>
        /// Restores a .bak file, or the single .bak found inside a .zip, as a temporary uniquely
        /// named database on the server from the connection string. It reads that database with
        /// Read and then drops it. The finally block removes the database and every file this
        /// method created, even when the restore or the read fails.
        /// </summary>
        private static Dictionary<string, object> ReadBackup(string sourceConnection, string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("SambaPOS yedek dosyası bulunamadı.", path);
            string extension = Path.GetExtension(path), extractedDirectory = null, extractedFile = null;
            if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase)) {
                using (var zip = ZipFile.OpenRead(path)) {
                    // Entries are matched by file-name extension, so a .bak inside a folder in the
                    // archive counts too. Zero or several matches are rejected.
                    var entries = zip.Entries.Where(e => string.Equals(Path.GetExtension(e.Name), ".bak", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (entries.Count != 1) throw new InvalidDataException("ZIP yedeğinde tam olarak bir .bak dosyası bulunmalıdır.");
                    extractedDirectory = Path.Combine(Path.GetTempPath(), "MimeroPOSImport-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(extractedDirectory);
                    extractedFile = Path.Combine(extractedDirectory, Path.GetFileName(entries[0].Name));
                    // CreateNew inside a fresh GUID-named folder means an existing file is never
                    // overwritten.
                    using (var source = entries[0].Open()) using (var target = new FileStream(extractedFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(target);
                }
                path = extractedFile;
            } else if (!string.Equals(extension, ".bak", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Yalnızca SQL Server .bak, SambaPOS .zip veya aktarım .json dosyaları desteklenir.");
            }
            var backupBuilder = new SqlConnectionStringBuilder(sourceConnection);
            // Restore commands run against master, because the target database does not exist yet.
            backupBuilder.InitialCatalog = "master";
            backupBuilder.Encrypt = false;
            backupBuilder.TrustServerCertificate = true;
            string restored = "MimeroPOSImport_" + Guid.NewGuid().ToString("N"), backupFile = null; string[] paths = new string[0];
            try {
                using (var conn = new SqlConnection(backupBuilder.ConnectionString)) {
                    conn.Open();
                    int sqlVersion; string sqlServerDirectory;
                    // Reads the server's major version from ProductVersion and the folder of
                    // master's primary data file. PARSENAME with 4 takes the first of four
                    // dot-separated parts, so "15.0.2000.5" gives 15.
                    using (var info = new SqlCommand("SELECT CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int), physical_name FROM sys.master_files WHERE database_id=1 AND file_id=1", conn))
                    using (var r = info.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("SQL Server sürümü veya geçici dosya konumu belirlenemedi."); sqlVersion = r.GetInt32(0); sqlServerDirectory = Path.GetDirectoryName(r.GetString(1)); }
                    // The backup is copied into the server's own data folder, so the RESTORE path
                    // is local to the server machine. Copy fails rather than overwriting an
                    // existing file.
                    backupFile = Path.Combine(sqlServerDirectory, restored + ".bak");
                    File.Copy(path, backupFile, false);
                    int backupVersion = 0, filePosition = 0; DateTime finished = DateTime.MinValue;
                    using (var header = new SqlCommand("RESTORE HEADERONLY FROM DISK=@p", conn)) {
                        header.Parameters.AddWithValue("@p", backupFile);
                        // Of all backup sets in the file, only full database backups (BackupType
                        // 1) are considered. The one with the latest finish date wins, and its
                        // Position selects it in the later RESTORE commands.
                        using (var r = header.ExecuteReader()) while (r.Read()) {
                            if (Convert.ToInt32(r["BackupType"]) != 1) continue;
                            var f = Convert.ToDateTime(r["BackupFinishDate"], System.Globalization.CultureInfo.InvariantCulture);
                            if (f > finished) { finished = f; backupVersion = Convert.ToInt32(r["SoftwareVersionMajor"]); filePosition = Convert.ToInt32(r["Position"]); }
                        }
                    }
                    // Position stays 0 when no full backup set was found.
                    if (filePosition == 0) throw new InvalidDataException("SQL yedeğinde geri yüklenebilir tam veritabanı yedeği bulunamadı.");
                    // A backup made by a newer server major version than this server's is refused
                    // before any restore is attempted.
                    if (backupVersion > sqlVersion) throw new InvalidDataException("Bu SambaPOS yedeği SQL Server " + backupVersion + " biçiminde; bu bilgisayardaki SQL Server " + sqlVersion + " daha eski. Yedeği SQL Server " + backupVersion + " veya daha yeni bir sunucuda aktarın. Kaynak yedeğe ve mevcut SambaPOS veritabanına dokunulmadı.");
                    var files = new List<KeyValuePair<string, string>>();
                    // Only data (D) and log (L) files are relocated. Other file types listed by
                    // the backup are ignored.
                    using (var list = new SqlCommand("RESTORE FILELISTONLY FROM DISK=@p WITH FILE=" + filePosition.ToString(System.Globalization.CultureInfo.InvariantCulture), conn)) { list.Parameters.AddWithValue("@p", backupFile); using (var r = list.ExecuteReader()) while (r.Read()) { string logical = Convert.ToString(r["LogicalName"]), type = Convert.ToString(r["Type"]); if (type == "D" || type == "L") files.Add(new KeyValuePair<string, string>(logical, type)); } }
                    if (files.Count == 0) throw new InvalidDataException("SQL yedeğinde veritabanı dosyası bulunamadı.");
                    var moves = new List<string>();
                    for (int i = 0; i < files.Count; i++) {
                        // Each file is moved to a GUID-based name in the same folder: the first
                        // file gets .mdf, other data files get .ndf, and logs get .ldf. For
                        // example, a data file and a log file become _0.mdf and _1.ldf. Single
                        // quotes are doubled for the T-SQL string literals.
                        string target = Path.Combine(sqlServerDirectory, restored + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + (files[i].Value == "L" ? ".ldf" : (i == 0 ? ".mdf" : ".ndf")));
                        // Target paths are recorded before the restore runs, so cleanup can delete
                        // them even when RESTORE fails halfway.
                        paths = paths.Concat(new[] { target }).ToArray();
                        moves.Add("MOVE N'" + files[i].Key.Replace("'", "''") + "' TO N'" + target.Replace("'", "''") + "'");
                    }
                    // The five-minute timeout allows for large restores. RECOVERY leaves the
                    // database online for reading.
                    using (var restore = new SqlCommand("RESTORE DATABASE [" + restored + "] FROM DISK=@p WITH FILE=" + filePosition.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + string.Join(", ", moves) + ", RECOVERY", conn)) { restore.CommandTimeout = 300; restore.Parameters.AddWithValue("@p", backupFile); restore.ExecuteNonQuery(); }
                }
                backupBuilder.InitialCatalog = restored;
                // The returned package is complete before the finally block drops the database.
                return Read(backupBuilder.ConnectionString);
            } finally {
                if (backupFile != null || paths.Length > 0) {
                    backupBuilder.InitialCatalog = "master";
                    // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects any sessions still attached,
                    // so DROP DATABASE can succeed. The IF DB_ID check makes this a no-op when the
                    // restore never created the database.
                    using (var conn = new SqlConnection(backupBuilder.ConnectionString)) { conn.Open(); using (var drop = new SqlCommand("IF DB_ID(N'" + restored + "') IS NOT NULL BEGIN ALTER DATABASE [" + restored + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [" + restored + "]; END", conn)) drop.ExecuteNonQuery(); }
                }
                // Deletes the relocated database files, the copied backup, and the extracted .bak.
                // Files already removed by the drop are skipped by the Exists check.
                foreach (string file in paths.Concat(backupFile == null ? new string[0] : new[] { backupFile }).Concat(extractedFile == null ? new string[0] : new[] { extractedFile })) if (File.Exists(file)) File.Delete(file);
                // The temporary folder is removed only when it is empty.
                if (extractedDirectory != null && Directory.Exists(extractedDirectory) && !Directory.EnumerateFileSystemEntries(extractedDirectory).Any()) Directory.Delete(extractedDirectory);
            }
        }

        /// <summary>
        /// Copies every chosen dbo table into lists of column-to-value dictionaries. It prints a
        /// per-table row count and wraps the result in the package dictionary that the rest of Main
        /// works on.
        /// </summary>
        private static Dictionary<string, object> Read(string cs) {
            var tables = new Dictionary<string, object>(); int total = 0;
            using (var conn = new SqlConnection(cs)) {
                conn.Open();
                var exists = new List<string>();
                using (var c = new SqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_SCHEMA='dbo' ORDER BY TABLE_NAME", conn))
                using (var r = c.ExecuteReader()) while (r.Read()) exists.Add(r.GetString(0));
                // Source order is the fixed Tables list first, then discovered tables in
                // alphabetical order. Discovered names are skipped when they are sensitive, start
                // with "__", or contain password, secret, credential, license or token. Duplicates
                // are removed case-insensitively, and only tables that exist are kept.
                var sources = Tables.Concat(exists.Where(t => !SensitiveTables.Contains(t) && !t.StartsWith("__", StringComparison.Ordinal) && !System.Text.RegularExpressions.Regex.IsMatch(t, "password|secret|credential|license|token", System.Text.RegularExpressions.RegexOptions.IgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).Where(t => exists.Contains(t, StringComparer.OrdinalIgnoreCase) && !SensitiveTables.Contains(t)).ToList();
                foreach (string name in sources) {
                    var rows = new List<object>();
                    string[] skip; SkipCols.TryGetValue(name, out skip);
                    // Closing brackets in the name are doubled so it stays a single bracketed
                    // identifier.
                    using (var cmd = new SqlCommand("SELECT * FROM [" + name.Replace("]", "]]") + "]", conn))
                    using (var rd = cmd.ExecuteReader()) {
                        while (rd.Read()) {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < rd.FieldCount; i++) {
                                // Sensitive columns are left out of every table, and the SkipCols
                                // entries only out of their own table.
                                string col = rd.GetName(i); if (IsSensitiveColumn(col) || (skip != null && skip.Contains(col))) continue;
                                object v = rd.IsDBNull(i) ? null : rd.GetValue(i);
                                // Values are turned into JSON-friendly forms. A DateTime becomes
                                // local text without fraction or offset, a decimal becomes a
                                // double (12.50 gives 12.5), bytes become Base64, and a Guid
                                // becomes its string form.
                                if (v is DateTime) { var t = (DateTime)v; v = t.ToString("yyyy-MM-ddTHH:mm:ss"); }
                                else if (v is decimal) v = (double)(decimal)v;
                                else if (v is byte[]) v = Convert.ToBase64String((byte[])v);
                                else if (v is Guid) v = v.ToString();
                                row[col] = v;
                            }
                            rows.Add(row);
                        }
                    }
                    // A table with no rows is still included as an empty list.
                    tables[name] = rows; total += rows.Count;
                    Console.WriteLine("  " + name.PadRight(42) + rows.Count);
                }
                Console.WriteLine("Toplam " + total + " tablo satırı okundu. Parola, lisans anahtarı ve oturum belirteci alanları dışarıda bırakıldı.");
            }
            // selectedTables starts as every table read. sourceKey is computed here, before any
            // user filtering, so it covers the full read.
            return new Dictionary<string, object> {
                { "format", "ensaripos-samba-v1" }, { "source", "SambaPOS 5" },
                { "exportedAt", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") }, { "machine", Environment.MachineName },
                { "includeCustomers", false }, { "selectedTables", tables.Keys.Cast<object>().ToList() },
                { "tables", tables }, { "sourceKey", SourceKey(tables) }
            };
        }

        /// <summary>
        /// Hashes the serialized tables with SHA-256 and returns 64 lowercase hex characters. Any
        /// change in a value, or in table or row order, changes the result.
        /// </summary>
        private static string SourceKey(object tables) {
            byte[] value = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 }.Serialize(tables));
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(value).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// A column is sensitive when it is in SensitiveColumns or when its name contains any
        /// pattern anywhere, ignoring case. For example, "Api_Key", "UserTokenCount" and
        /// "LicenseKeyHash" are all excluded.
        /// </summary>
        private static bool IsSensitiveColumn(string name) {
            return SensitiveColumns.Contains(name) || System.Text.RegularExpressions.Regex.IsMatch(name, "password|secret|token|api.?key|credential|license.?key|private.?key|connection.?string", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A blank answer returns the default, and any other answer is trimmed.
        /// </summary>
        private static string Ask(string q, string def) { Console.Write(q + (def.Length > 0 ? " [" + def + "]" : "") + ": "); string v = Console.ReadLine(); return string.IsNullOrWhiteSpace(v) ? def : v.Trim(); }

        // PIN sessizce okunur — parola ekranda görünmez.
        private static string AskHidden(string q) {
            // Keys are read without echo and each is shown as '*'. Backspace removes the last
            // character and its asterisk with "\b \b", and Enter ends input.
            Console.Write(q + ": ");
            var sb = new System.Text.StringBuilder();
            while (true) {
                var k = Console.ReadKey(true);
                if (k.Key == ConsoleKey.Enter) break;
                if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) { sb.Length--; Console.Write("\b \b"); } continue; }
                sb.Append(k.KeyChar); Console.Write("*");
            }
            Console.WriteLine();
            return sb.ToString();
        }

        /// <summary>
        /// Logs in, then uploads the package for a full replace. The server address comes from
        /// "adres" or a prompt, the tenant from "isletme" or empty, and the PIN from the EPOS_PIN
        /// environment variable or a hidden prompt.
        /// </summary>
        private static void Send(Dictionary<string, string> opts, string json) {
            Console.WriteLine();
            string url; if (!opts.TryGetValue("adres", out url)) url = Ask("MimeroPOS adresi", "http://127.0.0.1:8795");
            url = url.TrimEnd('/');
            string tenant; if (!opts.TryGetValue("isletme", out tenant)) tenant = "";
            string pin = Environment.GetEnvironmentVariable("EPOS_PIN");
            if (string.IsNullOrEmpty(pin)) pin = AskHidden("Yönetici PIN");

            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            string loginBody = ser.Serialize(new Dictionary<string, object> { { "tenant", tenant }, { "pin", pin } });
            // Login sends no token. A response without "token" raises an exception that Main
            // reports.
            string loginResp = Post(url + "/api/login", loginBody, null);
            var login = ser.Deserialize<Dictionary<string, object>>(loginResp);
            string token = Convert.ToString(login["token"]);
            Console.WriteLine("Giriş tamam: " + Convert.ToString(login["tenantName"]) + ". Seçilen veriler gönderiliyor (" + (json.Length / 1024) + " KB)…");
            // The already serialized package is spliced into the body as is, so it is not
            // serialized a second time.
            string impResp = Post(url + "/api/admin/import", "{\"mode\":\"replace\",\"package\":" + json + "}", token);
            var imp = ser.Deserialize<Dictionary<string, object>>(impResp);
            Console.WriteLine("\nAKTARILDI:");
            // Prints each summary entry the server returns. A missing or non-object summary prints
            // nothing.
            var summary = imp.ContainsKey("summary") ? imp["summary"] as Dictionary<string, object> : null;
            if (summary != null) foreach (var kv in summary) Console.WriteLine("  " + kv.Key.PadRight(28) + kv.Value);
            if (!opts.ContainsKey("sessiz")) { Console.WriteLine("\nKapatmak için Enter"); Console.ReadLine(); }
        }

        /// <summary>
        /// Sends a JSON POST, with a bearer token when one is given, and returns the response body
        /// as text. Both timeouts are 300000 ms, which is five minutes.
        /// </summary>
        private static string Post(string url, string body, string token) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 300000; req.ReadWriteTimeout = 300000;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            // ContentLength is the UTF-8 byte count, which differs from the character count for
            // Turkish letters.
            byte[] data = Encoding.UTF8.GetBytes(body); req.ContentLength = data.Length;
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            try { using (var resp = (HttpWebResponse)req.GetResponse()) using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd(); }
            catch (WebException ex) {
                // No HTTP response means a network failure. That case is reported as being unable
                // to reach the server.
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) throw new Exception("MimeroPOS'a ulaşılamadı: " + ex.Message);
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    string txt = r.ReadToEnd();
                    // For an HTTP error, the message is the server's "error" string field,
                    // unescaped, when present. For example, {"error":"Yetkisiz"} gives "Yetkisiz".
                    // Otherwise the message is "HTTP" plus the status code, such as "HTTP 401".
                    var m = System.Text.RegularExpressions.Regex.Match(txt, "\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    throw new Exception(m.Success ? System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value) : "HTTP " + (int)resp.StatusCode);
                }
            }
        }
    }
}
