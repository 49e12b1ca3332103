/*
 * Moves a tenant's configuration between an uploaded JSON package and the tenant database, and for
 * SambaPOS packages it can also move sales history. Import validates the package, refuses while
 * tickets are open, and writes an encrypted pre-import snapshot of the configuration tables. It
 * then hands the tables to ImportOwn for "ensaripos-v1" or to ImportSamba for
 * "ensaripos-samba-v1", and each of these runs inside one T.Tx call. ImportSamba maps SambaPOS
 * entity type, entity and screen ids to local ids and passes those maps to ImportHistory and
 * CreateNativeScreens. Each history batch is recorded under a source key together with its backup
 * id, so RestorePreImportBackup can remove exactly that history before reloading the newest
 * snapshot.
 */
using System; using System.Collections.Generic; using System.Data; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Security.Cryptography; using System.Text.RegularExpressions; using Alfa;
namespace WebPos
{
/// <summary>
/// All members are static and keep no state between calls; the tenant and the user come in through
/// the TenantDb and Session arguments.
/// </summary>
public static class Aktarma {
 /// <summary>
 /// These tables are captured by CreatePreImportBackup, then checked and reloaded by
 /// RestorePreImportBackup. The restore deletes them in reverse of this order and inserts them in
 /// this order, so reordering the list changes both sequences.
 /// </summary>
 static readonly string[] BackupTables=new[]{"settings","roles","users","ticket_types","departments","menu_items","portions","portion_prices","screen_menus","sm_categories","sm_items","tag_groups","tags","tag_maps","ticket_tag_groups","entity_types","entities","entity_screens","screen_entities","calc_types","calc_selectors","payment_types","states","entity_states","samba_cfg"};
 /// <summary>
 /// Export writes these tables and ImportOwn replaces them, both in this order. ImportOwn touches
 /// only the tables that are present in the package.
 /// </summary>
 static readonly string[] Own=new[]{"settings","roles","users","ticket_types","departments","menu_items","portions","portion_prices","screen_menus","sm_categories","sm_items","tag_groups","tags","tag_maps","ticket_tag_groups","entity_types","entities","entity_screens","screen_entities","calc_types","calc_selectors","payment_types","states","entity_states","samba_cfg"};
 /// <summary>
 /// The same bytes are passed as extra entropy to both ProtectedData.Protect and Unprotect.
 /// Changing the value makes every existing backup file impossible to decrypt.
 /// </summary>
 static readonly byte[] BackupEntropy=Encoding.UTF8.GetBytes("MimeroPOS-import-backup-v1");
 /// <summary>
 /// Reads a value as an integer. Null or unparsable text gives 0 and a bool gives 1 or 0. Any
 /// number is parsed with the invariant culture as a double and cast, which truncates toward zero,
 /// so "3.9" becomes 3 and "-2.5" becomes -2.
 /// </summary>
 static long L(object o){ if(o==null)return 0;if(o is bool)return (bool)o?1:0; double v;return double.TryParse(Convert.ToString(o,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?(long)v:0;}
 /// <summary>
 /// Parses the same way as L but keeps the fraction. NumberStyles.Float accepts exponents, so "1e3"
 /// gives 1000. It allows no thousands separators, so "2,5" fails to parse and gives 0.
 /// </summary>
 static double D(object o){ if(o==null)return 0;if(o is bool)return (bool)o?1:0; double v;return double.TryParse(Convert.ToString(o,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:0;}
 /// <summary>
 /// Null becomes "", so callers can test Length without checking for null first.
 /// </summary>
 static string S(object o){return o==null?"":Convert.ToString(o,CultureInfo.InvariantCulture);}
 /// <summary>
 /// A real bool passes through unchanged. Any other value is true only when L reads a nonzero
 /// number, so null and "0" are false and "2" is true. The text "true" parses to 0 and is therefore
 /// false.
 /// </summary>
 static bool B(object o){return o is bool?(bool)o:L(o)!=0;}
 /// <summary>
 /// Turns a color into a CSS-usable string or "". Eight hex digits are read as alpha then RGB:
 /// alpha 00 gives "", otherwise the alpha is dropped, so "#FF336699" becomes "#336699". Six hex
 /// digits are kept as they are. A word of 3 to 20 letters is lowercased, so "Red" becomes "red".
 /// Anything else, including null, gives "".
 /// </summary>
 public static string Color(object o){string h=S(o).Trim();
  if(Regex.IsMatch(h,@"^#[0-9A-Fa-f]{8}$"))return h.Substring(1,2)=="00"?"":"#"+h.Substring(3);
  if(Regex.IsMatch(h,@"^#[0-9A-Fa-f]{6}$"))return h;
  if(Regex.IsMatch(h,@"^[A-Za-z]{3,20}$"))return h.ToLowerInvariant();
  return "";}
 /// <summary>
 /// Creates the import bookkeeping and configuration tables if they are missing, calls
 /// Yazici.EnsureSchema, and then adds newer columns. samba_imported_tickets and
 /// samba_imported_periods are unique on source id and on target id within a source_key.
 /// DeleteImportedHistory relies on these two tables to find the rows of one batch.
 /// </summary>
 public static void EnsureSchema(TenantDb t){ t.Db.Exec(@"
CREATE TABLE IF NOT EXISTS samba_cfg(tbl TEXT NOT NULL, id INTEGER NOT NULL, data TEXT, PRIMARY KEY(tbl,id));
CREATE TABLE IF NOT EXISTS samba_import_batches(source_key TEXT PRIMARY KEY, backup_id TEXT DEFAULT '', source TEXT, imported_at TEXT, ticket_count INTEGER DEFAULT 0, order_count INTEGER DEFAULT 0, payment_count INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS samba_imported_tickets(source_key TEXT NOT NULL, source_id INTEGER NOT NULL, target_id INTEGER NOT NULL, PRIMARY KEY(source_key,source_id), UNIQUE(source_key,target_id));
CREATE TABLE IF NOT EXISTS samba_imported_periods(source_key TEXT NOT NULL, source_id INTEGER NOT NULL, target_id INTEGER NOT NULL, PRIMARY KEY(source_key,source_id), UNIQUE(source_key,target_id));
CREATE TABLE IF NOT EXISTS portion_prices(portion_id INTEGER NOT NULL, price_tag TEXT NOT NULL, price REAL, PRIMARY KEY(portion_id, price_tag));
CREATE TABLE IF NOT EXISTS states(id INTEGER PRIMARY KEY, group_name TEXT, name TEXT, state_type INTEGER, color TEXT);
CREATE TABLE IF NOT EXISTS entity_states(entity_id INTEGER NOT NULL, state_name TEXT NOT NULL, state TEXT, PRIMARY KEY(entity_id, state_name));
CREATE TABLE IF NOT EXISTS print_queue(id INTEGER PRIMARY KEY, date TEXT, job TEXT, ticket_id INTEGER, ticket_json TEXT, status TEXT, user TEXT, printed_at TEXT, agent TEXT);
CREATE TABLE IF NOT EXISTS tasks(id INTEGER PRIMARY KEY, type TEXT NOT NULL, identifier TEXT, name TEXT, content TEXT, state TEXT, custom TEXT, start_date TEXT, end_date TEXT, completed INTEGER DEFAULT 0, created_at TEXT, user TEXT);
CREATE INDEX IF NOT EXISTS ix_tasks_type ON tasks(type, id);");Yazici.EnsureSchema(t);
 // Each ALTER runs in its own try, so an error, such as SQLite refusing a column that already
 // exists, is swallowed and the remaining columns are still attempted.
 try{t.Db.Exec("ALTER TABLE departments ADD COLUMN price_tag TEXT DEFAULT ''");}catch{}
 try{t.Db.Exec("ALTER TABLE departments ADD COLUMN screen_menu_id INTEGER DEFAULT 0");}catch{}
 try{t.Db.Exec("ALTER TABLE tag_groups ADD COLUMN hidden INTEGER DEFAULT 0");}catch{}
 try{t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN departments TEXT DEFAULT ''");}catch{}
 try{t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN state_filter TEXT DEFAULT ''");}catch{}
 try{t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN layout TEXT DEFAULT ''");}catch{}
 try{t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN bg TEXT DEFAULT ''");}catch{}
 // backup_id ties a history batch to the snapshot taken before it, and RestorePreImportBackup
 // finds batches by this column.
 try{t.Db.Exec("ALTER TABLE samba_import_batches ADD COLUMN backup_id TEXT DEFAULT ''");}catch{}}
 static List<Dictionary<string,object>> Rows(Dictionary<string,object> tables,string name){return J.LL(J.Get(tables,name)).Select(J.DD).ToList();}

 /// <summary>
 /// Accepts either a wrapper or a bare package. A non-empty "package" object wins; otherwise the
 /// body itself is used. A null body gives an empty dictionary, which Import rejects as an empty
 /// package.
 /// </summary>
 static Dictionary<string,object> NormalizePackage(Dictionary<string,object> body){
  if(body==null)return new Dictionary<string,object>();
  var package=J.D(J.Get(body,"package"));
  if(package!=null&&package.Count>0)return package;
  var direct=J.D(body);
  return direct==null?new Dictionary<string,object>():direct;
 }
 /// <summary>
 /// Snapshots are kept under the data directory, in one folder per tenant code.
 /// </summary>
 static string BackupDirectory(TenantDb t)=>Path.Combine(Tenants.DataDir,"import-backups",t.Code);
 /// <summary>
 /// Lists snapshot files newest first by last write time, and a missing folder gives an empty
 /// array. Only the .bin pattern matches, so a leftover ".bin.tmp" file from an interrupted write
 /// is never listed or restored.
 /// </summary>
 static string[] BackupFiles(TenantDb t){
  var dir=BackupDirectory(t);
  if(!Directory.Exists(dir))return new string[0];
  return Directory.GetFiles(dir,"pre-import-*.bin").OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
 }
 /// <summary>
 /// Reads every table in BackupTables inside one T.Tx call. It wraps the rows with the format,
 /// tenant code, backup id and creation time, and encrypts them with DPAPI in LocalMachine scope,
 /// so only the same machine can decrypt the file. The id is the local time to the millisecond; it
 /// is returned and later stored with the history batch.
 /// </summary>
 static string CreatePreImportBackup(TenantDb t){
  var tables=new Dictionary<string,object>();
  // ORDER BY 1 sorts each table by its first column, so rows are saved and later reinserted in a
  // fixed order.
  t.Tx<int>(()=>{foreach(var name in BackupTables)tables[name]=t.All("SELECT * FROM "+name+" ORDER BY 1").Cast<object>().ToList();return 0;});
  var id=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture);
  var package=J.Obj("format","ensaripos-pre-import-v1","tenant",t.Code,"backupId",id,"createdAt",DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture),"tables",tables);
  var dir=BackupDirectory(t);Directory.CreateDirectory(dir);
  var path=Path.Combine(dir,"pre-import-"+id+".bin");
  // The file is written under a .tmp name and then moved, so a file matching pre-import-*.bin is
  // only ever complete. File.Move throws if a file with the target name already exists.
  var tempPath=path+".tmp";
  var encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(J.Str(package)),BackupEntropy,DataProtectionScope.LocalMachine);
  File.WriteAllBytes(tempPath,encrypted);
  File.Move(tempPath,path);
  return id;
 }
 /// <summary>
 /// A null selection counts as every table being selected.
 /// </summary>
 static bool TableSelected(HashSet<string> selected,string name)=>selected==null||selected.Contains(name);
 /// <summary>
 /// Returns a 64-character lowercase hex SHA-256 of the serialized tables. Import computes it after
 /// FilterCustomerEntities, so the same file imported with and without customers gets two different
 /// keys.
 /// </summary>
 static string SourceKey(Dictionary<string,object> tables){
  var bytes=Encoding.UTF8.GetBytes(J.Str(tables));
  using(var hash=SHA256.Create())return string.Concat(hash.ComputeHash(bytes).Select(b=>b.ToString("x2",CultureInfo.InvariantCulture)));
 }
 /// <summary>
 /// Matches customer types on Name plus EntityName, ignoring case and accepting both Turkish
 /// spellings and "customer". The Dictionary indexer is used, so a row that lacks either key
 /// throws.
 /// </summary>
 static bool IsCustomerType(Dictionary<string,object> row)=>Regex.IsMatch(S(row["Name"])+" "+S(row["EntityName"]),"musteri|müşteri|customer",RegexOptions.IgnoreCase);
 /// <summary>
 /// Removes customer data from a SambaPOS package in place, in this order: entities of customer
 /// types, their state values and screen items, then customer-type screens together with their
 /// items and maps. A table is rewritten only if its key already exists, so absent tables stay
 /// absent. Screen items with EntityId 0 or below survive the entity pass but are still removed
 /// when their screen belongs to a customer type.
 /// </summary>
 static void FilterCustomerEntities(Dictionary<string,object> tables){
  var customerTypes=new HashSet<long>(Rows(tables,"EntityTypes").Where(IsCustomerType).Select(r=>L(r["Id"])));
  var entities=Rows(tables,"Entities").Where(r=>!customerTypes.Contains(L(r["EntityTypeId"]))).ToList();
  var entityIds=new HashSet<long>(entities.Select(r=>L(r["Id"])));
  if(tables.ContainsKey("Entities"))tables["Entities"]=entities.Cast<object>().ToList();
  if(tables.ContainsKey("EntityStateValues"))tables["EntityStateValues"]=Rows(tables,"EntityStateValues").Where(r=>entityIds.Contains(L(r["EntityId"]))).Cast<object>().ToList();
  if(tables.ContainsKey("EntityScreenItems"))tables["EntityScreenItems"]=Rows(tables,"EntityScreenItems").Where(r=>L(r["EntityId"])<=0||entityIds.Contains(L(r["EntityId"]))).Cast<object>().ToList();
  var customerScreens=new HashSet<long>(Rows(tables,"EntityScreens").Where(r=>customerTypes.Contains(L(r["EntityTypeId"]))).Select(r=>L(r["Id"])));
  if(tables.ContainsKey("EntityScreens"))tables["EntityScreens"]=Rows(tables,"EntityScreens").Where(r=>!customerScreens.Contains(L(r["Id"]))).Cast<object>().ToList();
  foreach(var name in new[]{"EntityScreenItems","EntityScreenMaps"})if(tables.ContainsKey(name))tables[name]=Rows(tables,name).Where(r=>!customerScreens.Contains(L(r["EntityScreenId"]))).Cast<object>().ToList();
 }
 /// <summary>
 /// Reports only the newest snapshot. createdAt comes from the file's local last write time, not
 /// from the createdAt stored inside the encrypted package.
 /// </summary>
 public static Dictionary<string,object> ImportBackupInfo(Session s){
  s.Need("manage","içe aktarma yedeği");
  var latest=BackupFiles(s.T).FirstOrDefault();
  if(latest==null)return J.Obj("available",false);
  var info=new FileInfo(latest);
  return J.Obj("available",true,"createdAt",info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),"size",info.Length);
 }
 /// <summary>
 /// Restores the newest snapshot for the session's tenant. The file must decrypt on this machine,
 /// carry the expected format and this tenant's code, and list every table in BackupTables. Any
 /// failed check throws before the database is touched.
 /// </summary>
 public static Dictionary<string,object> RestorePreImportBackup(Session s){
  s.Need("manage","içe aktarma yedeğini geri yükleme");
  var t=s.T;
  var files=BackupFiles(t);
  if(files.Length==0)throw new PosError(404,"Bu işletme için içe aktarma öncesi yedek bulunamadı.");
  var encrypted=File.ReadAllBytes(files[0]);
  var raw=Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted,BackupEntropy,DataProtectionScope.LocalMachine));
  var package=J.D(J.Parse(raw));
  if(package==null||J.S(package,"format")!="ensaripos-pre-import-v1"||J.S(package,"tenant")!=t.Code)throw new PosError(400,"Yedek dosyası bozuk veya başka bir işletmeye ait.");
  var tables=J.D(J.Get(package,"tables"));
  // Every table in BackupTables must be present as a key, even when its list is empty.
  if(tables==null||BackupTables.Any(n=>!tables.ContainsKey(n)))throw new PosError(400,"Yedek dosyasında gerekli tablolar eksik.");
  var backupId=J.S(package,"backupId");
  // Finds the history batch that belongs to this snapshot. When the package has a backup id, the
  // batch is looked up by that id; otherwise the latest batch imported at or after the snapshot's
  // createdAt is used, compared as text. If no batch is found, sourceKey stays empty and no
  // imported history is removed.
  var batch=backupId.Length>0?t.Get("SELECT source_key FROM samba_import_batches WHERE backup_id=? ORDER BY imported_at DESC LIMIT 1",backupId):t.Get("SELECT source_key FROM samba_import_batches WHERE imported_at>=? ORDER BY imported_at DESC LIMIT 1",J.S(package,"createdAt"));
  var sourceKey=batch==null?"":S(batch["source_key"]);
  t.Tx<int>(()=>{
   if(sourceKey.Length>0){
    // Open tickets that are not in this batch's ticket map block the restore with 409. Open
    // tickets that came in with the import are deleted with the batch by DeleteImportedHistory,
    // which runs first in the same transaction.
    var newOpen=t.Get("SELECT COUNT(*) AS n FROM tickets t WHERE t.is_closed=0 AND NOT EXISTS (SELECT 1 FROM samba_imported_tickets i WHERE i.target_id=t.id AND i.source_key=?)",sourceKey);
    if(L(newOpen["n"])>0)throw new PosError(409,"İçe aktarımdan sonra yeni açık adisyonlar açılmış. Önce bunları kapatın; içe aktarılan açık adisyonlar güvenli biçimde geri alınacak.");
    DeleteImportedHistory(t,sourceKey);
   }else{
    // When no batch is found, any open ticket blocks the restore.
    var openLeft=t.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0");
    if(L(openLeft["n"])>0)throw new PosError(409,"Açık adisyonlar var. Yedeği geri yüklemeden önce kapatın.");
   }
   // Tables are emptied in reverse list order and refilled in list order, so for example sm_items
   // is deleted before sm_categories and screen_menus are inserted before sm_categories.
   foreach(var name in BackupTables.Reverse())t.Run("DELETE FROM "+name);
   foreach(var name in BackupTables){
    var rows=J.LL(J.Get(tables,name));
    foreach(var item in rows){
     var row=J.D(item);if(row==null)throw new PosError(400,"Yedek tablosu bozuk: "+name);
     // Only keys made of lowercase letters and underscores become column names, because they are
     // concatenated into the SQL; the values are bound as parameters. A row with no such key is
     // skipped.
     var cols=row.Keys.Where(k=>Regex.IsMatch(k,"^[a-z_]+$")).ToList();if(cols.Count==0)continue;
     t.Run("INSERT INTO "+name+"("+string.Join(",",cols)+") VALUES("+string.Join(",",cols.Select(_=>"?"))+")",cols.Select(c=>row[c]).ToArray());
    }
   }
   return 0;
  });
  // These calls run only after the transaction has returned: Kural.Invalidate for the tenant, an
  // audit entry with the snapshot time, and a Hub "config" publish for table "*".
  Kural.Invalidate(t.Code);Adisyon.Audit(t,s,"İçe aktarma yedeği geri yüklendi",J.S(package,"createdAt"));Hub.Publish(t.Code,"config",J.Obj("table","*"));
  return J.Obj("ok",true,"createdAt",J.S(package,"createdAt"));
 }
 /// <summary>
 /// Checks a package before anything is written. "ensaripos-v1" requires six core tables.
 /// "ensaripos-samba-v1" requires only the tables behind each selected group; selecting Tickets,
 /// for example, demands Tickets, Orders, Payments, Calculations, TicketEntities and WorkPeriods.
 /// The method returns the tables dictionary that Import then filters and imports.
 /// </summary>
 static Dictionary<string,object> ValidateAndGetTables(Dictionary<string,object> pkg,string fmt,List<string> selected){
  var tables=J.DD(J.Get(pkg,"tables"));
  if(tables==null||tables.Count==0)throw new PosError(400,"İçe aktarılacak tablo listesi boş veya eksik.");
  var required=fmt=="ensaripos-v1"?new[]{"settings","roles","users","ticket_types","departments","menu_items"}:new string[0];
  if(fmt=="ensaripos-samba-v1"){
   var selectedLookup=new HashSet<string>(selected,StringComparer.OrdinalIgnoreCase);
   var sambaRequired=new List<string>();
   if(selectedLookup.Contains("MenuItems"))sambaRequired.Add("MenuItems");
   if(selectedLookup.Contains("EntityTypes"))sambaRequired.AddRange(new[]{"EntityTypes","Entities"});
   if(selectedLookup.Contains("Departments"))sambaRequired.AddRange(new[]{"Departments","TicketTypes"});
   if(selectedLookup.Contains("Users"))sambaRequired.AddRange(new[]{"Users","UserRoles"});
   if(selectedLookup.Contains("PaymentTypes"))sambaRequired.Add("PaymentTypes");
   if(selectedLookup.Contains("CalculationTypes"))sambaRequired.Add("CalculationTypes");
   if(selectedLookup.Contains("OrderTagGroups"))sambaRequired.Add("OrderTagGroups");
   if(selectedLookup.Contains("Tickets"))sambaRequired.AddRange(new[]{"Tickets","Orders","Payments","Calculations","TicketEntities","WorkPeriods"});
   required=sambaRequired.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  }
  var missing=required.Where(n=>!tables.ContainsKey(n)).ToList();
  if(missing.Count>0)throw new PosError(400,"Aktarım paketi eksik tablolar içeriyor: "+string.Join(", ",missing));
  if(fmt=="ensaripos-samba-v1"){
   // Selecting Departments with an empty Departments table, or TicketTypes with an empty
   // TicketTypes table, throws. Import's default selection contains both, so a Samba package
   // without departments is refused even when the caller selected nothing.
   if(selected.Any(x=>string.Equals(x,"Departments",StringComparison.OrdinalIgnoreCase))&&J.LL(J.Get(tables,"Departments")).Count==0||
    selected.Any(x=>string.Equals(x,"TicketTypes",StringComparison.OrdinalIgnoreCase))&&J.LL(J.Get(tables,"TicketTypes")).Count==0)
     throw new PosError(400,"SambaPOS paketinde departman veya adisyon tipi yok. Mevcut ayarlar korunarak aktarım durduruldu.");
  }
  if(fmt=="ensaripos-samba-v1"){
   if(selected.Any(x=>string.Equals(x,"MenuItems",StringComparison.OrdinalIgnoreCase))&&J.LL(J.Get(tables,"MenuItems")).Count==0||
    selected.Any(x=>string.Equals(x,"EntityTypes",StringComparison.OrdinalIgnoreCase))&&J.LL(J.Get(tables,"EntityTypes")).Count==0)
     throw new PosError(400,"SambaPOS paketinde seçilen menü veya varlık türü grubu boş. Mevcut ayarlar korunarak aktarım durduruldu.");
  }
  // An own-format package always needs departments and ticket types, whatever the selection.
  if(fmt=="ensaripos-v1"){
   if(J.LL(J.Get(tables,"departments")).Count==0||J.LL(J.Get(tables,"ticket_types")).Count==0)throw new PosError(400,"Yedekte departman veya adisyon tipi yok. Mevcut ayarlar korunarak aktarım durduruldu.");
  }
  // Every table value must be a list and every row an object. The error names the table and the
  // zero-based row index.
  foreach(var kv in tables){
   var rows=J.L(kv.Value);if(rows==null)throw new PosError(400,"Tablo hatalı: "+kv.Key+" (liste değil).");
   var ids=new HashSet<string>();var i=0;
   foreach(var raw in rows){var r=J.D(raw);if(r==null)throw new PosError(400,"Tablo hatalı: "+kv.Key+" satırı "+i+".");
    // Ids are read from "Id" or "id". Only positive ids must be unique within a table (samba_cfg:
    // within each tbl); 0 and negative ids may repeat.
    if(r.ContainsKey("Id")||r.ContainsKey("id")){var id=L(r.ContainsKey("Id")?r["Id"]:r["id"]);if(id>0&&!ids.Add(S(J.Get(r,"tbl"))+"#"+id))throw new PosError(400,"Tablo hatalı: "+kv.Key+" tekrarlayan Id "+id+".");}i++;}}
  return tables;
 }

 /// <summary>
 /// Order of checks: permission, format, open tickets, selection, validation, customer filtering,
 /// duplicate history, snapshot, import. Any rejection before the snapshot step leaves neither a
 /// snapshot file nor changes in the database.
 /// </summary>
 public static Dictionary<string,object> Import(Session s,Dictionary<string,object> body){
  s.Need("manage","içe aktarma");
  var t=s.T;var pkg=NormalizePackage(body);
  if(pkg.Count==0)throw new PosError(400,"İçe aktarılacak paket boş.");
  var fmt=J.S(pkg,"format");
  if(fmt!="ensaripos-samba-v1"&&fmt!="ensaripos-v1")throw new PosError(400,"Tanınmayan dosya biçimi. MimeroPOS Aktarım aracıyla ya da MimeroPOS'tan dışa aktarılan dosya yükleyin.");
  // This open-ticket check runs outside any transaction. ImportSamba repeats it inside its
  // transaction; ImportOwn does not.
  var open=t.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0");
  if(L(open["n"])>0)throw new PosError(409,"Açık adisyonlar var ("+L(open["n"])+"). İçe aktarmadan önce kapatın.");
  var selected=J.LL(J.Get(pkg,"selectedTables")).Select(J.S).Where(x=>x.Length>0).ToList();
  // When a Samba package selects nothing, the selection falls back to Departments and TicketTypes.
  if(fmt=="ensaripos-samba-v1"&&selected.Count==0)selected=new List<string>{"Departments","TicketTypes"};
  var tables=ValidateAndGetTables(pkg,fmt,selected);
  var includeCustomers=J.IsTrue(J.Get(pkg,"includeCustomers"));
  var nativeUi=J.IsTrue(J.Get(pkg,"nativeUi"));
  // Filtering runs after validation, so the required-table and emptiness checks see the unfiltered
  // tables.
  if(fmt=="ensaripos-samba-v1"&&!includeCustomers)FilterCustomerEntities(tables);
  var sourceKey=J.S(pkg,"sourceKey");
  // A source key is needed only when Tickets is selected. A caller-supplied sourceKey is used as
  // given; otherwise the hash of the filtered tables is used. An existing batch under that key
  // stops the import with 409.
  if(fmt=="ensaripos-samba-v1"&&TableSelected(new HashSet<string>(selected,StringComparer.OrdinalIgnoreCase),"Tickets")){
   if(sourceKey.Length==0)sourceKey=SourceKey(tables);
   if(t.Get("SELECT source_key FROM samba_import_batches WHERE source_key=?",sourceKey)!=null)throw new PosError(409,"Bu SambaPOS yedeğinin satış geçmişi daha önce aktarılmış. Aynı satışları çoğaltmamak için aktarım durduruldu.");
  }
  // The snapshot is written before the import transaction begins. Its id is stored on the history
  // batch so a later restore can find the batch.
  var backupId=CreatePreImportBackup(t);
  // ImportOwn receives only the tables. ImportSamba also receives the case-insensitive selection,
  // both flags, the source key and the backup id.
  var sum=fmt=="ensaripos-v1"?ImportOwn(s,tables):ImportSamba(s,tables,new HashSet<string>(selected,StringComparer.OrdinalIgnoreCase),includeCustomers,nativeUi,sourceKey,backupId);
  Kural.Invalidate(t.Code);Adisyon.Audit(t,s,"İçe aktarma",fmt+" "+J.Str(sum));Hub.Publish(t.Code,"config",J.Obj("table","*"));
  return J.Obj("ok",true,"summary",sum);
 }

 /// <summary>
 /// Makes sure an admin exists after Users has been replaced. It uses the lowest-id admin role, or
 /// creates one with Seed.AllPerms. It re-adds the previous user as described below. If no user
 /// then holds an admin role, it inserts a default admin.
 /// </summary>
 static void EnsureAdminUser(TenantDb T,Dictionary<string,object> previousUser,HashSet<string> importedPins){
  var role=T.Get("SELECT id FROM roles WHERE is_admin=1 ORDER BY id LIMIT 1");
  if(role==null){
   var roleId=T.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)",Seed.AllPerms);
   role=new Dictionary<string,object>{{"id",roleId}};
  }
  if(previousUser!=null){
   var pin=S(previousUser["pin"]);
   // The previous user is re-added as an admin under a "(MimeroPOS)" suffix unless the import
   // already brought in the same PIN.
   if(pin.Length>0&&!importedPins.Contains(pin))
    T.Insert("INSERT INTO users(name,pin,role_id,active) VALUES(?,?,?,1)",S(previousUser["name"])+" (MimeroPOS)",pin,L(role["id"]));
  }
  // Any user with an admin role satisfies this check, whether active or not.
  if(T.Get("SELECT id FROM users WHERE role_id IN (SELECT id FROM roles WHERE is_admin=1) LIMIT 1")==null)
   T.Insert("INSERT INTO users(name,pin,role_id,active) VALUES('Yönetici','1234',?,1)",L(role["id"]));
 }
 /// <summary>
 /// Returns the first non-null value among the candidate names. Each name is tried exactly and then
 /// ignoring case before the next name is tried. For example, on {"qty":2},
 /// Field(r,"Quantity","Qty","Q") finds nothing for Quantity, then matches "qty" for Qty and
 /// returns 2. If no name matches, the result is null.
 /// </summary>
 static object Field(Dictionary<string,object> row,params string[] names){
  foreach(var n in names){object v;if(row.TryGetValue(n,out v)&&v!=null)return v;
   foreach(var p in row)if(string.Equals(p.Key,n,StringComparison.OrdinalIgnoreCase)&&p.Value!=null)return p.Value;}
  return null;
 }
 static string FieldString(Dictionary<string,object> row,params string[] names)=>S(Field(row,names));
 /// <summary>
 /// Parses a JSON text cell into row dictionaries. Null or empty text gives an empty list.
 /// </summary>
 static List<Dictionary<string,object>> JsonRows(object raw){
  if(raw==null)return new List<Dictionary<string,object>>();
  var s=S(raw);if(s.Length==0)return new List<Dictionary<string,object>>();
  return J.LL(J.Parse(s)).Select(J.DD).ToList();
 }
 /// <summary>
 /// Converts a SambaPOS tags or states cell into a JSON list of {s, v, sv}. Ticket tags and states
 /// try different key spellings for the name and the value. Entries without a name are dropped, and
 /// sv is always read from the SV key.
 /// </summary>
 static string ImportedStates(object raw,bool ticketTags){
  var items=new List<object>();
  foreach(var r in JsonRows(raw)){
   var name=ticketTags?FieldString(r,"TN","TagName","Name","S","SN"):FieldString(r,"S","StateName","SN","Name");
   var value=ticketTags?FieldString(r,"TV","Tag","Value","TT","SV"):FieldString(r,"SV","V","Value","State","SN");
   if(name.Length>0)items.Add(J.Obj("s",name,"v",value,"sv",FieldString(r,"SV")));
  }
  return J.Str(items);
 }
 /// <summary>
 /// Builds an order's tag list from its OrderTags JSON. An entry without a tag value is skipped,
 /// and a quantity of 0 or a missing quantity becomes 1.
 /// </summary>
 static string ImportedOrderTags(Dictionary<string,object> order){
  var items=new List<object>();
  foreach(var r in JsonRows(Field(order,"OrderTags"))){
   var group=FieldString(r,"TagName","TagGroupName","OrderTagGroupName","GroupTagName","S","TN");
   var tag=FieldString(r,"Tag","OrderTagName","Name","Value","SV","TV","SN","U");
   if(tag.Length==0)continue;
   items.Add(J.Obj("tagName",group,"tag",tag,"price",D(Field(r,"Price","TagPrice")),"qty",D(Field(r,"Quantity","Qty","Q"))!=0?D(Field(r,"Quantity","Qty","Q")):1,"addToPrice",B(Field(r,"AddTagPriceToOrderPrice","AddToPrice"))));
  }
  // If no entry was usable but the order has a plain Tag, a single entry is built from Tag and
  // GroupTagName with price 0 and qty 1.
  if(items.Count==0&&FieldString(order,"Tag").Length>0)items.Add(J.Obj("tagName",FieldString(order,"GroupTagName"),"tag",FieldString(order,"Tag"),"price",0,"qty",1,"addToPrice",false));
  return J.Str(items);
 }
 /// <summary>
 /// Parses with the invariant culture and treats text without a zone as local time. Empty or
 /// unparsable text gives null, which callers treat as an unknown date.
 /// </summary>
 static DateTime? ParseDate(object value)
 {
  DateTime d;
  return DateTime.TryParse(S(value), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d) ? d : (DateTime?)null;
 }
 /// <summary>
 /// Copies SambaPOS sales history in dependency order: work periods, then tickets, then orders,
 /// calculations, payments and ticket entities, which all reach their ticket through ticketMap.
 /// Every created period and ticket is recorded under sourceKey, and one batch row is written last.
 /// When closeOpenTickets is set (ImportSamba passes nativeUi), open tickets are imported as
 /// closed. The returned counts are merged into ImportSamba's summary.
 /// </summary>
 static Dictionary<string,object> ImportHistory(TenantDb T,Dictionary<string,object> tb,string sourceKey,string backupId,bool includeCustomers,bool closeOpenTickets,Dictionary<long,long> entityTypeMap,Dictionary<long,long> entityMap)
 {
  var tickets=Rows(tb,"Tickets");
  var orders=Rows(tb,"Orders");
  var payments=Rows(tb,"Payments");
  var calculations=Rows(tb,"Calculations");
  var ticketEntities=Rows(tb,"TicketEntities");
  var periods=Rows(tb,"WorkPeriods");
  var users=Rows(tb,"Users").ToDictionary(r=>L(r["Id"]),r=>S(r["Name"]));
  var customerTypes=new HashSet<long>(Rows(tb,"EntityTypes").Where(IsCustomerType).Select(r=>L(r["Id"])));
  // Group codes are looked up by menu item id. GroupBy keeps the first row when an id repeats, so
  // a repeated id does not throw here.
  var menuCodes=Rows(tb,"MenuItems").GroupBy(r=>L(r["Id"])).ToDictionary(g=>g.Key,g=>S(g.First()["GroupCode"]));
  var periodMap=new Dictionary<long,long>();var ticketMap=new Dictionary<long,long>();var ticketPeriod=new Dictionary<long,long>();
  // Periods are inserted in source id order. A period with no end gets the latest parseable ticket
  // date at or after its start; a start of 09:00 with tickets at 10:15 and 23:40 ends at 23:40.
  // With no such ticket the formatted start is used. If the start is unparseable, every ticket
  // counts, and if there are no tickets at all the raw start text is copied.
  foreach(var p in Rows(tb,"WorkPeriods").OrderBy(r=>L(r["Id"]))){
   var start=FieldString(p,"StartDate");var end=FieldString(p,"EndDate");
   if(end.Length==0){var ticketDates=Rows(tb,"Tickets").Select(r=>ParseDate(Field(r,"Date"))).Where(d=>d.HasValue&&(!ParseDate(start).HasValue||d.Value>=ParseDate(start).Value)).Select(d=>d.Value);
    var maxDate=ticketDates.DefaultIfEmpty(ParseDate(start)??DateTime.MinValue).Max();
    end=maxDate==DateTime.MinValue?start:maxDate.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);}
   var id=T.Insert("INSERT INTO work_periods(start_at,start_by,end_at,end_by,start_desc,end_desc) VALUES(?,?,?,?,?,?)",start,FieldString(p,"StartByName"),end,FieldString(p,"EndByName"),FieldString(p,"StartDescription"),FieldString(p,"EndDescription"));
   var source=L(p["Id"]);periodMap[source]=id;
   T.Run("INSERT INTO samba_imported_periods(source_key,source_id,target_id) VALUES(?,?,?)",sourceKey,source,id);
  }
  var paymentsByTicket=payments.GroupBy(r=>L(r["TicketId"])).ToDictionary(g=>g.Key,g=>g.ToList());
  foreach(var t in Rows(tb,"Tickets").OrderBy(r=>L(r["Id"]))){
   var oldId=L(t["Id"]);var ticketDate=ParseDate(Field(t,"Date"));
   // A ticket belongs to the matching period with the latest start. A period whose source EndDate
   // is empty or unparseable counts as open-ended here, even though an end was stored for it
   // above. A ticket with no parseable date, or with no matching period, gets period id 0.
   var matchingPeriod=Rows(tb,"WorkPeriods").Where(r=>{var start=ParseDate(Field(r,"StartDate"));var end=ParseDate(Field(r,"EndDate"));
    return ticketDate.HasValue&&start.HasValue&&ticketDate.Value>=start.Value&&(!end.HasValue||ticketDate.Value<=end.Value);}).OrderByDescending(r=>ParseDate(Field(r,"StartDate"))).FirstOrDefault();
   long periodId=0;if(matchingPeriod!=null)periodMap.TryGetValue(L(matchingPeriod["Id"]),out periodId);
   var ticketPayments=paymentsByTicket.ContainsKey(oldId)?paymentsByTicket[oldId]:new List<Dictionary<string,object>>();
   // paid is recalculated from the ticket's payment rows, while total and remaining are copied
   // from the ticket.
   var paid=ticketPayments.Sum(r=>D(Field(r,"Amount")));var total=D(Field(t,"TotalAmount"));var remaining=D(Field(t,"RemainingAmount"));
   var closed=B(Field(t,"IsClosed"));var close=closed||closeOpenTickets;
   // A closed source ticket takes LastPaymentDate as closed_at. An open ticket archived by
   // closeOpenTickets takes LastOrderDate, or Date when that is empty. An open ticket that stays
   // open gets an empty closed_at.
   string closedAt=!closed?(closeOpenTickets?(FieldString(t,"LastOrderDate").Length>0?FieldString(t,"LastOrderDate"):FieldString(t,"Date")):""):FieldString(t,"LastPaymentDate");
   // Ticket type and department ids are copied unchanged, which matches ImportSamba inserting
   // ticket_types and departments under their source ids.
   var newId=T.Insert(@"INSERT INTO tickets(number,ticket_type_id,department_id,wp_id,date,last_order_date,last_payment_date,last_modified_user,
                    is_closed,is_locked,plain_sum,total,paid,remaining,note,tags,states,version,created_by,closed_at)
                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",L(Field(t,"TicketNumber")),L(Field(t,"TicketTypeId")),L(Field(t,"DepartmentId")),periodId,FieldString(t,"Date"),FieldString(t,"LastOrderDate"),FieldString(t,"LastPaymentDate"),FieldString(t,"LastModifiedUserName"),close?1:0,B(Field(t,"IsLocked"))?1:0,D(Field(t,"TotalAmountPreTax")),total,paid,remaining,FieldString(t,"Note"),ImportedStates(Field(t,"TicketTags"),true),ImportedStates(Field(t,"TicketStates"),false),L(Field(t,"TicketVersion")),FieldString(t,"CreatedUserName"),closedAt);
   // ticketPeriod holds the period id of each source ticket. Payments use it as their wp_id.
   ticketMap[oldId]=newId;ticketPeriod[oldId]=periodId;T.Run("INSERT INTO samba_imported_tickets(source_key,source_id,target_id) VALUES(?,?,?)",sourceKey,oldId,newId);
  }
  // Orders, calculations and payments must each point at an imported ticket; one that does not
  // throws 400 and ends the import. Calculations are inserted in order of their Order value,
  // orders and payments in order of Id.
  int oi=0;foreach(var o in orders.OrderBy(r=>L(r["Id"]))){
   if(!ticketMap.TryGetValue(L(o["TicketId"]),out var ticketId))throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı sipariş var.");
   // group_code comes from the source MenuItems row, or is empty when the menu item is not in the
   // package.
   var menuId=L(Field(o,"MenuItemId"));string grp;if(!menuCodes.TryGetValue(menuId,out grp))grp="";
   T.Insert("INSERT INTO orders(ticket_id,menu_item_id,name,portion,price,qty,price_tag,calculate_price,decrease_inventory,locked,\n                    order_number,group_code,tags,states,note,user,date) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",ticketId,menuId,FieldString(o,"MenuItemName"),FieldString(o,"PortionName"),D(Field(o,"Price")),D(Field(o,"Quantity")),FieldString(o,"PriceTag"),B(Field(o,"CalculatePrice"))?1:0,B(Field(o,"DecreaseInventory"))?1:0,B(Field(o,"Locked"))?1:0,L(Field(o,"OrderNumber")),grp,ImportedOrderTags(o),ImportedStates(Field(o,"OrderStates"),false),FieldString(o,"Tag"),FieldString(o,"CreatingUserName"),FieldString(o,"CreatedDateTime"));oi++;}
  int ci=0;foreach(var c in calculations.OrderBy(r=>L(r["Order"]))){
   if(!ticketMap.TryGetValue(L(c["TicketId"]),out var ticketId))throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı hesaplama var.");
   T.Run("INSERT INTO calculations(ticket_id,calc_type_id,name,method,amount,calc_amount,decrease,use_plain_sum,sort) VALUES(?,?,?,?,?,?,?,?,?)",ticketId,L(Field(c,"CalculationTypeId")),FieldString(c,"Name"),L(Field(c,"CalculationType")),D(Field(c,"Amount")),D(Field(c,"CalculationAmount")),B(Field(c,"DecreaseAmount"))?1:0,B(Field(c,"UsePlainSum"))?1:0,L(Field(c,"Order")));ci++;}
  int pi=0;foreach(var p in payments.OrderBy(r=>L(r["Id"]))){
   if(!ticketMap.TryGetValue(L(p["TicketId"]),out var ticketId))throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı ödeme var.");
   // The user name is looked up in the source Users table by UserId, and falls back to the
   // payment's own UserName when the id is not found.
   var oldUser=L(Field(p,"UserId"));string user;if(!users.TryGetValue(oldUser,out user))user=FieldString(p,"UserName");
   // wp_id is the period already chosen for the payment's ticket, not a period derived from the
   // payment date.
   T.Insert("INSERT INTO payments(ticket_id,payment_type_id,name,amount,tendered,date,user,wp_id) VALUES(?,?,?,?,?,?,?,?)",ticketId,L(Field(p,"PaymentTypeId")),FieldString(p,"Name"),D(Field(p,"Amount")),D(Field(p,"TenderedAmount")),FieldString(p,"Date"),user,ticketPeriod[L(p["TicketId"])]);pi++;}
  // Entity links read the Ticket_Id key. Unlike orders, a link to an unknown ticket is counted in
  // tx and skipped instead of throwing.
  int te=0,tx=0;foreach(var te1 in ticketEntities){
   if(!ticketMap.TryGetValue(L(Field(te1,"Ticket_Id")),out var ticketId)){tx++;continue;}
   // An entity type missing from entityTypeMap keeps its source id. The entity id stays 0 when the
   // entity is unmapped, or when it is a customer and customers are excluded, but its name is
   // still stored.
   var oldType=L(Field(te1,"EntityTypeId"));long type;if(!entityTypeMap.TryGetValue(oldType,out type))type=oldType;
   var oldEnt=L(Field(te1,"EntityId"));long ent=0;
   if(includeCustomers||!customerTypes.Contains(oldType))entityMap.TryGetValue(oldEnt,out ent);
   // Custom data is serialized again when it parses; otherwise the link stores "{}".
   var custom=Field(te1,"EntityCustomData");string custom2="{}";if(custom!=null&&S(custom).Length>0){try{custom2=J.Str(J.Parse(S(custom)));}catch{}}
   T.Run("INSERT INTO ticket_entities(ticket_id,type_id,entity_id,name,custom) VALUES(?,?,?,?,?)",ticketId,type,ent,FieldString(te1,"EntityName"),custom2);te++;}
  // The batch row is written last in the same transaction. Import checks for this row to refuse a
  // second import under the same source key.
  T.Run("INSERT INTO samba_import_batches(source_key,backup_id,source,imported_at,ticket_count,order_count,payment_count) VALUES(?,?,?,?,?,?,?)",sourceKey,backupId,"SambaPOS 5",Schema.Now(),tickets.Count,oi,pi);
  // Archived open tickets are counted only when closeOpenTickets is set; otherwise the count is 0.
  return J.Obj("Geçmiş adisyon",tickets.Count,"Arşivlenen açık adisyon",closeOpenTickets?tickets.Count(r=>!B(Field(r,"IsClosed"))):0,"Geçmiş sipariş",oi,"Geçmiş ödeme",pi,"Geçmiş hesaplama",ci,"Geçmiş varlık bağlantısı",te,"Eşleşmeyen eski varlık bağlantısı",tx,"Geçmiş çalışma dönemi",periodMap.Count);
 }
 /// <summary>
 /// Removes one batch's history. For each imported ticket, highest target id first, it deletes the
 /// payments, calculations, orders and entity links before the ticket itself, then the imported
 /// work periods, then the mapping and batch rows. The child deletes match on ticket id, so rows
 /// added to these tickets after the import are removed as well.
 /// </summary>
 static void DeleteImportedHistory(TenantDb T,string sourceKey)
 {
  var ids=T.All("SELECT target_id FROM samba_imported_tickets WHERE source_key=? ORDER BY target_id DESC",sourceKey).Select(r=>L(r["target_id"])).ToList();
  foreach(var id in ids){T.Run("DELETE FROM payments WHERE ticket_id=?",id);T.Run("DELETE FROM calculations WHERE ticket_id=?",id);T.Run("DELETE FROM orders WHERE ticket_id=?",id);T.Run("DELETE FROM ticket_entities WHERE ticket_id=?",id);T.Run("DELETE FROM tickets WHERE id=?",id);}
  foreach(var id in T.All("SELECT target_id FROM samba_imported_periods WHERE source_key=?",sourceKey))T.Run("DELETE FROM work_periods WHERE id=?",L(id["target_id"]));
  T.Run("DELETE FROM samba_imported_tickets WHERE source_key=?",sourceKey);T.Run("DELETE FROM samba_imported_periods WHERE source_key=?",sourceKey);T.Run("DELETE FROM samba_import_batches WHERE source_key=?",sourceKey);
 }

 /// <summary>
 /// Builds native entity screens from the SambaPOS setup. For each department and each ticket type
 /// allowed in it, it adds one grid screen per assigned entity type that is neither customer nor
 /// courier, plus delivery or customer-search screens chosen by the ticket type's name. Each
 /// screen's departments column holds that single department id.
 /// </summary>
 static void CreateNativeScreens(TenantDb T,Dictionary<string,object> tb,Dictionary<long,long> entityTypeMap){
  var types=Rows(tb,"EntityTypes");
  var assignments=Rows(tb,"EntityTypeAssignments");
  var ticketTypes=Rows(tb,"TicketTypes");
  var sourceScreens=Rows(tb,"EntityScreens");
  var screenMaps=Rows(tb,"EntityScreenMaps");
  var departments=Rows(tb,"Departments").OrderBy(r=>L(r["SortOrder"])).ToList();
  var departmentIds=new HashSet<long>(departments.Select(r=>L(r["Id"])));
  // Works out the departments where a ticket type gets screens. Only visible maps (Visibility 0)
  // of that type's source screens count, and a map with DepartmentId 0 means all departments;
  // otherwise the mapped ids that exist are used. If none exist, the departments whose
  // TicketTypeId is this type are used, and failing those, all departments. Maps to departments 2
  // and 9, where only 2 exists, give {2}.
  Func<long,HashSet<long>> allowedDepartments=ticketTypeId=>{
   var screenIds=new HashSet<long>(sourceScreens.Where(r=>L(r["TicketTypeId"])==ticketTypeId).Select(r=>L(r["Id"])));
   var scoped=screenMaps.Where(r=>screenIds.Contains(L(r["EntityScreenId"]))&&L(r["Visibility"])==0).ToList();
   if(scoped.Any(r=>L(r["DepartmentId"])==0))return new HashSet<long>(departmentIds);
   var ids=new HashSet<long>(scoped.Select(r=>L(r["DepartmentId"])).Where(departmentIds.Contains));
   if(ids.Count>0)return ids;
   var byTicketType=new HashSet<long>(departments.Where(r=>L(r["TicketTypeId"])==ticketTypeId).Select(r=>L(r["Id"])));
   return byTicketType.Count>0?byTicketType:new HashSet<long>(departmentIds);
  };
  // The first mapped type with customer wording becomes customerType, and the first with courier
  // wording becomes courierType; 0 means none was found.
  long customerType=0,courierType=0;
  foreach(var t in types){long nid;if(!entityTypeMap.TryGetValue(L(t["Id"]),out nid))continue;
   if(IsCustomerType(t)&&customerType==0)customerType=nid;
   if(Regex.IsMatch(S(t["Name"])+" "+S(t["EntityName"]),"paketçi|paketci|kurye|courier",RegexOptions.IgnoreCase)&&courierType==0)courierType=nid;}
  foreach(var dept in departments){
   long deptId=L(dept["Id"]);string deptName=S(dept["Name"]);
   foreach(var old in ticketTypes.OrderBy(r=>L(r["SortOrder"]))){
    var ticketTypeId=L(old["Id"]);
    if(!allowedDepartments(ticketTypeId).Contains(deptId))continue;
    string tn=S(old["Name"]);
    // The ticket type's name chooses the extra screens: delivery wording adds the delivery set,
    // and pickup wording adds a customer search.
    bool paket=Regex.IsMatch(tn,"paket|delivery",RegexOptions.IgnoreCase);
    bool gelAl=Regex.IsMatch(tn,"gel.?al|pickup",RegexOptions.IgnoreCase);
    var screenItems=assignments.Where(r=>L(r["TicketTypeId"])==ticketTypeId).OrderBy(r=>L(r["SortOrder"])).ToList();
    var types2=screenItems.Select(m2=>types.FirstOrDefault(t=>L(t["Id"])==L(m2["EntityTypeId"]))).Where(t=>t!=null).ToList();
    int order=0;
    foreach(var t in types2){
     if(IsCustomerType(t)||Regex.IsMatch(S(t["Name"])+" "+S(t["EntityName"]),"paketçi|paketci|kurye|courier",RegexOptions.IgnoreCase))continue;long typeId;
     if(!entityTypeMap.TryGetValue(L(t["Id"]),out typeId))continue;
     // Table-like types are labelled "Masalar"; other types use their entity name, or the type
     // name when that is empty. The screen name is the department name, a middle dot, then this
     // label.
     string kind=Regex.IsMatch(S(t["Name"])+" "+S(t["EntityName"]),"masa|table",RegexOptions.IgnoreCase)?"Masalar":S(t["EntityName"]);
     if(kind.Length==0)kind=S(t["Name"]);
     T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES(?,?,?,'grid',8,?,?)",deptName+" · "+kind,typeId,ticketTypeId,order++,deptId.ToString(CultureInfo.InvariantCulture));
    }
    // A delivery ticket type gets a delivery screen at the next sort slot. When a customer type
    // exists, it also gets customer-search and incoming-call screens at sorts 90 and 91. A courier
    // account screen is added at 92. courierType may be 0 in these inserts.
    if(paket){
     T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES(?,?,?,'paket',0,?,?)","Paket Servis",courierType,ticketTypeId,order++,deptId.ToString(CultureInfo.InvariantCulture));
     if(customerType>0){
      T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES('Müşteri Ara',?,?, 'search',0,?,?)",customerType,ticketTypeId,90,deptId.ToString(CultureInfo.InvariantCulture));
      T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES('Gelen Aramalar',?,?, 'calls',0,?,?)",customerType,ticketTypeId,91,deptId.ToString(CultureInfo.InvariantCulture));
     }
     T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES('Paketçi Hesabı',?,?, 'couriers',0,?,?)",courierType,ticketTypeId,92,deptId.ToString(CultureInfo.InvariantCulture));
    }
    else if(customerType>0){
     // Without delivery wording, a customer search is added only for a pickup name or when the
     // ticket type has no other usable entity type. The search takes the current sort value
     // without advancing it.
     bool hasSplittableType=types2.Any(t=>!IsCustomerType(t)&&!Regex.IsMatch(S(t["Name"])+" "+S(t["EntityName"]),"paketçi|paketci|kurye|courier",RegexOptions.IgnoreCase));
     if(gelAl||!hasSplittableType)
      T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES(?,?,?,'search',0,?,?)",gelAl?"Gel Al":tn,customerType,ticketTypeId,order,deptId.ToString(CultureInfo.InvariantCulture));
    }
   }
  }
 }
 /// <summary>
 /// Runs the whole SambaPOS import inside one T.Tx call. Each selected group clears its native
 /// tables and then inserts rows, in this order: menu, order tags, entity types and screens,
 /// departments, payment types, calculation types, users, history. Most rows keep their source ids,
 /// but entity types, entities and screens are merged with existing rows, so their new ids are
 /// tracked in the maps below.
 /// </summary>
 static Dictionary<string,object> ImportSamba(Session s,Dictionary<string,object> tb,HashSet<string> selected,bool includeCustomers,bool nativeUi,string sourceKey,string backupId){
  var T=s.T;var sum=new Dictionary<string,object>();
  var entityTypeMap=new Dictionary<long,long>();           // SambaPOS Entity_Type.Id -> bizim id
  var entityMap=new Dictionary<long,long>();               // SambaPOS Entity.Id -> bizim id
  var entityScreenMap=new Dictionary<long,long>();         // SambaPOS EntityScreen.Id -> bizim id
  // Read before the transaction, so the importing user can be kept when Users is replaced.
  var currentAdmin=T.Get("SELECT name,pin FROM users WHERE id=?",s.UserId);
  T.Tx<int>(()=>{
   // A second open-ticket check, this time inside the transaction.
   var open=T.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0");
   if(L(open["n"])>0)throw new PosError(409,"Açık adisyonlar var ("+L(open["n"])+"). İçe aktarmadan önce kapatın.");
   // Native UI mode empties configuration, sales history, tasks and import bookkeeping whatever
   // the selection, so groups that are not selected come out empty. Users and roles are not part
   // of this list.
   if(nativeUi){foreach(var t2 in new[]{"ticket_entities","payments","calculations","orders","tickets","tasks","entity_states","screen_entities","entity_screens","entities","entity_types","tag_maps","tags","tag_groups","ticket_tag_groups","calc_selectors","calc_types","payment_types","states","departments","ticket_types","sm_items","sm_categories","screen_menus","portions","portion_prices","menu_items","work_periods","samba_cfg","samba_imported_tickets","samba_imported_periods","samba_import_batches"})T.Run("DELETE FROM "+t2);}
   int rawRows=0;
   // Each source table whose own name is selected replaces its samba_cfg rows. Rows without an Id
   // take 1, 2, 3 in order, and the counter advances only for such rows. In native UI mode the
   // loop runs over an empty dictionary and copies nothing.
   foreach(var kv in (nativeUi?new Dictionary<string,object>():tb)){if(!Aktarma.TableSelected(selected,kv.Key))continue;T.Run("DELETE FROM samba_cfg WHERE tbl=?",kv.Key);int seq=0;foreach(var raw in J.LL(kv.Value).Select(J.DD)){
    long id=J.Has(raw,"Id")?L(raw["Id"]):(++seq);
    T.Upsert("samba_cfg",new[]{"tbl","id"},new[]{"tbl","id","data"},kv.Key,id,J.Str(raw));rawRows++;}}
   sum["Ham ayar satırı"]=rawRows;
   if(nativeUi)sum["Yerel ekran modu"]="MimeroPOS yerel ekranları; SambaPOS kuralları ve panoları kullanılmadı";
   // Clearing follows the selection groups. MenuItems clears all menu, portion, price and screen
   // menu tables, and Departments also clears states.
   if(Aktarma.TableSelected(selected,"MenuItems")){foreach(var t2 in new[]{"menu_items","portions","portion_prices","screen_menus","sm_categories","sm_items"})T.Run("DELETE FROM "+t2);}
   if(Aktarma.TableSelected(selected,"OrderTagGroups")){foreach(var t2 in new[]{"tag_groups","tags","tag_maps","ticket_tag_groups"})T.Run("DELETE FROM "+t2);}
   if(Aktarma.TableSelected(selected,"Departments")){foreach(var t2 in new[]{"ticket_types","departments","states"})T.Run("DELETE FROM "+t2);}
   if(Aktarma.TableSelected(selected,"PaymentTypes")){T.Run("DELETE FROM payment_types");}
   if(Aktarma.TableSelected(selected,"CalculationTypes")){foreach(var t2 in new[]{"calc_types","calc_selectors"})T.Run("DELETE FROM "+t2);}
   if(Aktarma.TableSelected(selected,"Users")){T.Run("DELETE FROM users");T.Run("DELETE FROM roles");}
   // Menü ve ekran menüsü
   if(Aktarma.TableSelected(selected,"MenuItems")){foreach(var m in Aktarma.Rows(tb,"MenuItems"))
    T.Run("INSERT INTO menu_items(id,name,group_code,barcode,tag,active) VALUES(?,?,?,?,?,1)",L(m["Id"]),S(m["Name"]),S(m["GroupCode"]),S(m["Barcode"]),S(m["Tag"]));
   // A portion's base price comes from its price row with an empty PriceTag, else its first price
   // row, else 0; tagged rows go to portion_prices. A multiplier of 0 becomes 1. sort is a running
   // index over all portions, not a per-item index.
   var priceRows=Aktarma.Rows(tb,"MenuItemPrices");int pi=0;
   foreach(var p in Aktarma.Rows(tb,"MenuItemPortions"))
   {
    long pid=L(p["Id"]);
    var prices=priceRows.Where(x=>L(x["MenuItemPortionId"])==pid).ToList();
    var basePrice=prices.FirstOrDefault(x=>S(x["PriceTag"]).Length==0)??prices.FirstOrDefault();
    T.Run("INSERT INTO portions(id,menu_item_id,name,price,multiplier,sort) VALUES(?,?,?,?,?,?)",pid,L(p["MenuItemId"]),S(p["Name"]),basePrice==null?0:D(basePrice["Price"]),D(p["Multiplier"])==0?1:D(p["Multiplier"]),pi++);
    foreach(var x in prices.Where(x=>S(x["PriceTag"]).Length>0))T.Upsert("portion_prices",new[]{"portion_id","price_tag"},new[]{"portion_id","price_tag","price"},pid,S(x["PriceTag"]),D(x["Price"]));
   }
   foreach(var m in Aktarma.Rows(tb,"ScreenMenus"))T.Run("INSERT INTO screen_menus(id,name) VALUES(?,?)",L(m["Id"]),S(m["Name"]));
   // A Header that contains "<" is treated as markup and Name is used instead; an empty Header
   // also falls back to Name.
   foreach(var c in Aktarma.Rows(tb,"ScreenMenuCategories"))
    T.Run("INSERT INTO sm_categories(id,menu_id,name,color,sort,columns,fast) VALUES(?,?,?,?,?,?,?)",L(c["Id"]),L(c["ScreenMenuId"]),S(c["Header"]).Length>0&&!S(c["Header"]).Contains("<")?S(c["Header"]):S(c["Name"]),Aktarma.Color(c["MainButtonColor"]),L(c["SortOrder"]),L(c["ColumnCount"]),B(c["MostUsedItemsCategory"])?1:0);
   foreach(var i in Aktarma.Rows(tb,"ScreenMenuItems"))
    T.Run("INSERT INTO sm_items(id,category_id,menu_item_id,name,color,sort,auto_select,default_tags) VALUES(?,?,?,?,?,?,?,?)",L(i["Id"]),L(i["ScreenMenuCategoryId"]),L(i["MenuItemId"]),S(i["Header"]).Length>0&&!S(i["Header"]).Contains("<")?S(i["Header"]):S(i["Name"]),Aktarma.Color(i["ButtonColor"]),L(i["SortOrder"]),B(i["AutoSelect"])?1:0,S(i["OrderTags"]));
    sum["Ürün"]=Aktarma.Rows(tb,"MenuItems").Count;sum["Menü kategorisi"]=Aktarma.Rows(tb,"ScreenMenuCategories").Count;
   }
   if(Aktarma.TableSelected(selected,"OrderTagGroups")){
   // Etiket grupları
   foreach(var g in Aktarma.Rows(tb,"OrderTagGroups"))
    T.Run("INSERT INTO tag_groups(id,name,color,min_sel,max_sel,free_tagging,add_price_to_order,sort,hidden) VALUES(?,?,?,?,?,?,?,?,?)",L(g["Id"]),S(g["Name"]),Aktarma.Color(g["ButtonColor"]),L(g["MinSelectedItems"]),L(g["MaxSelectedItems"]),B(g["FreeTagging"])?1:0,B(g["AddTagPriceToOrderPrice"])?1:0,L(g["SortOrder"]),B(g["Hidden"])?1:0);
   foreach(var t in Aktarma.Rows(tb,"OrderTags"))
    T.Run("INSERT INTO tags(id,group_id,name,price,max_qty,sort) VALUES(?,?,?,?,?,?)",L(t["Id"]),L(t["OrderTagGroupId"]),S(t["Name"]),D(t["Price"]),L(t["MaxQuantity"]),L(t["SortOrder"]));
   foreach(var m in Aktarma.Rows(tb,"OrderTagMaps"))
    T.Run("INSERT INTO tag_maps(group_id,menu_item_id,group_code,ticket_type_id) VALUES(?,?,?,?)",L(m["OrderTagGroupId"]),L(m["MenuItemId"]),S(m["MenuItemGroupCode"]),L(m["TicketTypeId"]));
   var ticketTags=Aktarma.Rows(tb,"TicketTags");
   // A ticket tag group stores its tags as a comma-joined list of names in SortOrder. DataType 0
   // becomes "list" and any other value "number".
   foreach(var r in Aktarma.Rows(tb,"TicketTagGroups"))
    T.Run("INSERT INTO ticket_tag_groups(id,name,kind,tags,sort) VALUES(?,?,?,?,?)",L(r["Id"]),S(r["Name"]),L(r["DataType"])==0?"list":"number",string.Join(",",ticketTags.Where(x=>L(x["TicketTagGroupId"])==L(r["Id"])).OrderBy(x=>L(x["SortOrder"])).Select(x=>S(x["Name"]))),L(r["SortOrder"]));
   sum["Sipariş etiketi grubu"]=Aktarma.Rows(tb,"OrderTagGroups").Count;}
   // Varlık türleri ve varlıklar
   if(Aktarma.TableSelected(selected,"EntityTypes")){
   // Entity types are matched to existing ones by name and entity name, ignoring case, and a match
   // keeps its id. An unmatched type is inserted and added to currentTypes, so a later repeat in
   // the same package reuses it. Non-hidden custom fields become {name, type}, with type "phone"
   // when the name contains "tel".
   var customFields=Aktarma.Rows(tb,"EntityCustomFields");
   var types=Aktarma.Rows(tb,"EntityTypes");
   var currentTypes=T.All("SELECT id,name,entity_name FROM entity_types");
   foreach(var r in types){
    bool isCustomerType=Aktarma.IsCustomerType(r);
    long typeId;
    var dup=currentTypes.FirstOrDefault(x=>string.Equals(S(x["name"]),S(r["Name"]),StringComparison.OrdinalIgnoreCase)&&string.Equals(S(x["entity_name"]),S(r["EntityName"]),StringComparison.OrdinalIgnoreCase));
    if(dup!=null)typeId=L(dup["id"]);
    else{var fields=customFields.Where(x=>L(x["EntityTypeId"])==L(r["Id"])&&!B(x["Hidden"])).Select(x=>(object)J.Obj("name",S(x["Name"]),"type",S(x["Name"]).IndexOf("tel",StringComparison.OrdinalIgnoreCase)>=0?"phone":"text")).ToList();
     typeId=T.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES(?,?,?,?)",S(r["Name"]),S(r["EntityName"]),J.Str(fields),L(r["SortOrder"]));
     currentTypes.Add(new Dictionary<string,object>{{"id",typeId},{"name",S(r["Name"])},{"entity_name",S(r["EntityName"])}});}
    entityTypeMap[L(r["Id"])]=typeId;
    // For a matched type, the field list and sort are overwritten. The exception is a customer
    // type while customers are excluded, which keeps its existing fields.
    if(dup!=null){
        bool includeFields=includeCustomers||!isCustomerType;
        if(includeFields){var mergedFields=customFields.Where(x=>L(x["EntityTypeId"])==L(r["Id"])&&!B(x["Hidden"])).Select(x=>(object)J.Obj("name",S(x["Name"]),"type",S(x["Name"]).IndexOf("tel",StringComparison.OrdinalIgnoreCase)>=0?"phone":"text")).ToList();
        T.Run("UPDATE entity_types SET fields=?,sort=? WHERE id=?",J.Str(mergedFields),L(r["SortOrder"]),typeId);}
    }
   }
   // Entities are matched by mapped type and exact name; a match keeps its id and only its custom
   // data and notes are replaced. An entity whose type is unmapped throws. CustomData is a list of
   // Name/Value pairs turned into an object, and a repeated name overwrites the earlier value.
   foreach(var r in Aktarma.Rows(tb,"Entities")){
    long oldType=L(r["EntityTypeId"]);long typeId;if(!entityTypeMap.TryGetValue(oldType,out typeId))throw new PosError(400,"Varlık türü eşlemesi bulunamadı: "+oldType);
    var custom=new Dictionary<string,object>();foreach(var f in J.LL(J.Parse(S(r["CustomData"]).Length>0?S(r["CustomData"]):"[]")).Select(J.DD))custom[J.S(f,"Name")]=J.S(f,"Value");
    var existing=T.Get("SELECT id FROM entities WHERE type_id=? AND name=?",typeId,S(r["Name"]));
    long newEnt;
    if(existing==null)newEnt=T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at,active) VALUES(?,?,?,?,?,1)",typeId,S(r["Name"]),J.Str(custom),S(r["Notes"]),Schema.Now());
    else{newEnt=L(existing["id"]);T.Run("UPDATE entities SET custom=?,notes=? WHERE id=?",J.Str(custom),S(r["Notes"]),newEnt);}
    entityMap[L(r["Id"])]=newEnt;
   }
   var siWhole=Aktarma.Rows(tb,"EntityScreenItems");
   var esm=Aktarma.Rows(tb,"EntityScreenMaps");
   var sourceDepartments=Aktarma.Rows(tb,"Departments").Select(r=>L(r["Id"])).ToList();
   // Skipped entirely in native UI mode. A screen whose entity type is unmapped is skipped, while
   // type 0 is allowed. DisplayMode 1, 2 and 3 map to search, custom and dashboard, and anything
   // else to grid; a grid with no type becomes a dashboard.
   foreach(var e in Aktarma.Rows(tb,"EntityScreens")){
    if(nativeUi)continue;
    long sourceId=L(e["Id"]);
    long srcType=L(e["EntityTypeId"]);
    long typeId=0;
    if(srcType>0){if(!entityTypeMap.TryGetValue(srcType,out typeId))continue;}
    string mode=L(e["DisplayMode"]) switch{3=>"dashboard",2=>"custom",1=>"search",_=>"grid"};
    if(mode=="grid"&&typeId==0)mode="dashboard";
    // A visible map with DepartmentId 0 expands to all source departments; otherwise the distinct
    // mapped ids are used, so maps to 3, 3 and 5 give "3,5". With no visible map the list is "-1".
    long id;var scoped=esm.Where(r=>L(r["EntityScreenId"])==sourceId&&L(r["Visibility"])==0).ToList();
    var screenDepartments=scoped.Any(r=>L(r["DepartmentId"])==0)?sourceDepartments:scoped.Select(r=>L(r["DepartmentId"])).Distinct().ToList();
    if(scoped.Count==0)screenDepartments=new List<long>{-1};
    // An existing screen with the same name, type and ticket type is updated in place and its
    // entity list is cleared, so importing again does not duplicate screens.
    var existing=T.Get("SELECT id FROM entity_screens WHERE name=? AND IFNULL(type_id,0)=? AND IFNULL(ticket_type_id,0)=?",S(e["Name"]),typeId,L(e["TicketTypeId"]));
    if(existing==null)id=T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments,state_filter,layout,bg) VALUES(?,?,?,?,?,?,?,?,?,?)",S(e["Name"]),typeId,L(e["TicketTypeId"]),mode,L(e["ColumnCount"]),L(e["SortOrder"]),string.Join(",",screenDepartments),S(e["StateFilter"]),S(e["Layout"]),Aktarma.Color(e["BackgroundColor"]));
    else{id=L(existing["id"]);T.Run("UPDATE entity_screens SET mode=?,columns=?,sort=?,departments=?,state_filter=?,layout=?,bg=? WHERE id=?",mode,L(e["ColumnCount"]),L(e["SortOrder"]),string.Join(",",screenDepartments),S(e["StateFilter"]),S(e["Layout"]),Aktarma.Color(e["BackgroundColor"]),id);T.Run("DELETE FROM screen_entities WHERE screen_id=?",id);}
    entityScreenMap[sourceId]=id;
    // Only items with a positive EntityId whose entity was imported are placed on the screen.
    // Because of InsertIgnore, a repeated screen and entity pair keeps the first sort value.
    foreach(var si in siWhole.Where(r=>L(r["EntityScreenId"])==sourceId&&L(r["EntityId"])>0)){
     long ent;if(!entityMap.TryGetValue(L(si["EntityId"]),out ent))continue;
     T.InsertIgnore("screen_entities",new[]{"screen_id","entity_id"},new[]{"screen_id","entity_id","sort"},id,ent,L(si["SortOrder"]));
    }
   }
   // Panolar ekranlarına SambaPOS kimliğiyle bağlı; yeni ekran kimliklerine çevrilir.
   if(Aktarma.TableSelected(selected,"Widgets"))foreach(var w in T.All("SELECT id,data FROM samba_cfg WHERE tbl='Widgets'")){var wd=J.DD(J.Parse(S(w["data"])));long ns;
    if(entityScreenMap.TryGetValue(L(J.Get(wd,"EntityScreenId")),out ns)){wd["EntityScreenId"]=ns;T.Run("UPDATE samba_cfg SET data=? WHERE tbl='Widgets' AND id=?",J.Str(wd),w["id"]);}}
   // States of unmapped entities, including filtered customers, are skipped. Each S/V pair is
   // upserted by entity and state name, so a repeated name keeps the last value.
   foreach(var stateRow in Aktarma.Rows(tb,"EntityStateValues")){long ent;if(!entityMap.TryGetValue(L(stateRow["EntityId"]),out ent))continue;
    foreach(var item in J.LL(J.Parse(S(stateRow["EntityStates"])))){var ent2=J.DD(item);
     T.Upsert("entity_states",new[]{"entity_id","state_name"},new[]{"entity_id","state_name","state"},ent,J.S(ent2,"S"),J.S(ent2,"V"));}
   }
   sum["Varlık"]=Aktarma.Rows(tb,"Entities").Count;sum["Varlık ekranı"]=nativeUi?"MimeroPOS yerel ekranları import sonunda kurulur":(object)entityScreenMap.Count;
   }
   // Departmanlar
   if(Aktarma.TableSelected(selected,"Departments")){
   // Each ticket type lists its entity types as comma-joined mapped ids in assignment SortOrder.
   // Unmapped types are dropped, which leaves the list empty when EntityTypes was not selected.
   foreach(var t in Aktarma.Rows(tb,"TicketTypes"))
   {var entTypes=Aktarma.Rows(tb,"EntityTypeAssignments").Where(r=>L(r["TicketTypeId"])==L(t["Id"])).OrderBy(r=>L(r["SortOrder"])).Select(r=>entityTypeMap.TryGetValue(L(r["EntityTypeId"]),out var y)?y:0L).Where(x=>x>0);
    T.Run("INSERT INTO ticket_types(id,name,screen_menu_id,entity_types,sort) VALUES(?,?,?,?,?)",L(t["Id"]),S(t["Name"]),L(t["ScreenMenuId"]),string.Join(",",entTypes),L(t["SortOrder"]));}
   foreach(var d in Aktarma.Rows(tb,"Departments"))
    T.Run("INSERT INTO departments(id,name,ticket_type_id,sort,price_tag,screen_menu_id) VALUES(?,?,?,?,?,?)",L(d["Id"]),S(d["Name"]),L(d["TicketTypeId"]),L(d["SortOrder"]),S(d["PriceTag"]),L(d["ScreenMenuId"]));
   sum["Departman"]=Aktarma.Rows(tb,"Departments").Count;
   foreach(var st in Aktarma.Rows(tb,"States"))
    T.Run("INSERT INTO states(id,group_name,name,state_type,color) VALUES(?,?,?,?,?)",L(st["Id"]),S(st["GroupName"]),S(st["Name"]),L(st["StateType"]),Aktarma.Color(st["Color"]));
   // Native screens are built once departments and the entity type map exist. The entity-screen
   // summary entry is then overwritten with the table's total row count.
   if(nativeUi){CreateNativeScreens(T,tb,entityTypeMap);sum["Varlık ekranı"]=L(T.Get("SELECT COUNT(*) AS n FROM entity_screens")["n"]);}
   }
   if(Aktarma.TableSelected(selected,"PaymentTypes"))
   {foreach(var p in Aktarma.Rows(tb,"PaymentTypes")){var nm=S(p["Name"]).ToLower(new CultureInfo("tr-TR"));
    // Names are lowercased with the Turkish culture, so "NAKİT" becomes "nakit" and marks a cash
    // type. Account or credit wording sets account_entity.
    T.Run("INSERT INTO payment_types(id,name,color,sort,active,is_cash,account_entity) VALUES(?,?,?,?,1,?,?)",L(p["Id"]),S(p["Name"]),Aktarma.Color(p["ButtonColor"]),L(p["SortOrder"]),nm.Contains("nakit")||nm.Contains("cash")?1:0,nm.Contains("hesab")||nm.Contains("veresiye")||nm.Contains("cari")||nm.Contains("müşteri hesab")?1:0);}
   sum["Ödeme tipi"]=Aktarma.Rows(tb,"PaymentTypes").Count;}
   // Calculation types copy their method and amounts; perm is "discount" for amount-decreasing
   // types and empty otherwise. Each selector lists its calculation type ids comma-joined from the
   // link table.
   if(Aktarma.TableSelected(selected,"CalculationTypes"))
   {foreach(var c in Aktarma.Rows(tb,"CalculationTypes"))
    T.Run("INSERT INTO calc_types(id,name,method,amount,max_amount,decrease,use_plain_sum,toggle,sort,perm) VALUES(?,?,?,?,?,?,?,?,?,?)",L(c["Id"]),S(c["Name"]),L(c["CalculationMethod"]),D(c["Amount"]),D(c["MaxAmount"]),B(c["DecreaseAmount"])?1:0,B(c["UsePlainSum"])?1:0,B(c["ToggleCalculation"])?1:0,L(c["SortOrder"]),B(c["DecreaseAmount"])?"discount":"");
    var m=Aktarma.Rows(tb,"CalculationSelectorCalculationTypes");
    foreach(var x in Aktarma.Rows(tb,"CalculationSelectors"))
     T.Run("INSERT INTO calc_selectors(id,name,header,calc_types,sort) VALUES(?,?,?,?,?)",L(x["Id"]),S(x["Name"]),S(x["ButtonHeader"]).Length>0?S(x["ButtonHeader"]):S(x["Name"]),string.Join(",",m.Where(y=>L(y["CalculationSelector_Id"])==L(x["Id"])).Select(y=>L(y["CalculationType_Id"]))),L(x["SortOrder"]));
   sum["Hesaplama tipi"]=Aktarma.Rows(tb,"CalculationTypes").Count;}
   if(Aktarma.TableSelected(selected,"Users"))
   {T.Run("DELETE FROM users");T.Run("DELETE FROM roles");
    var map=new Dictionary<string,string>{
     {"MakePayment","pay"},{"MakeFastPayment","pay"},{"MakeDiscount","discount"},{"RoundPayment","discount"},
     {"ChangeTable","move"},{"MergeTickets","merge"},{"MoveOrders","move"},{"OpenWorkPeriods","workperiod"},
     {"CloseActiveWorkPeriods","workperiod"},{"CanBrowseReports","reports"},{"DisplayOldTickets","reports"}};
    var rolePermissions=Aktarma.Rows(tb,"Permissions");
    // Only permissions with Value 0 are read and translated through map, and unknown names are
    // dropped. A non-admin role with no permissions gets pay, gift and move. Every non-admin role
    // also gets "gift", and the list is then deduplicated. Admin roles get Seed.AllPerms.
    foreach(var role in Aktarma.Rows(tb,"UserRoles")){var rid=L(role["Id"]);var admin=B(role["IsAdmin"]);
     var perms=rolePermissions
      .Where(x=>L(x["UserRoleId"])==rid&&L(x["Value"])==0)
      .Select(x=>S(x["Name"]))
      .Where(map.ContainsKey)
      .Select(x=>map[x])
      .Distinct()
      .ToList();
     if(!admin&&perms.Count==0)perms=new List<string>{"pay","gift","move"};
     if(!admin)perms.Add("gift");
     T.Run("INSERT INTO roles(id,name,is_admin,perms) VALUES(?,?,?,?)",rid,S(role["Name"]),admin?1:0,admin?Seed.AllPerms:string.Join(",",perms.Distinct()));
    }
    int n=0;var seenPins=new HashSet<string>(StringComparer.Ordinal);
    // A user is skipped when the PIN is empty, matches the importing user's PIN, repeats an
    // earlier imported PIN, or refers to a role that was not imported. Only inserted users are
    // counted.
    foreach(var u in Aktarma.Rows(tb,"Users")){var pin=S(u["PinCode"]);var uRole=L(u["UserRole_Id"]);
     if(pin.Length==0)continue;
     if(currentAdmin!=null&&pin==S(currentAdmin["pin"]))continue;
     if(!seenPins.Add(pin))continue;
     if(T.Get("SELECT id FROM roles WHERE id=?",uRole)==null)continue;
     T.Run("INSERT INTO users(id,name,pin,role_id,active) VALUES(?,?,?,?,1)",L(u["Id"]),S(u["Name"]),pin,uRole);n++;}
    // The importing user's PIN is skipped above and never enters seenPins, so EnsureAdminUser
    // always re-adds that user when the PIN is not empty.
    Aktarma.EnsureAdminUser(T,currentAdmin,seenPins);
    sum["Kullanıcı"]=n;}
   // Outside native UI mode, these Samba tables are only counted in the summary; no native rows
   // are created from them.
   if(nativeUi)sum["Eski otomasyon, yazıcı ve özel raporlar"]="Yeni MimeroPOS akışına taşınmadı";
   else foreach(var t in new[]{"AppRules","AppActions","AutomationCommands","PrinterTemplates","PrintJobs","Printers","Scripts","CustomReports","States"})sum[t]=Aktarma.Rows(tb,t).Count;
   // Satış geçmişi ve çalışma dönemi
   if(Aktarma.TableSelected(selected,"Tickets")){
    // History is imported last, in the same transaction, using the maps filled above. When
    // EntityTypes was not selected those maps are empty, so entity links keep the source type id
    // and get entity id 0.
    var historySum=Aktarma.ImportHistory(T,tb,sourceKey,backupId,includeCustomers,nativeUi,entityTypeMap,entityMap);
    foreach(var kv in historySum)sum[kv.Key]=kv.Value;
   }
   var numerators=Aktarma.Rows(tb,"Numerators");
   // The first numerator whose name mentions Adisyon or Ticket can raise seq_ticket but never
   // lower it. Number 1520 over a current 900 sets 1520, while 500 leaves 900 unchanged.
   var ticketNumerator=numerators.FirstOrDefault(r=>S(r["Name"]).IndexOf("Adisyon",StringComparison.OrdinalIgnoreCase)>=0||S(r["Name"]).IndexOf("Ticket",StringComparison.OrdinalIgnoreCase)>=0);
   if(ticketNumerator!=null&&L(ticketNumerator["Number"])>long.Parse(T.Setting("seq_ticket","0"),CultureInfo.InvariantCulture))T.SetSetting("seq_ticket",L(ticketNumerator["Number"]).ToString(CultureInfo.InvariantCulture));
   T.SetSetting("imported_from","SambaPOS "+Schema.Now());
   return 0;});
  return sum;}

 /// <summary>
 /// Dumps every table in Own with all its columns, in the package shape that ImportOwn reads back.
 /// No ORDER BY is given, so rows come out in the database's default order.
 /// </summary>
 public static Dictionary<string,object> Export(Session s){
  s.Need("manage","dışa aktarma");
  var tables=new Dictionary<string,object>();
  foreach(var t in Own)tables[t]=s.T.All("SELECT * FROM "+t).Cast<object>().ToList();
  return J.Obj("format","ensaripos-v1","source","MimeroPOS Web "+App.Version,"exportedAt",Schema.Now(),"tenant",s.T.Code,"tables",tables);
 }
 /// <summary>
 /// Replaces each Own table present in the package, in Own order, inside one T.Tx call: delete,
 /// then insert every row using its lowercase-and-underscore keys as columns. The summary counts
 /// package rows, including skipped ones.
 /// </summary>
 static Dictionary<string,object> ImportOwn(Session s,Dictionary<string,object> tb){
  var T=s.T;var sum=new Dictionary<string,object>();
  var me=T.Get("SELECT name,pin FROM users WHERE id=?",s.UserId);
  // Settings whose key starts with "callerid" survive the import. They are read before the
  // transaction, skipped in the package rows, and written back after the tables are reloaded.
  var callerSettings=T.All("SELECT k,v FROM settings WHERE k LIKE 'callerid%'").ToDictionary(r=>S(r["k"]),r=>S(r["v"]),StringComparer.Ordinal);
  T.Tx<int>(()=>{
   foreach(var t in Own){
    if(!tb.ContainsKey(t))continue;
    T.Run("DELETE FROM "+t);
    var rows=Rows(tb,t);
    foreach(var r in rows){
     if(t=="settings"&&J.S(r,"k").StartsWith("callerid"))continue;
     var cols=r.Keys.Where(k=>Regex.IsMatch(k,"^[a-z_]+$")).ToList();if(cols.Count==0)continue;
     T.Run("INSERT INTO "+t+"("+string.Join(",",cols)+") VALUES("+string.Join(",",cols.Select(_=>"?"))+")",cols.Select(c=>r[c]).ToArray());
    }
    sum[t]=rows.Count;}
   foreach(var pair in callerSettings)T.SetSetting(pair.Key,pair.Value);
   // Yedek kendi kullanıcı kümesini getirse kullanım yaptığı oturum hemen geçersiz kılmasın.
   if(me!=null)
   {var role=T.Get("SELECT id FROM roles WHERE is_admin=1 ORDER BY id LIMIT 1");var rid=role==null?T.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)",Seed.AllPerms):L(role["id"]);
    var existing=T.Get("SELECT id FROM users WHERE pin=?",S(me["pin"]));
    if(existing==null)T.Insert("INSERT INTO users(name,pin,role_id,active) VALUES(?,?,?,1)",S(me["name"])+" (MimeroPOS)",S(me["pin"]),rid);
    else T.Run("UPDATE users SET role_id=?,active=1 WHERE id=?",rid,L(existing["id"]));}
   return 0;});
  return sum;
 }
}
}
