// Stand-in for the backup storage and account server that XspHandler/XSPManager (009) and the engine's meta functions talk to.
// One URL, POST, the operation in the Action header; always HTTP 200 with errorCode and errorMessage headers.
// Stored files live under <data>/store/<destination>; they are served as download links at /files/<destination>.
// Accounts, machines and the policy come from <data>/accounts.xml, machines.xml and policy.xml; a machine's encryption setting is kept in encryption.xml.
// What each upload said of a stored file and the older versions kept in <data>/versions/ are listed in <data>/files.txt, read at start;
// pictures' thumbnails are kept apart from the machine's files, in <data>/thumbs/.
//   mono StorageServer.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

static class StorageServer
{
    static string _data, _store, _baseUrl;

    static void Main(string[] args)
    {
        _data = Path.GetFullPath(args[1]);
        _store = Path.Combine(_data, "store");
        Directory.CreateDirectory(_store);
        Load();
        _baseUrl = "http://127.0.0.1:" + args[0] + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(_baseUrl);
        listener.Start();
        Console.WriteLine("listening on " + _baseUrl);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            new System.Threading.Thread(() =>
            {
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    try { Reply(ctx, 2017, ex.Message, ""); } catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }
    }

    static void Reply(HttpListenerContext ctx, int code, string message, string body)
    {
        ctx.Response.StatusCode = 200;
        ctx.Response.Headers["errorCode"] = code.ToString();
        ctx.Response.Headers["errorMessage"] = message;
        byte[] data = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
    }

    // Destinations arrive with / or \ and may carry a drive colon; stored relative to the store folder.
    static string Rel(string path) { return path.Replace('\\', '/').Replace(":", "").TrimStart('/'); }
    static string Stored(string path) { return Path.Combine(_store, Rel(path)); }
    // A picture's thumbnail, kept apart from the machine's files.
    static string Thumb(string path) { return Path.Combine(_data, "thumbs", Rel(path)); }
    // A block-level delta (flag BlockLevel 64 without BlockSource 1024) is kept beside its base as <path>.zxd, listed under the path.
    static string Stored(string path, string flags) { return Stored(path) + ((long.Parse(flags ?? "0") & 1088) == 64 ? ".zxd" : ""); }

    static XmlElement Account(string email)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(Path.Combine(_data, "accounts.xml"));
        return doc.SelectNodes("Accounts/Account").Cast<XmlElement>().FirstOrDefault(a => a.GetAttribute("Email") == email);
    }

    static string SH1(string user, string password, string timeStamp)
    {
        using (SHA1 sha = SHA1.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(user + password + timeStamp))).Replace("-", "").ToLowerInvariant();
    }

    // 0, 2001 (no such user) or 2007 (wrong password).
    static int Check(string email, Func<string, bool> passwordMatches)
    {
        XmlElement account = Account(email);
        if (account == null) return 2001;
        return passwordMatches(account.GetAttribute("Password")) ? 0 : 2007;
    }

    static void Handle(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        // while <data>/offline.txt exists the server is out of reach (an outage, keeping what it holds)
        if (File.Exists(Path.Combine(_data, "offline.txt")))
        {
            ctx.Response.StatusCode = 503;
            ctx.Response.Close();
            return;
        }
        if (req.HttpMethod == "GET" || req.HttpMethod == "HEAD")
        {
            ServeFile(ctx);
            return;
        }
        string action = req.Headers["Action"] ?? "";
        byte[] body;
        using (MemoryStream ms = new MemoryStream())
        {
            req.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }
        if (req.Headers["Email"] != null)
        {
            string email = req.Headers["Email"], ts = req.Headers["TimeStamp"];
            int auth = Check(email, pw => SH1(email, pw, ts) == req.Headers["passWord"]);
            if (auth != 0) { Reply(ctx, auth, "Authentication failed", ""); return; }
        }
        switch (action)
        {
            case "PutChunkedFile": case "PutCSEFile": case "PutData":
                {
                    string name = Encoding.UTF8.GetString(Convert.FromBase64String(req.Headers["fileName"]));
                    string dest = req.Headers["IsThumbnail"] == "True" ? Thumb(name) : Stored(name, req.Headers["FileFlags"]);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (FileStream fs = new FileStream(dest + ".part", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        fs.Seek(long.Parse(req.Headers["chunkOffset"]), SeekOrigin.Begin);
                        fs.Write(body, 0, body.Length);
                    }
                    if (req.Headers["isLast"] == "True")
                    {
                        KeepVersion(dest);
                        File.Move(dest + ".part", dest);
                        Described(dest, req.Headers["FileFlags"], req.Headers["FileAttributes"], req.Headers["fileUnCompressedSize"], req.Headers["ModificationDate"]);
                        if (action == "PutData" && Path.GetFileName(dest) == "ZArchive.zip") // the settings archive: ListMachines gives its URL and key
                            Machine(req.Headers["MachineGUID"], m => { m.SetAttribute("DataURL", _baseUrl + "files/" + Uri.EscapeUriString(Rel(dest.Substring(_store.Length)))); m.SetAttribute("MachineKey", req.Headers["MachineKey"] ?? "0"); });
                    }
                    Reply(ctx, 0, "", "");
                    return;
                }
            case "PutFullFiles": case "UploadThumbs":
                {
                    int xmlLength = int.Parse(req.Headers["FilesXMLLength"]);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Encoding.UTF8.GetString(body, 0, xmlLength));
                    StringBuilder result = new StringBuilder("<Files>");
                    foreach (XmlNode file in doc.SelectNodes("Files/File"))
                    {
                        string dest = action == "UploadThumbs" ? Thumb(file["fileDestination"].InnerText) : Stored(file["fileDestination"].InnerText, file["nFileFlags"].InnerText);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        KeepVersion(dest);
                        using (FileStream fs = new FileStream(dest, FileMode.Create))
                            fs.Write(body, xmlLength + int.Parse(file["offset"].InnerText), int.Parse(file["fileSize"].InnerText));
                        Described(dest, file["nFileFlags"].InnerText, file["nFilesAttributes"].InnerText, file["fileUnCompressedSize"].InnerText, file["lModificationDate"].InnerText);
                        result.Append("<File>0</File>");
                    }
                    Reply(ctx, 0, "", result.Append("</Files>").ToString());
                    return;
                }
            case "Delete": case "Remove": case "Rename":
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Encoding.UTF8.GetString(body));
                    string[] meta;
                    foreach (XmlElement file in doc.SelectNodes("Files/File"))
                    {
                        if (action == "Rename") // the engine renames by source path: its files are in slot 0
                        {
                            string from = Path.GetFullPath(Stored("0/" + Rel(file.GetAttribute("Path")))), to = Path.GetFullPath(Stored("0/" + Rel(file.GetAttribute("NewPath"))));
                            Directory.CreateDirectory(Path.GetDirectoryName(to));
                            File.Move(from, to);
                            if (_meta.TryRemove(from, out meta))
                                _meta[to] = meta;
                        }
                        else
                        {
                            // by the stored destination, or by the source path (the machine's file in slot 0, or every file of a folder)
                            string stored = Path.GetFullPath(ByPathHash(file.InnerText) ?? Stored(file.InnerText));
                            if (!File.Exists(stored) && !Directory.Exists(stored))
                                stored = Path.GetFullPath(Stored("0/" + Rel(file.InnerText)));
                            foreach (string f in Directory.Exists(stored) ? Directory.GetFiles(stored, "*", SearchOption.AllDirectories) : new[] { stored })
                            {
                                File.Delete(f);
                                _meta.TryRemove(f, out meta);
                            }
                        }
                    }
                    Save();
                    Reply(ctx, 0, "", "");
                    return;
                }
            case "DeDuplicationCheck":
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Encoding.UTF8.GetString(body));
                    Dictionary<string, string> held = StoredFiles().GroupBy(f => Sha256(f)).ToDictionary(g => g.Key, g => Rel(g.First().Substring(_store.Length)));
                    StringBuilder result = new StringBuilder("<Files>");
                    foreach (XmlNode file in doc.SelectNodes("Files/File"))
                    {
                        string hash = file["fileHash"].InnerText.ToLowerInvariant(), id;
                        bool found = hash.Length > 0 && held.TryGetValue(hash, out id);
                        result.Append("<File ID=\"" + SecurityElement.Escape(found ? held[hash] : "") + "\">" + (found ? 2020 : 2021) + "</File>");
                    }
                    Reply(ctx, 0, "", result.Append("</Files>").ToString());
                    return;
                }
            case "GetUserListOfFiles":
                {
                    StringBuilder result = new StringBuilder("<Files>");
                    foreach (string f in StoredFiles())
                        result.Append("<File><fileDestination>" + SecurityElement.Escape(Rel(f.Substring(_store.Length))) + "</fileDestination><fileSize>" + new FileInfo(f).Length + "</fileSize></File>");
                    Reply(ctx, 0, "", result.Append("</Files>").ToString());
                    return;
                }
        }
        Meta(ctx, action, Encoding.UTF8.GetString(body));
    }

    // What an upload said of a stored file (flags, attributes, original size), and the older versions (kept path -> stored path).
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string[]> _meta = new System.Collections.Concurrent.ConcurrentDictionary<string, string[]>();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _versions = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

    static void Described(string dest, string flags, string attributes, string size, string mdate)
    {
        dest = Path.GetFullPath(dest);
        _meta[dest] = new[] { flags ?? "0", attributes ?? "0", string.IsNullOrEmpty(size) || size == "0" ? new FileInfo(dest).Length.ToString() : size };
        if (long.Parse(mdate ?? "0") > 0)
            File.SetLastWriteTimeUtc(dest, DateTime.FromFileTimeUtc(long.Parse(mdate)));
        Save();
    }

    // <data>/files.txt, a line each: "M <path> <flags> <attributes> <size>" or "V <kept path> <path>", paths under the data folder, tab-separated.
    static void Save()
    {
        lock (_versions)
            File.WriteAllLines(Path.Combine(_data, "files.txt"), _meta.Select(m => "M\t" + m.Key.Substring(_data.Length + 1) + "\t" + string.Join("\t", m.Value))
                .Concat(_versions.Select(v => "V\t" + v.Key.Substring(_data.Length + 1) + "\t" + v.Value.Substring(_data.Length + 1))));
    }

    static void Load()
    {
        foreach (string[] line in DataFile("files.txt").Split('\n').Select(l => l.Split('\t')))
            if (line[0] == "M")
                _meta[Path.Combine(_data, line[1])] = line.Skip(2).ToArray();
            else if (line[0] == "V")
                _versions[Path.Combine(_data, line[1])] = Path.Combine(_data, line[2]);
    }

    static void KeepVersion(string dest)
    {
        dest = Path.GetFullPath(dest);
        if (!File.Exists(dest))
            return;
        string kept = Path.Combine(_data, "versions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(kept));
        File.Move(dest, kept);
        _versions[kept] = dest;
        if (_meta.ContainsKey(dest))
            _meta[kept] = _meta[dest];
    }

    // A stored file's older versions by date, then the file itself.
    static IEnumerable<string> Versions(string f)
    {
        return _versions.Where(v => v.Value == f).Select(v => v.Key).OrderBy(File.GetLastWriteTimeUtc).Concat(new[] { f });
    }

    // The engine purges a deleted file by the id of its source path ('\' as '/', no ':'; its destination is 0/ and that
    // path without a leading '/'): PathHash.
    static string ByPathHash(string name)
    {
        return StoredFiles().FirstOrDefault(f => Named(f) != null && new[] { Named(f), "/" + Named(f) }.Any(p => PathHash(p) == name));
    }

    // The machine's backed-up files are stored in the slot 0/ (the engine's DestinationPath "0/<path>"); the client names them
    // without it (its source path without ':'), in what it lists, downloads, hashes and renames. null: not in the slot.
    static string Named(string stored)
    {
        string slot = Path.Combine(_store, "0") + "/";
        return stored.StartsWith(slot) ? stored.Substring(slot.Length) : null;
    }

    static IEnumerable<string> StoredFiles()
    {
        return Directory.GetFiles(_store, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".part"));
    }

    static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // The 64-bit id the client's HashGenerator gives a path: the first 8 bytes of its MD5 (UTF-8).
    static string PathHash(string path)
    {
        using (MD5 md5 = MD5.Create())
            return BitConverter.ToUInt64(md5.ComputeHash(Encoding.UTF8.GetBytes(path)), 0).ToString();
    }

    static string Field(XmlDocument doc, string name)
    {
        XmlNode node = doc.SelectSingleNode("Root/Settings/" + name);
        return node == null ? null : node.InnerText;
    }

    // The meta functions: the body is the client's <Root><Settings>…</Settings></Root>; the reply body is the fragment the
    // client puts in Response/Message.
    static void Meta(HttpListenerContext ctx, string action, string xml)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        // the reports are kept as they came, one request a line, in <data>/<action>.xml
        if (action == "StatusReport" || action.StartsWith("FilesReport"))
            lock (_meta) File.AppendAllText(Path.Combine(_data, action + ".xml"), xml.Replace("\n", "") + "\n");
        string email = Field(doc, "AccountEmail") ?? Field(doc, "Email");
        string password = Field(doc, "AccountPassWord") ?? Field(doc, "Password");
        int signup = action.StartsWith("SignupAndActivate") ? Signup(email, password, Field(doc, "AccountToken")) : 0;
        if (signup != 0) { Reply(ctx, signup, "Signup refused", ""); return; }
        // a request that names no account is refused (no such user), but the machine statistics (their account is a Username)
        if (email != null || action != "SendMachineStatistics")
        {
            int auth = Check(email, pw => pw == password);
            if (auth != 0) { Reply(ctx, auth, "Authentication failed", ""); return; }
        }
        long used = StoredFiles().Sum(f => new FileInfo(f).Length);
        XmlElement account = email == null ? null : Account(email);
        string capacity = account == null ? "0" : account.GetAttribute("Capacity");
        string body = Cold(action, doc);
        switch (body == null ? action : "")
        {
            case "Activate": case "SignupAndActivate": case "SignupAndActivateByToken": case "MigrateMachine": case "GetUserInfo":
                // migrating moves the old machine's entry (GUID) to the new GUID, then answers as an activation
                if (action == "MigrateMachine")
                {
                    if (!Machine(Field(doc, "GUID"), m => m.SetAttribute("GUID", Field(doc, "NewGUID")))) { Reply(ctx, 2027, "No such machine", ""); return; }
                }
                else if (action != "GetUserInfo")
                    AddMachine(Field(doc, "GUID"), Field(doc, "ComputerName"));
                body = "<root><User><UsedSpace>" + used + "</UsedSpace><Capacity>" + capacity + "</Capacity><ColdUsedSpace>0</ColdUsedSpace><ColdCapacity>-1</ColdCapacity>"
                    + "<IsAdmin>true</IsAdmin><AllowNonLocalDrives>true</AllowNonLocalDrives><AllowCustomEncryption>true</AllowCustomEncryption></User>"
                    + "<Plan><SubFreq>0</SubFreq><Type>0</Type><Capacity>" + capacity + "</Capacity><ColdCapacity>-1</ColdCapacity><IsPremium>false</IsPremium></Plan>"
                    + "<Account><UsedSpace>" + used + "</UsedSpace><ColdUsedSpace>0</ColdUsedSpace><RegEndDate>" + DateTime.UtcNow.AddDays(30).ToFileTimeUtc() + "</RegEndDate></Account>"
                    + "<Machines><Machine><UsedSpace>" + used + "</UsedSpace><ColdUsedSpace>0</ColdUsedSpace><Capacity>" + capacity + "</Capacity><ColdCapacity>-1</ColdCapacity></Machine></Machines></root>";
                break;
            case "ListMachines": case "ListMachinesWithToken":
                body = DataFile("machines.xml");
                break;
            case "GetMachinePolicy":
                body = DataFile("policy.xml");
                break;
            case "GetUserMachinesInfo":
                body = DataFile("machines.xml");
                break;
            case "GetDeletedFiles": // the stored files that deleted.txt names
                body = "<Files>" + string.Concat(Deleted().Where(n => n.Length > 0 && File.Exists(Stored("0/" + n))).Select(n => Entry(n, Stored("0/" + n), 8))) + "</Files>";
                break;
            case "SetMachineEncryption":
                File.WriteAllText(Path.Combine(_data, "encryption.xml"), xml);
                break;
            case "RemoteRestore": // the restore requested through the account: <data>/remoterestore.xml
                body = DataFile("remoterestore.xml");
                break;
            case "GetUserFlags": // the account's Flags, BuildNo and URL in accounts.xml
                body = "<Flags>" + (account.GetAttribute("Flags") == "" ? "0" : account.GetAttribute("Flags")) + "</Flags><root><BuildNo>" + SecurityElement.Escape(account.GetAttribute("BuildNo"))
                    + "</BuildNo><URL>" + SecurityElement.Escape(account.GetAttribute("URL")) + "</URL></root>";
                break;
            case "ArchiveMachine": // Status 2 (archived): ListMachines passes over it
                if (!Machine(Field(doc, "GUID"), m => m.SetAttribute("Status", "2")))
                { Reply(ctx, 2027, "No such machine", ""); return; }
                break;
            case "ListFiles":
                {
                    // the machine's folders are in the slot 0/ (named without it), cold storage's under "Cold Storage/", listed at the root
                    string folder = Rel(Field(doc, "Path") ?? "");
                    string dir = Path.Combine(_store, folder.StartsWith("Cold Storage") ? folder : Path.Combine("0", folder));
                    StringBuilder sb = new StringBuilder("<Files IsThereMore=\"false\">");
                    string[] deleted = Deleted();
                    if (folder == "" && Directory.Exists(Path.Combine(_store, "Cold Storage")))
                        sb.Append("<File Path=\"Cold Storage\" Size=\"0\" M_Date=\"0\" Flag=\"1\"/>");
                    if (Directory.Exists(dir))
                    {
                        foreach (string d in Directory.GetDirectories(dir))
                            sb.Append("<File Path=\"" + SecurityElement.Escape(Path.GetFileName(d)) + "\" Size=\"0\" M_Date=\"0\" Flag=\"1\"/>");
                        foreach (string f in Directory.GetFiles(dir).Where(f => !f.EndsWith(".part")))
                            sb.Append(Entry(Path.GetFileName(f), f, deleted.Contains(Named(f)) ? 8 : 0));
                    }
                    body = sb.Append("</Files>").ToString();
                    break;
                }
            case "LMF": // the machine's uploaded files that are missing from the store, paged by Index and Limit
                {
                    string[] lost = Lost();
                    int index = int.Parse(Field(doc, "Index") ?? "0"), limit = int.Parse(Field(doc, "Limit") ?? "1000");
                    body = "<Files IsThereMore=\"" + (lost.Length > (index + 1) * limit).ToString().ToLower() + "\">"
                        + string.Concat(lost.Skip(index * limit).Take(limit).Select(f => "<File Path=\"" + SecurityElement.Escape(Named(f)) + "\"/>")) + "</Files>";
                    break;
                }
            case "CMF": // the lost files are confirmed (to be uploaded again): LMF no longer lists them
                {
                    string[] meta;
                    foreach (string f in Lost())
                        _meta.TryRemove(f, out meta);
                    Save();
                    break;
                }
            case "ListFileVersions": // the older versions the stand-in keeps, then the current one
                {
                    string hash = Field(doc, "FILE_HASH");
                    string f = StoredFiles().FirstOrDefault(s => Named(s) != null && PathHash(Named(s)) == hash);
                    IEnumerable<string> versions = f == null ? new string[0] : Versions(f);
                    body = "<Versions>" + string.Concat(versions.Select((v, i) => "<Version Size=\"" + Size(v) + "\" V_Number=\"" + (i + 1) + "\" M_Date=\"" + File.GetLastWriteTime(v).ToFileTime() + "\"/>")) + "</Versions>";
                    break;
                }
            case "Download": case "DownloadRange": case "DownloadCold": case "DownloadRangeCold":
                {
                    HashSet<string> hashes = new HashSet<string>(doc.SelectNodes("Root/Settings/Files/File").Cast<XmlNode>().Select(n => n.InnerText.Trim()));
                    string number = Field(doc, "V_Number");
                    StringBuilder sb = new StringBuilder("<Files IsThereMore=\"false\">");
                    // the machine's files (and for a date range their older versions too), named without the slot
                    foreach (string current in StoredFiles().Concat(action.Contains("Range") ? _versions.Keys : Enumerable.Empty<string>()))
                    {
                        string stored = _versions.ContainsKey(current) ? _versions[current] : current, rel = Named(stored);
                        // a version restore: the version V_Number names, numbered as ListFileVersions numbers them
                        string f = number == null ? current : Versions(current).ElementAtOrDefault(int.Parse(number) - 1);
                        if (rel == null || f == null)
                            continue;
                        rel = rel.EndsWith(".zxd") ? rel.Substring(0, rel.Length - 4) : rel;
                        string[] parts = rel.Split('/');
                        if (!Enumerable.Range(1, parts.Length).Any(n => hashes.Contains(PathHash(string.Join("/", parts, 0, n)))))
                            continue;
                        long size = new FileInfo(f).Length;
                        string[] meta = _meta.ContainsKey(f) ? _meta[f] : new[] { "0", "0", size.ToString() };
                        string url = f == stored ? "files/" + Uri.EscapeUriString(Rel(f.Substring(_store.Length))) : "versions/" + Path.GetFileName(f);
                        sb.Append("<File Path=\"" + SecurityElement.Escape(rel) + "\" URL=\"" + SecurityElement.Escape(_baseUrl + url) + "\" M_date=\""
                            + File.GetLastWriteTime(f).ToFileTime() + "\" Flag=\"" + meta[0] + "\" Att=\"" + meta[1] + "\" C_Size=\"" + size + "\" O_Size=\"" + meta[2] + "\"/>");
                    }
                    body = sb.Append("</Files>").ToString();
                    break;
                }
        }
        Reply(ctx, 0, "", body ?? "");
    }

    // Cold storage: a job lists the files under "Cold Storage/" (paths without it); StartRestoreCold makes them ready
    // <data>/colddelay.txt seconds later (0 if absent); ListCompletedCold answers the ready ones until their ID is confirmed;
    // AbortFiles/AbortJob drop them (an aborted job's ID is added to <data>/abortedjobs.txt). null: not a cold-storage action.
    class ColdItem { public int ID; public string Rel, Stored; public DateTime Ready = DateTime.MaxValue; public bool Done; }
    static readonly Dictionary<string, List<ColdItem>> _jobs = new Dictionary<string, List<ColdItem>>();

    static string Cold(string action, XmlDocument doc)
    {
        string job = Field(doc, "JobID");
        lock (_jobs)
        {
            List<ColdItem> items = job != null && _jobs.ContainsKey(job) ? _jobs[job] : new List<ColdItem>();
            Func<string, IEnumerable<int>> ids = name => (Field(doc, name) ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
            switch (action)
            {
                case "DownloadMultipleCold": case "DownloadMultipleColdRange":
                    {
                        if (!_jobs.ContainsKey(job ?? "-1"))
                            _jobs[job = (_jobs.Count + 1).ToString()] = items;
                        HashSet<string> hashes = new HashSet<string>(doc.SelectNodes("Root/Settings/Files/File").Cast<XmlNode>().Select(n => n.InnerText.Trim()));
                        string cold = Path.Combine(_store, "Cold Storage");
                        StringBuilder sb = new StringBuilder("<JobID>" + job + "</JobID><Files IsThereMore=\"false\">");
                        foreach (string f in Directory.Exists(cold) ? Directory.GetFiles(cold, "*", SearchOption.AllDirectories) : new string[0])
                        {
                            string rel = Rel(f.Substring(cold.Length));
                            string[] parts = rel.Split('/');
                            // the client asks for the whole cold storage (its top folder ticked) by the id 0
                            if (!hashes.Contains("0") && !Enumerable.Range(1, parts.Length).Any(n => hashes.Contains(PathHash(string.Join("/", parts, 0, n)))))
                                continue;
                            ColdItem item = items.FirstOrDefault(i => i.Rel == rel);
                            if (item == null)
                                items.Add(item = new ColdItem { ID = items.Count + 1, Rel = rel, Stored = f });
                            long size = new FileInfo(f).Length;
                            sb.Append("<File Path=\"" + SecurityElement.Escape(rel) + "\" M_date=\"" + File.GetLastWriteTime(f).ToFileTime() + "\" Flag=\"262144\" Att=\"0\" C_Size=\""
                                + size + "\" O_Size=\"" + size + "\" ID=\"" + item.ID + "\"/>");
                        }
                        return sb.Append("</Files>").ToString();
                    }
                case "StartRestoreCold":
                    {
                        string delay = DataFile("colddelay.txt").Trim();
                        HashSet<int> skip = new HashSet<int>(ids("Skip"));
                        foreach (ColdItem i in items)
                            if (skip.Contains(i.ID)) i.Done = true;
                            else i.Ready = DateTime.UtcNow.AddSeconds(delay.Length > 0 ? double.Parse(delay) : 0);
                        return "";
                    }
                case "ListCompletedCold":
                    {
                        items.Where(i => ids("FileIDs").Contains(i.ID)).ToList().ForEach(i => i.Done = true);
                        List<ColdItem> ready = items.Where(i => !i.Done && i.Ready <= DateTime.UtcNow).ToList();
                        StringBuilder sb = new StringBuilder("<Files IsThereMore=\"" + items.Any(i => !i.Done && !ready.Contains(i)).ToString().ToLower() + "\">");
                        foreach (ColdItem i in ready)
                            sb.Append("<File Path=\"" + SecurityElement.Escape(i.Rel) + "\" Flag=\"262144\" Status=\"1\" URL=\"" + SecurityElement.Escape(_baseUrl + "files/" + Uri.EscapeUriString(Rel(i.Stored.Substring(_store.Length))))
                                + "\" ID=\"" + i.ID + "\" Start=\"0\" End=\"0\"/>");
                        return sb.Append("</Files>").ToString();
                    }
                case "AbortFiles":
                    items.Where(i => ids("Files").Contains(i.ID)).ToList().ForEach(i => i.Done = true);
                    return "";
                case "AbortJob":
                    _jobs.Remove(job ?? "");
                    File.AppendAllText(Path.Combine(_data, "abortedjobs.txt"), job + "\n");
                    return "";
            }
        }
        return null;
    }

    // An activated machine joins <data>/machines.xml, which ListMachines answers.
    static void AddMachine(string guid, string name)
    {
        lock (_data)
        {
            XmlDocument machines = new XmlDocument();
            machines.LoadXml(DataFile("machines.xml") == "" ? "<Machines/>" : DataFile("machines.xml"));
            if (string.IsNullOrEmpty(guid) || machines.SelectSingleNode("Machines/Machine[@GUID='" + guid + "']") != null)
                return;
            XmlElement machine = machines.CreateElement("Machine");
            machine.SetAttribute("GUID", guid);
            machine.SetAttribute("Status", "0");
            machine.SetAttribute("ComputerName", name ?? "");
            foreach (string zero in new[] { "UsedSpace", "ColdUsedSpace", "LastActivityDate", "MachineKey" })
                machine.SetAttribute(zero, "0");
            machine.SetAttribute("DataURL", "");
            machines.DocumentElement.AppendChild(machine);
            machines.Save(Path.Combine(_data, "machines.xml"));
        }
    }

    // files the machine has deleted (<data>/deleted.txt, one path a line, named without the slot) carry the Deleted flag (8)
    static string[] Deleted()
    {
        return DataFile("deleted.txt").Split('\n').Select(l => l.Trim()).ToArray();
    }

    // A stored file's size as uploaded, and its entry in a listing under the given name.
    static string Size(string f)
    {
        return _meta.ContainsKey(f) ? _meta[f][2] : new FileInfo(f).Length.ToString();
    }

    static string Entry(string name, string f, int flag)
    {
        return "<File Path=\"" + SecurityElement.Escape(name) + "\" Size=\"" + Size(f) + "\" M_Date=\"" + File.GetLastWriteTime(f).ToFileTime() + "\" Flag=\"" + flag + "\"/>";
    }

    // The machine's files that were uploaded (described) and are gone from the store, not by Delete/Remove/Rename.
    static string[] Lost()
    {
        return _meta.Keys.Where(f => Named(f) != null && !File.Exists(f)).OrderBy(f => f).ToArray();
    }

    // Changes the machine of that GUID in <data>/machines.xml; false if there is none.
    static bool Machine(string guid, Action<XmlElement> change)
    {
        lock (_data)
        {
            XmlDocument machines = new XmlDocument();
            machines.LoadXml(DataFile("machines.xml") == "" ? "<Machines/>" : DataFile("machines.xml"));
            XmlElement machine = machines.SelectNodes("Machines/Machine").Cast<XmlElement>().FirstOrDefault(m => m.GetAttribute("GUID") == guid);
            if (machine == null)
                return false;
            change(machine);
            machines.Save(Path.Combine(_data, "machines.xml"));
            return true;
        }
    }

    // SignupAndActivate adds a new account (2035 if the email is used); SignupAndActivateByToken takes only a token that an
    // account in accounts.xml carries (its Token attribute; 2001 otherwise) and adds the account if missing. A new account
    // gets the plan of the token's account, or of the first one.
    static int Signup(string email, string password, string token)
    {
        lock (_data)
        {
            XmlDocument accounts = new XmlDocument();
            accounts.Load(Path.Combine(_data, "accounts.xml"));
            List<XmlElement> all = accounts.SelectNodes("Accounts/Account").Cast<XmlElement>().ToList();
            XmlElement plan = token == null ? all.FirstOrDefault() : all.FirstOrDefault(a => a.GetAttribute("Token") != "" && a.GetAttribute("Token") == token);
            bool exists = all.Any(a => a.GetAttribute("Email") == email);
            if (token == null && exists) return 2035;
            if (token != null && plan == null) return 2001;
            if (exists) return 0;
            XmlElement account = accounts.CreateElement("Account");
            account.SetAttribute("Email", email);
            account.SetAttribute("Password", password);
            account.SetAttribute("Capacity", plan == null ? "0" : plan.GetAttribute("Capacity"));
            accounts.DocumentElement.AppendChild(account);
            accounts.Save(Path.Combine(_data, "accounts.xml"));
            return 0;
        }
    }

    static string DataFile(string name)
    {
        string path = Path.Combine(_data, name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    // A stored file at /files/<destination>, with Content-Length, Accept-Ranges and Range: bytes=a-b.
    static void ServeFile(HttpListenerContext ctx)
    {
        string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
        string path = rel.StartsWith("/files/") ? Stored(rel.Substring("/files/".Length)) : rel.StartsWith("/versions/") ? Path.Combine(_data, "versions", Path.GetFileName(rel)) : null;
        if (path == null || !File.Exists(path))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }
        long length = new FileInfo(path).Length, from = 0, to = length - 1;
        string range = ctx.Request.Headers["Range"];
        ctx.Response.AddHeader("Accept-Ranges", "bytes");
        if (range != null && range.StartsWith("bytes="))
        {
            string[] ab = range.Substring(6).Split('-');
            from = long.Parse(ab[0]);
            if (ab[1].Length > 0) to = Math.Min(long.Parse(ab[1]), length - 1);
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + length);
        }
        ctx.Response.ContentLength64 = to - from + 1;
        if (ctx.Request.HttpMethod == "GET")
            using (FileStream fs = File.OpenRead(path))
            {
                fs.Seek(from, SeekOrigin.Begin);
                byte[] buffer = new byte[81920];
                long left = to - from + 1;
                int read;
                while (left > 0 && (read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    ctx.Response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        ctx.Response.Close();
    }
}
