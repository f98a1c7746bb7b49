using System.Text;
using MimeKit;
using Microsoft.Data.Sqlite;

namespace Caldabex.Core;

/// <summary>Sqlite-backed storage for accounts, folders and message headers</summary>
public sealed class MailStore : IDisposable
{
    private readonly SqliteConnection db;
    private readonly SecretProtector secrets;
    // transaction nesting depth, so nested calls join the outer transaction
    private int txDepth;
    private readonly string dataDir;
    /// <summary>
    /// Monitor locks are re-entrant, so a method that takes gate can call others that take it too.
    /// InTransaction depends on this.
    /// </summary>
    private readonly object gate = new();   // all access serialized, one shared connection

    /// <summary>Filename of the live database inside DataDir. A restore file named <see cref="RestoreFileName"/>
    /// waiting in the same folder is swapped in on next startup instead of going through the API</summary>
    public const string DbFileName = "caldabex.db";
    /// <summary>Staging name for a pending restore. Never ends in "-wal" or "-shm", so replacing the
    /// database can never pick up a stale sidecar meant for a *different* file and corrupt everything.
    /// No other sidecar suffix is reserved: do not store unrelated files with these names here,
    /// they would be moved away with the old database the next time a restore is applied.</summary>
    private const string RestoreFileName = "caldabex.restore.db";

    /// <summary>
    /// The column order here must match the indexes ReadHeader reads, so a column added here goes
    /// in the same position there.
    /// </summary>
    private const string messageColumns =
        "m.id,m.account_id,m.folder_id,m.uid,m.message_id,m.in_reply_to,m.refs,m.subject,m.from_name,m.from_addr," +
        "m.to_list,m.cc_list,m.date,m.size,m.is_read,m.is_flagged,m.has_attach,m.preview";

    private HashSet<string>? ownAddresses;  //pour ne pas se collecter soi-même

    /// <summary>
    /// The column order must match the indexes in ReadContact.
    /// </summary>
    private const string contactColumns = "id,email,name,sent_count,recv_count,last_used,saved";

    public string DataDir => dataDir;

    public MailStore(string dataDir)
    {
        this.dataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        secrets = new SecretProtector(dataDir);
        db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataDir, DbFileName),
            Pooling = false  // force maximum, evite de pointer sur un vide apres avoir remplace le fichier...
        }.ToString());
        db.Open();
        Exec("PRAGMA journal_mode=WAL");
        Exec("PRAGMA synchronous=NORMAL");
        Exec("PRAGMA foreign_keys=ON");
        CreateSchema();

        AddColumnIfMissing("accounts", "servertrash", "INTEGER NOT NULL DEFAULT 0");
        // The backfill only runs on the start that adds the column. Later starts leave existing
        // dates alone.
        if (AddColumnIfMissing("seen", "dated", "INTEGER NOT NULL DEFAULT 0"))
        {
            // keys seen before the column existed count as seen now
            Exec("UPDATE seen SET dated=@now", ("now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        }
        AddColumnIfMissing("accounts", "oauth", "INTEGER NOT NULL DEFAULT 0");

        PrepareContacts();
    }

    /// <summary>Creates the tables a new database lacks; user_version 4 marks the layout that backups are checked for</summary>
    private void CreateSchema()
    {
        Exec("CREATE TABLE IF NOT EXISTS settings(name TEXT PRIMARY KEY,value TEXT)");
        Exec("CREATE TABLE IF NOT EXISTS accounts(id INTEGER PRIMARY KEY,name TEXT NOT NULL DEFAULT '',email TEXT NOT NULL DEFAULT ''," +
            "display TEXT NOT NULL DEFAULT '',protocol INTEGER NOT NULL DEFAULT 0,inhost TEXT NOT NULL DEFAULT '',inport INTEGER NOT NULL DEFAULT 0," +
            "insecurity INTEGER NOT NULL DEFAULT 0,inuser TEXT NOT NULL DEFAULT '',inpassword TEXT NOT NULL DEFAULT '',leave INTEGER NOT NULL DEFAULT 1," +
            "smtphost TEXT NOT NULL DEFAULT '',smtpport INTEGER NOT NULL DEFAULT 0,smtpsecurity INTEGER NOT NULL DEFAULT 0,smtpuser TEXT NOT NULL DEFAULT ''," +
            "smtppassword TEXT NOT NULL DEFAULT '',signature TEXT NOT NULL DEFAULT '',sort INTEGER NOT NULL DEFAULT 0,bcc TEXT NOT NULL DEFAULT '')");
        Exec("CREATE TABLE IF NOT EXISTS folders(id INTEGER PRIMARY KEY,account_id INTEGER NOT NULL REFERENCES accounts(id) ON DELETE CASCADE," +
            "name TEXT NOT NULL,path TEXT,kind INTEGER NOT NULL DEFAULT 0,uidvalidity INTEGER NOT NULL DEFAULT 0)");
        Exec("CREATE TABLE IF NOT EXISTS messages(id INTEGER PRIMARY KEY,account_id INTEGER NOT NULL," +
            "folder_id INTEGER NOT NULL REFERENCES folders(id) ON DELETE CASCADE,uid INTEGER NOT NULL DEFAULT 0,message_id TEXT NOT NULL DEFAULT ''," +
            "in_reply_to TEXT NOT NULL DEFAULT '',refs TEXT NOT NULL DEFAULT '',subject TEXT NOT NULL DEFAULT '',from_name TEXT NOT NULL DEFAULT ''," +
            "from_addr TEXT NOT NULL DEFAULT '',to_list TEXT NOT NULL DEFAULT '',cc_list TEXT NOT NULL DEFAULT '',date INTEGER NOT NULL DEFAULT 0," +
            "size INTEGER NOT NULL DEFAULT 0,is_read INTEGER NOT NULL DEFAULT 0,is_flagged INTEGER NOT NULL DEFAULT 0,has_attach INTEGER NOT NULL DEFAULT 0," +
            "preview TEXT NOT NULL DEFAULT '')");
        Exec("CREATE INDEX IF NOT EXISTS messages_folder ON messages(folder_id,date)");
        Exec("CREATE INDEX IF NOT EXISTS messages_msgid ON messages(account_id,message_id)");
        Exec("CREATE TABLE IF NOT EXISTS message_raw(id INTEGER PRIMARY KEY REFERENCES messages(id) ON DELETE CASCADE,raw BLOB NOT NULL)");
        Exec("CREATE VIRTUAL TABLE IF NOT EXISTS message_fts USING fts5(subject,people,recipients,body,tokenize='trigram')");
        Exec("CREATE TABLE IF NOT EXISTS seen(folder_id INTEGER NOT NULL REFERENCES folders(id) ON DELETE CASCADE,mkey TEXT NOT NULL," +
            "PRIMARY KEY(folder_id,mkey))");
        Exec("CREATE TABLE IF NOT EXISTS pending_ops(id INTEGER PRIMARY KEY,account_id INTEGER NOT NULL REFERENCES accounts(id) ON DELETE CASCADE," +
            "path TEXT NOT NULL,uid INTEGER NOT NULL,kind INTEGER NOT NULL)");
        Exec("CREATE TABLE IF NOT EXISTS rules(id INTEGER PRIMARY KEY,account_id INTEGER NOT NULL REFERENCES accounts(id) ON DELETE CASCADE," +
            "field INTEGER NOT NULL DEFAULT 0,pattern TEXT NOT NULL DEFAULT '',folder_id INTEGER NOT NULL DEFAULT 0,sort INTEGER NOT NULL DEFAULT 0)");
        Exec("CREATE TABLE IF NOT EXISTS templates(id INTEGER PRIMARY KEY,name TEXT NOT NULL DEFAULT '',subject TEXT NOT NULL DEFAULT ''," +
            "body TEXT NOT NULL DEFAULT '',sort INTEGER NOT NULL DEFAULT 0)");
        Exec("PRAGMA user_version=4");
    }

    /// <summary>Adds a column older databases lack</summary>
    /// <returns>True if the column had to be added</returns>
    private bool AddColumnIfMissing(string table, string column, string definition)
    {
        // The table name is concatenated into the SQL, so only fixed names from this class may be
        // passed. The column name is bound as a parameter.
        using (SqliteCommand cmd = Cmd("SELECT 1 FROM pragma_table_info('" + table + "') WHERE name=@c", ("c", column)))
        {
            if (cmd.ExecuteScalar() != null) { return false; }
        }
        Exec($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        return true;
    }

    /// <summary>Copies the live database somewhere safe. Using sqlite's own backup API, so the live
    /// database is never overwritten half way - file level copying against a write ahead log database
    /// does exactly that (torn pages), and can hand you back a backup that never opens at all.</summary>
    /// <page>Settings</page>
    public void BackupTo(string path)
    {
        lock (gate)
        {
            if (File.Exists(path)) { File.Delete(path); } // backup start replaces the target otherwise...
            using SqliteConnection target = new(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            target.Open();
            db.BackupDatabase(target);
        }
    }

    /// <summary>True if <paramref name="path"/> holds a database this app could restore from</summary>
    /// <page>Settings</page>
    public static bool IsBackupFile(string path)
    {
        try
        {
            SqliteConnectionStringBuilder s = new();
            // The candidate file is never written to, not even to create sidecars.
            s.DataSource = path;       // opened read only - never touch the *source*
            s.Mode = SqliteOpenMode.ReadOnly;
            s.Pooling = false;

            using SqliteConnection c = new(s.ToString());
            c.Open();
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = "SELECT user_version FROM pragma_user_version"; // committed header, not the cached one
            return (long)cmd.ExecuteScalar()! == 4;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>Stages a database file to be swapped in the next time the store is opened. This is the
    /// only way to replace the database - a live one cannot be overwritten in place (sqlite still holds
    /// it open, and the write ahead log would make it a different database than the file says)</summary>
    /// <page>Settings</page>
    public void ScheduleRestore(string backupPath)
    {
        // overwrite: true means only the most recently scheduled backup is applied.
        File.Copy(backupPath, Path.Combine(DataDir, RestoreFileName), overwrite: true);
    }

    /// <summary>Called before anything opens the database, so nothing is holding it. Moves the old one
    /// aside to <c>caldabex.db.&lt;date&gt;.before-restore</c> rather than overwriting it, then puts the restored file
    /// in its place</summary>
    /// <returns>Where the old database was moved to, or null if there was nothing to restore</returns>
    public static string? ApplyPendingRestore(string dataDir)
    {
        string replacement = Path.Combine(dataDir, RestoreFileName);
        if (!File.Exists(replacement)) { return null; }

        string live = Path.Combine(dataDir, DbFileName), movedAside;
        movedAside = Path.Combine(dataDir, $"caldabex.db.{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.before-restore");
        if (File.Exists(live))
        {
            File.Move(live, movedAside);
            // The sidecars keep the same suffix after the moved-aside name, so the old database
            // can still be opened with its log.
            foreach (string sidecar in new[] { "-wal", "-shm" })
            {
                if (File.Exists(live + sidecar)) { File.Move(live + sidecar, movedAside + sidecar); }
            }
        }
        // The live file and its -wal/-shm sidecars are moved aside before the replacement goes in.
        // If an old sidecar stayed next to the restored file, sqlite would replay that log into it
        // on open.
        File.Move(replacement, live);
        return movedAside;
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Calling Dispose twice does nothing the second time.
            if (db.State != System.Data.ConnectionState.Open) { return; }
            // TRUNCATE folds the write-ahead log into the main file and empties it, so the
            // database file alone is complete after closing. A failure here is ignored so that the
            // connection is still disposed.
            try { Exec("PRAGMA wal_checkpoint(TRUNCATE)"); } catch (SqliteException) { }
            db.Dispose();
        }
    }

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // A plain null would not be sent as SQL NULL. DBNull.Value is what makes a null argument
        // store NULL.
        foreach ((string name, object? value) in args) { cmd.Parameters.AddWithValue(name, value ?? DBNull.Value); }
        return cmd;
    }

    private int Exec(string sql, params (string, object?)[] args)
    {
        using SqliteCommand cmd = Cmd(sql, args);
        return cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using SqliteCommand cmd = Cmd(sql, args);
        object? value = cmd.ExecuteScalar();
        // DBNull becomes null so callers can use "as" or a null check. A query with no row also
        // gives null.
        return value is DBNull ? null : value;
    }

    /// <summary>Runs a batch of writes as one transaction - much faster than autocommit per row</summary>
    public void InTransaction(Action action)
    {
        lock (gate)
        {
            // txDepth is only read or changed while gate is held, so a depth above zero means this
            // same thread already opened the transaction. The action then simply joins it, and the
            // outer call commits or rolls back everything together.
            if (txDepth > 0) { action(); return; } // already inside one, nested BEGIN would throw
            Exec("BEGIN");
            txDepth++;
            // COMMIT sits inside the try, so a failed commit also ends in a rollback rather than
            // leaving the transaction open.
            try { action();
                Exec("COMMIT"); }
            catch
            {
                // A rollback error is swallowed so that the caller gets the exception that broke
                // the action, not the rollback's.
                try { Exec("ROLLBACK"); } catch (SqliteException) { }
                throw;
            }
            finally
            {
                // This runs on success and on failure alike, so the next call starts a fresh
                // transaction.
                txDepth--;
            }
        }
    }

    public string? GetSetting(string key)
    {
        lock (gate) { return Scalar("SELECT value FROM settings WHERE name=@k", ("k", key)) as string; }
    }

    public void SetSetting(string key, string? value)
    {
        lock (gate) { Exec("INSERT INTO settings(name,value) VALUES(@k,@v) " +
                "ON CONFLICT(name) DO UPDATE SET value=@v", ("k", key), ("v", value)); }
    }

    // ---------- accounts ----------

    public List<Account> GetAccounts()
    {
        lock (gate)
        {
            List<Account> result = new();
            using SqliteCommand cmd = Cmd("SELECT id,name,email,display,protocol,inhost,inport,insecurity,inuser,inpassword," +
                "leave,smtphost,smtpport,smtpsecurity,smtpuser,smtppassword,signature,sort,bcc,servertrash,oauth " +
                "FROM accounts ORDER BY sort,id");
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new Account
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Email = reader.GetString(2),
                    DisplayName = reader.GetString(3),
                    Protocol = (IncomingProtocol)reader.GetInt32(4),
                    InHost = reader.GetString(5),
                    InPort = reader.GetInt32(6),
                    InSecurity = (SecureMode)reader.GetInt32(7),
                    InUser = reader.GetString(8),
                    InPassword = secrets.Unprotect(reader.GetString(9)),
                    LeaveOnServer = reader.GetInt32(10) != 0,
                    SmtpHost = reader.GetString(11),
                    SmtpPort = reader.GetInt32(12),
                    SmtpSecurity = (SecureMode)reader.GetInt32(13),
                    SmtpUser = reader.GetString(14),
                    SmtpPassword = secrets.Unprotect(reader.GetString(15)),
                    Signature = reader.GetString(16),
                    Sort = reader.GetInt32(17),
                    BccAddress = reader.GetString(18),
                    ServerKeepDays = reader.GetInt32(19),
                    UseOAuth = reader.GetInt32(20) != 0,
                });
            }
            return result;
        }
    }

    public void SaveAccount(Account a) => InTransaction(() =>   // fresh ones get their folders too
    {
        (string, object?)[] v =
        [
            ("a", a.Name), ("e", a.Email), ("d", a.DisplayName), ("p", (int)a.Protocol),
            ("h", a.InHost), ("ip", a.InPort), ("is", (int)a.InSecurity), ("iu", a.InUser), ("ie", secrets.Protect(a.InPassword)),
            ("l", a.LeaveOnServer ? 1 : 0), ("sh", a.SmtpHost), ("sp", a.SmtpPort), ("ss", (int)a.SmtpSecurity),
            ("su", a.SmtpUser), ("se", secrets.Protect(a.SmtpPassword)), ("sig", a.Signature), ("sort", a.Sort),
            ("id", a.Id), ("bcc", a.BccAddress), ("keep", a.ServerKeepDays), ("oa", a.UseOAuth ? 1 : 0),
        ];
        if (a.Id == 0)
        {
            Exec("INSERT INTO accounts(name,email,display,protocol,inhost,inport,insecurity,inuser,inpassword,leave," +
                 "smtphost,smtpport,smtpsecurity,smtpuser,smtppassword,signature,sort,bcc,servertrash,oauth) " +
                 "VALUES(@a,@e,@d,@p,@h,@ip,@is,@iu,@ie,@l,@sh,@sp,@ss,@su,@se,@sig,@sort,@bcc,@keep,@oa)", v);
            // last_insert_rowid belongs to the connection. Because this runs inside the
            // transaction under gate, no other insert can come in between.
            a.Id = (long)Scalar("SELECT last_insert_rowid()")!;
        }
        else
        {
            Exec("UPDATE accounts SET name=@a,email=@e,display=@d,protocol=@p,inhost=@h,inport=@ip,insecurity=@is," +
                 "inuser=@iu,inpassword=@ie,leave=@l,smtphost=@sh,smtpport=@sp,smtpsecurity=@ss,smtpuser=@su," +
                 "smtppassword=@se,signature=@sig,sort=@sort,bcc=@bcc,servertrash=@keep,oauth=@oa WHERE id=@id", v);
        }
        // Both a new and an existing account get any missing standard folder.
        EnsureStandardFolders(a.Id);
        // The account's address may have changed, so the cached own-address set is rebuilt the
        // next time it is needed.
        ownAddresses = null;
    });

    public void DeleteAccount(long accountId) => InTransaction(() =>
    {
        Exec("DELETE FROM accounts WHERE id=@id", ("id", accountId));
        Exec("DELETE FROM folders WHERE account_id=@id", ("id", accountId));
        Exec("DELETE FROM message_fts WHERE rowid NOT IN (SELECT id FROM messages)");
    });

    // ---------- folders ----------

    public List<Folder> GetFolders(long accountId)
    {
        lock (gate)
        {
            List<Folder> result = new();
            using SqliteCommand cmd = Cmd("SELECT id,account_id,name,path,kind,uidvalidity FROM folders WHERE account_id=@a", ("a", accountId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(ReadFolder(reader));
            }
            // For example Inbox, Sent, Drafts, then user folders by name, Archive, any other kind,
            // Junk, and Trash last. Folders of the same kind are sorted by name, ignoring case.
            return result.OrderBy(f => f.Kind switch   // system folders first, in logical order...
            {
                FolderKind.Inbox => 0,
                FolderKind.Sent => 1,
                FolderKind.Drafts => 2,
                FolderKind.Normal => 3,
                FolderKind.Archive => 4,
                FolderKind.Junk => 8,
                FolderKind.Trash => 9,
                _ => 5
            }).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    private static Folder ReadFolder(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        AccountId = reader.GetInt64(1),
        Name = reader.GetString(2),
        ServerPath = reader.IsDBNull(3) ? null : reader.GetString(3),
        Kind = (FolderKind)reader.GetInt32(4),
        UidValidity = reader.GetInt64(5)
    };

    public Folder? GetFolder(long folderId)
    {
        lock (gate)
        {
            using SqliteCommand cmd = Cmd("SELECT id,account_id,name,path,kind,uidvalidity FROM folders WHERE id=@f", ("f", folderId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            return reader.Read() ? ReadFolder(reader) : null;
        }
    }

    public Folder? GetFolderByKind(long accountId, FolderKind kind)
    {
        lock (gate)
        {
            using SqliteCommand cmd = Cmd("SELECT id,account_id,name,path,kind,uidvalidity FROM folders WHERE account_id=@a AND kind=@k",
                ("a", accountId), ("k", (int)kind));
            using SqliteDataReader reader = cmd.ExecuteReader();
            return reader.Read() ? ReadFolder(reader) : null;
        }
    }

    /// <summary>Inserts the folder if it doesn't exist yet (matched by name) and returns it</summary>
    public Folder EnsureFolder(long accountId, string name, string? serverPath, FolderKind kind)
    {
        lock (gate)
        {
            // The insert only happens when no folder with this name exists for the account, so
            // calling this again is harmless. An existing folder keeps its kind and path.
            Exec("INSERT INTO folders(account_id,name,path,kind) " +
                "SELECT @a,@n,@p,@k WHERE NOT EXISTS " +
                "(SELECT 1 FROM folders WHERE account_id=@a AND name=@n)",
                ("a", accountId), ("n", name), ("p", serverPath), ("k", (int)kind));
            using SqliteCommand cmd = Cmd("SELECT id,account_id,name,path,kind,uidvalidity FROM folders " +
                "WHERE account_id=@a AND name=@n LIMIT 1",
                ("a", accountId), ("n", name));
            using SqliteDataReader reader = cmd.ExecuteReader();
            // The row inserted or found just above guarantees that Read succeeds here.
            reader.Read();
            return ReadFolder(reader);
        }
    }

    public void EnsureStandardFolders(long accountId) => InTransaction(() =>
    {
        // The check is by kind, not by name, so a folder already adopted under a server name is
        // not created a second time.
        if (GetFolderByKind(accountId, FolderKind.Inbox) == null) { EnsureFolder(accountId, "Inbox", null, FolderKind.Inbox); }
        if (GetFolderByKind(accountId, FolderKind.Sent) == null) { EnsureFolder(accountId, "Sent", null, FolderKind.Sent); }
        if (GetFolderByKind(accountId, FolderKind.Drafts) == null) { EnsureFolder(accountId, "Drafts", null, FolderKind.Drafts); }
        if (GetFolderByKind(accountId, FolderKind.Trash) == null) { EnsureFolder(accountId, "Trash", null, FolderKind.Trash); }
    });

    /// <summary>Folders we create for ourselves keep a <i>local only</i> name. Once the server suggests one
    /// of its own (a different language, or just a different convention), the two are the same folder and
    /// should be one - otherwise what was already kept there sits under the old name until something deletes
    /// that copy</summary>
    /// <page>Comptes/Dossiers/Modifier</page>
    public void AdoptLocalFolder(long accountId, FolderKind kind, string serverName)
    {
        // Only the four kinds created by EnsureStandardFolders are ever adopted.
        if (kind is not (FolderKind.Inbox or FolderKind.Sent or FolderKind.Drafts or FolderKind.Trash)) { return; }
        // Only folders without a server path are renamed, which are the ones created locally.
        lock (gate) { Exec("UPDATE folders SET name=@n,path=@n WHERE account_id=@a AND kind=@k AND path IS NULL",
                ("a", accountId), ("k", (int)kind), ("n", serverName)); }
    }

    // ---------- incremental copies ----------

    /// <summary>Points the header we already hold for this Message-Id at its new uid. True once it was
    /// found, which is the whole point: the caller is then left with nothing to do.</summary>
    /// <page>Dossiers/Synchroniser</page>
    public bool TryAdoptUid(long folderId, string messageId, long uid)
    {
        // An empty Message-Id never matches, so the caller downloads the message again.
        if (string.IsNullOrEmpty(messageId)) { return false; }   // cannot recognize it, so it is downloaded as new
        lock (gate)
        {
            // Every header in the folder with this Message-Id takes the uid. True if at least one
            // row changed.
            return Exec("UPDATE messages SET uid=@u WHERE folder_id=@f AND message_id=@m",
                ("u", uid), ("f", folderId), ("m", messageId)) > 0;
        }
    }

    public void RenameFolder(long folderId, string newName)
    {
        lock (gate) { Exec("UPDATE folders SET name=@n WHERE id=@f", ("n", newName), ("f", folderId)); }
    }

    public void DeleteFolder(long folderId) => InTransaction(() =>
    {
        Exec("DELETE FROM folders WHERE id=@f", ("f", folderId));
        Exec("DELETE FROM messages WHERE folder_id=@f", ("f", folderId));
        Exec("DELETE FROM message_fts WHERE rowid NOT IN (SELECT id FROM messages)");
    });

    public void SetAllRead(long folderId)
    {
        lock (gate) { Exec("UPDATE messages SET is_read=1 WHERE folder_id=@f", ("f", folderId)); }
    }

    public void SetUidValidity(long folderId, long uidValidity)
    {
        lock (gate) { Exec("UPDATE folders SET uidvalidity=@v WHERE id=@f", ("v", uidValidity), ("f", folderId)); }
    }

    public void ResetFolderSyncState(long folderId) => InTransaction(() =>
    {
        Exec("DELETE FROM messages WHERE folder_id=@f", ("f", folderId));
        Exec("DELETE FROM message_fts WHERE rowid NOT IN (SELECT id FROM messages)");
        Exec("UPDATE folders SET uidvalidity=0 WHERE id=@f", ("f", folderId));
    });

    // ---------- messages ----------

    /// <summary>Total and unread count for every folder, keyed by folder id</summary>
    public Dictionary<long, FolderCount> GetFolderCounts()
    {
        lock (gate)
        {
            Dictionary<long, FolderCount> result = new();
            using SqliteCommand cmd = Cmd("SELECT folder_id,COUNT(*),SUM(CASE WHEN is_read=0 THEN 1 ELSE 0 END) FROM messages GROUP BY folder_id");
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // SUM counts the rows where is_read=0. Every group has at least one row, so the
                // value is never NULL.
                result[reader.GetInt64(0)] = new FolderCount(reader.GetInt32(1), reader.GetInt32(2));
            }
            return result;
        }
    }

    public HashSet<string> GetSeenKeys(long folderId)
    {
        lock (gate)
        {
            HashSet<string> keys = new(StringComparer.Ordinal);
            using SqliteCommand cmd = Cmd("SELECT mkey FROM seen WHERE folder_id=@f", ("f", folderId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) { keys.Add(reader.GetString(0)); }
            return keys;
        }
    }

    public void AddSeenKey(long folderId, string key, DateTimeOffset? at = null)
    {
        // OR IGNORE keeps the first time a key was seen. Seeing it again does not move the date
        // forward.
        lock (gate) { Exec("INSERT OR IGNORE INTO seen(folder_id,mkey,dated) VALUES(@f,@k,@d)", ("f", folderId), ("k", key),
                ("d", (at ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds())); }
    }

    /// <summary>Everything of a folder we already hold, with the date each was seen at, by the server.
    /// <page>Dossiers/Supprimer des messages</page></summary>
    public Dictionary<string, long> GetSeenTimes(long folderId)
    {
        lock (gate)
        {
            Dictionary<string, long> result = new(StringComparer.Ordinal);
            using SqliteCommand cmd = Cmd("SELECT mkey,dated FROM seen WHERE folder_id=@f", ("f", folderId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) { result[reader.GetString(0)] = reader.GetInt64(1); }
            return result;
        }
    }

    /// <summary>Stores a composed message as a local draft, so closing the window does not lose it (sqlite, not a json file)</summary>
    /// <returns>The stored row id</returns>
    public long SaveDraft(long accountId, ParsedMessage pm, string replaceMessageId = "")
    {
        long id = 0;
        InTransaction(() =>
        {
            // older databases never got these folders - a draft must not vanish with the window
            EnsureStandardFolders(accountId);
            // The old copy is deleted before the new one is added. Both carry the same Message-Id,
            // so deleting afterwards would remove the new copy as well.
            DeleteDraft(replaceMessageId);   // the previous version of this draft goes...
            // uid 0 marks a copy the server does not know.
            id = AddMessage(pm, folder: GetFolderByKind(accountId, FolderKind.Drafts)!, uid: 0, isRead: true);
        });
        return id;
    }

    /// <summary>Throws the stored copy of a draft away once it has either been sent or deliberately cancelled</summary>
    /// <page>Brouillon/Jeter le brouillon</page>
    public void DeleteDraft(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) { return; }
        InTransaction(() =>
        {
            // The ids are collected first, so the reader is closed before the deletes run on the
            // same connection.
            List<long> ids = [];
            using (SqliteCommand cmd = Cmd("SELECT id FROM messages WHERE message_id=@m AND folder_id IN " +
                "(SELECT id FROM folders WHERE kind=@k) ORDER BY id DESC", ("m", messageId), ("k", (int)FolderKind.Drafts)))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read()) { ids.Add(reader.GetInt64(0)); }
            }
            foreach (long id in ids) { DeleteMessage(id); }
        });
    }

    private static MessageHeader ReadHeader(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        AccountId = reader.GetInt64(1),
        FolderId = reader.GetInt64(2),
        Uid = reader.GetInt64(3),
        MessageId = reader.GetString(4),
        InReplyTo = reader.GetString(5),
        References = reader.GetString(6),
        Subject = reader.GetString(7),
        FromName = reader.GetString(8),
        FromAddress = reader.GetString(9),
        To = reader.GetString(10),
        Cc = reader.GetString(11),
        Date = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(12)).ToLocalTime(),
        Size = reader.GetInt64(13),
        IsRead = reader.GetInt32(14) != 0,
        IsFlagged = reader.GetInt32(15) != 0,
        HasAttachments = reader.GetInt32(16) != 0,
        Preview = reader.GetString(17)
    };

    /// <summary>Inserts a parsed message into a folder (full header, raw source, body text, FTS). Returns the new message id.</summary>
    public long AddMessage(ParsedMessage pm, Folder folder, long uid, bool isRead)
    {
        long id = 0;
        InTransaction(() =>
        {
            MessageHeader h = pm.Header;
            Exec("INSERT INTO messages(account_id,folder_id,uid,message_id,in_reply_to,refs,subject,from_name,from_addr," +
                    "to_list,cc_list,date,size,is_read,is_flagged,has_attach,preview) VALUES(@a,@f,@u,@m,@r,@s,@subj,@fn,@fa,@to,@cc,@d,@size,@rd,0,@at,@pv)",
                ("a", folder.AccountId), ("f", folder.Id), ("u", uid), ("m", h.MessageId), ("r", h.InReplyTo), ("s", h.References),
                ("subj", h.Subject), ("fn", h.FromName), ("fa", h.FromAddress), ("to", h.To), ("cc", h.Cc),
                ("d", h.Date.ToUnixTimeSeconds()), ("size", h.Size), ("rd", isRead ? 1 : 0), ("at", h.HasAttachments ? 1 : 0), ("pv", h.Preview));
            id = (long)Scalar("SELECT last_insert_rowid()")!;

            Exec("INSERT INTO message_raw(id,raw) VALUES(@i,@r)", ("i", id), ("r", pm.Raw));
            // oversized bodies (newsletters, alt calendars, whatever) would bloat sqlite for a result you cannot scroll usefully anyway
            string body = pm.BodyText.Length > 200000 ? pm.BodyText[..200000] : pm.BodyText;
            // The FTS rowid is the message id, which is what Search joins on and what
            // DeleteMessage removes.
            Exec("INSERT INTO message_fts(rowid,subject,people,recipients,body) VALUES(@i,@s,@p,@r,@b)", ("i", id), ("s", h.Subject),
                ("p", $"{h.FromName} {h.FromAddress}"), ("r", $"{h.To} {h.Cc}"), ("b", body));

            h.Id = id;
            h.AccountId = folder.AccountId;
            h.FolderId = folder.Id;
            h.Uid = uid;
            h.IsRead = isRead;

            // Addresses are recorded in the same transaction, so a failed insert leaves no contact
            // counts behind.
            RememberPeople(h, folder.Kind);
        });
        return id;
    }

    /// <summary>Every message of a folder, newest first</summary>
    public List<MessageHeader> GetHeaders(long folderId)
    {
        lock (gate)
        {
            List<MessageHeader> result = new();
            using SqliteCommand cmd = Cmd("SELECT " + messageColumns + " FROM messages m WHERE folder_id=@f ORDER BY date DESC", ("f", folderId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) { result.Add(ReadHeader(reader)); }
            return result;
        }
    }

    public MessageHeader? GetHeader(long id)
    {
        lock (gate)
        {
            using SqliteCommand cmd = Cmd("SELECT " + messageColumns + " FROM messages m WHERE id=@i", ("i", id));
            using SqliteDataReader reader = cmd.ExecuteReader();
            return reader.Read() ? ReadHeader(reader) : null;
        }
    }

    public byte[]? GetRaw(long id)
    {
        lock (gate) { return Scalar("SELECT raw FROM message_raw WHERE id=@i", ("i", id)) as byte[]; }
    }

    /// <summary>uid and seen state of every message of a folder, keyed by its stable uid</summary>
    public Dictionary<long, (long id, bool read)> GetUidMap(long folderId)
    {
        lock (gate)
        {
            Dictionary<long, (long id, bool read)> result = new();
            using SqliteCommand cmd = Cmd("SELECT uid,id,is_read FROM messages WHERE folder_id=@f", ("f", folderId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            // Messages that share a uid, such as several local copies with uid 0, collapse into
            // one entry, and the last row read wins.
            while (reader.Read()) { result[reader.GetInt64(0)] = (reader.GetInt64(1), reader.GetInt32(2) != 0); }
            return result;
        }
    }

    /// <summary>True if a message with this Message-Id already exists anywhere under the account -
    /// e.g. our own Sent copy of a message that shows up again in the Inbox</summary>
    public bool ExistsMessageId(long accountId, string messageId, long exceptFolderId = 0)
    {
        if (string.IsNullOrEmpty(messageId)) { return false; }
        // exceptFolderId 0 matches no folder, so by default the whole account is searched.
        lock (gate) { return Scalar("SELECT 1 FROM messages WHERE account_id=@a AND message_id=@m AND folder_id<>@f LIMIT 1",
                ("a", accountId), ("m", messageId), ("f", exceptFolderId)) != null; }
    }

    public void SetRead(long id, bool isRead)
    {
        lock (gate) { Exec("UPDATE messages SET is_read=@r WHERE id=@i", ("r", isRead ? 1 : 0), ("i", id)); }
    }

    public void SetFlagged(long id, bool flagged)
    {
        lock (gate) { Exec("UPDATE messages SET is_flagged=@r WHERE id=@i", ("r", flagged ? 1 : 0), ("i", id)); }
    }

    /// <summary>Moves a message locally and marks it unknown on the server (uid reset so the next sync 'forgets' it)</summary>
    public void MoveMessage(long id, Folder target)
    {
        // uid 0 matches no server uid, so the next sync treats this row as local only.
        lock (gate) { Exec("UPDATE messages SET folder_id=@f,uid=0 WHERE id=@i", ("f", target.Id), ("i", id)); }
    }

    public void DeleteMessage(long id) => InTransaction(() =>
    {
        Exec("DELETE FROM messages WHERE id=@i", ("i", id));
        Exec("DELETE FROM message_fts WHERE rowid=@i", ("i", id));
    });

    public void DeleteAllInFolder(long folderId) => InTransaction(() =>
    {
        Exec("DELETE FROM messages WHERE folder_id=@f", ("f", folderId));
        // This removes every FTS row whose message is gone, not only those of this folder.
        Exec("DELETE FROM message_fts WHERE rowid NOT IN (SELECT id FROM messages)");   // cascade does not cover the vtable...
    });

    // ---------- search ----------

    /// <summary>Full text search over subject, sender, recipients and body. Empty account = everywhere.</summary>
    public List<MessageHeader> Search(string query, long? accountId = null, int limit = 3000)
    {
        // A null separator array splits on any whitespace.
        string[] words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) { return new(); }

        StringBuilder sql = new("SELECT " + messageColumns + " FROM message_fts JOIN messages m ON m.id=message_fts.rowid WHERE 1=1");
        List<(string, object?)> args = new();

        // Length is counted in runes, so a word like "été" counts as 3 and goes to MATCH.
        List<string> bare = words.Where(w => w.EnumerateRunes().Count() >= 3).ToList();
        if (bare.Count > 0)
        {
            sql.Append(" AND message_fts MATCH @q");
            // Each word is quoted as its own phrase, with inner quotes doubled, so operators typed
            // by the user have no effect. The phrases are combined with AND. For example "ab
            // report" becomes MATCH "report" plus LIKE %ab%.
            args.Add(("q", string.Join(" ", bare.Select(w => "\"" + w.Replace("\"", "\"\"") + "\""))));
        }
        int i = 0;
        foreach (string w in words.Where(w => w.EnumerateRunes().Count() < 3))  // the trigram needs at least three letters
        {
            string p = $"p{i++}";
            // Short words search headers only. The body exists only in the FTS table.
            sql.Append($" AND (m.subject LIKE @{p} ESCAPE '^' OR m.from_name LIKE @{p} ESCAPE '^' OR m.from_addr LIKE @{p} ESCAPE '^' OR m.to_list LIKE @{p} ESCAPE '^')");
            // The ^ is escaped first, otherwise the escapes added for % and _ would be doubled.
            // For example 5% becomes %5^%%.
            args.Add((p, "%" + w.Replace("^", "^^").Replace("%", "^%").Replace("_", "^_") + "%"));
        }
        if (accountId != null) { sql.Append(" AND m.account_id=@acc"); args.Add(("acc", accountId)); }
        sql.Append(" ORDER BY m.date DESC LIMIT @lim");
        args.Add(("lim", limit));

        lock (gate)
        {
            List<MessageHeader> result = new();
            using SqliteCommand cmd = Cmd(sql.ToString(), args.ToArray());
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) { result.Add(ReadHeader(reader)); }
            return result;
        }
    }

    // ---------- pending server operations ----------

    public void AddPendingOp(long accountId, string serverPath, long uid, PendingOpKind kind)
    {
        lock (gate) { Exec("INSERT INTO pending_ops(account_id,path,uid,kind) VALUES(@a,@p,@u,@k)",
                ("a", accountId), ("p", serverPath), ("u", uid), ("k", (int)kind)); }
    }

    public List<PendingOp> GetPendingOps(long accountId)
    {
        lock (gate)
        {
            List<PendingOp> result = new();
            using SqliteCommand cmd = Cmd("SELECT id,account_id,path,uid,kind FROM pending_ops WHERE account_id=@a ORDER BY id", ("a", accountId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new PendingOp(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetInt64(3), (PendingOpKind)reader.GetInt32(4)));
            }
            return result;
        }
    }

    public void RemovePendingOp(long id)
    {
        lock (gate) { Exec("DELETE FROM pending_ops WHERE id=@i", ("i", id)); }
    }

    // ---------- repertoire ----------

    /// <summary>Creates the address book if needed and fills it once from the mail already stored</summary>
    private void PrepareContacts()
    {
        Exec("CREATE TABLE IF NOT EXISTS contacts(id INTEGER PRIMARY KEY,email TEXT NOT NULL UNIQUE,name TEXT NOT NULL DEFAULT ''," +
            "sent_count INTEGER NOT NULL DEFAULT 0,recv_count INTEGER NOT NULL DEFAULT 0,last_used INTEGER NOT NULL DEFAULT 0," +
            "saved INTEGER NOT NULL DEFAULT 0)");
        // The setting makes the backfill run once per database. Later mail is counted by
        // AddMessage.
        if (GetSetting("contacts.filled") == null)
        {
            InTransaction(EnsureContactsFilled);
        }
    }

    /// <summary>Everyone corresponded with, most used first. Empty text = all of them.</summary>
    public List<Contact> SearchContacts(string text, int limit = 8)
    {
        // Three patterns are used: a substring of the email, the start of the name, or the start
        // of any later word in the name. For example "an" finds "anna@x", "Anna B" and "Bo
        // Andersen".
        text = text.Trim();
        lock (gate)
        {
            List<Contact> all = new();
            using SqliteCommand cmd = text.Length == 0
                ? Cmd("SELECT " + contactColumns + " FROM contacts ORDER BY sent_count+recv_count DESC LIMIT @lim", ("lim", limit))
                : Cmd("SELECT " + contactColumns + " FROM contacts " +
                      "WHERE email LIKE @f ESCAPE '^' OR name LIKE @m ESCAPE '^' OR name LIKE @p ESCAPE '^' " +
                      "ORDER BY sent_count+recv_count DESC LIMIT @lim",
                    ("f", $"%{EscapeLike(text)}%"), ("m", $"{EscapeLike(text)}%"), ("p", $"% {EscapeLike(text)}%"), ("lim", limit));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) { all.Add(ReadContact(reader)); }
            return all;
        }
    }

    /// <summary>The address book's own entry for one address, if it has one. Kept apart from
    /// remembering a name off a message's header: what the user typed themselves must win over
    /// whatever that message happened to carry as its display name</summary>
    /// <page>Composer</page>
    public Contact? FindContact(string email)
    {
        lock (gate)
        {
            using SqliteCommand cmd = Cmd("SELECT " + contactColumns + " FROM contacts WHERE email=@e", ("e", email.Trim()));
            using SqliteDataReader reader = cmd.ExecuteReader();
            return reader.Read() ? ReadContact(reader) : null;
        }
    }

    /// <summary>Saves a contact by hand.
    ///
    /// Remembered pairs are kept even while a message uses them and go with it once none does, but the
    /// ones typed by hand are precious: they only leave when someone removes them in the preferences.
    ///
    /// <param name="id">The contact being changed, 0 for a new one.</param>
    /// </summary>
    /// <page>Préférences/Personnes</page>
    public void SaveContact(string email, string name, long id = 0) => InTransaction(() =>  // insert +last_insert_rowid must not interleave with other writes...
    {
        // editing a saved contact...
        if (id != 0)
        {
            // switching address, this can also hit an already existing.. just update the row is the upsert
            Exec("UPDATE OR IGNORE contacts SET email=@e WHERE id=@i", ("e", email.Trim()), ("i", id));
        }

        // Returning inside the lambda only ends the action. InTransaction still commits.
        if (id != 0 && Exec("UPDATE contacts SET name=@n,saved=1 WHERE id=@i AND email=@e",
                ("e", email.Trim()), ("n", name.Trim()), ("i", id)) > 0)
        {
            return;
        }

        // new contact, or the update above hit an existing pair.
        Exec("INSERT INTO contacts(email,name,last_used,saved) VALUES(@e,@n,@ts,1) " +
                "ON CONFLICT(email) DO UPDATE SET saved=1,name=CASE WHEN @n<>'' THEN @n ELSE name END", ("e", email.Trim()), ("n", name.Trim()),
                ("ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    });

    /// <summary>Removes one saved contact</summary>
    /// <page>Préférences/Personnes</page>
    public void DeleteContact(long id)
    {
        lock (gate) { Exec("DELETE FROM contacts WHERE id=@i", ("i", id)); }
    }

    // ---------- filtres ----------

    public List<Rule> GetRules(long accountId)
    {
        lock (gate)
        {
            List<Rule> result = new();
            using SqliteCommand cmd = Cmd("SELECT id,account_id,field,pattern,folder_id,sort FROM rules WHERE account_id=@a ORDER BY sort,id", ("a", accountId));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new Rule { Id = reader.GetInt64(0), AccountId = reader.GetInt64(1), Field = (RuleField)reader.GetInt32(2), Pattern = reader.GetString(3), FolderId = reader.GetInt64(4), Sort = reader.GetInt32(5) });
            }
            return result;
        }
    }

    public void SaveRule(Rule rule)
    {
        lock (gate)
        {
            if (rule.Id == 0)
            {
                // A new rule with Sort 0 goes after the account's others. For example, with a
                // highest sort of 3 it gets 4, and with no rules it gets 1.
                if (rule.Sort == 0) { rule.Sort = Convert.ToInt32(Scalar("SELECT COALESCE(MAX(sort),0)+1 FROM rules WHERE account_id=@a", ("a", rule.AccountId))); }
                Exec("INSERT INTO rules(account_id,field,pattern,folder_id,sort) VALUES(@a,@f,@p,@d,@s)", ("a", rule.AccountId),
                    ("f", (int)rule.Field), ("p", rule.Pattern), ("d", rule.FolderId), ("s", rule.Sort));
                rule.Id = (long)Scalar("SELECT last_insert_rowid()")!;
            }
            else
            {
                Exec("UPDATE rules SET field=@f,pattern=@p,folder_id=@d,sort=@s WHERE id=@i", ("f", (int)rule.Field), ("p", rule.Pattern), ("d", rule.FolderId), ("s", rule.Sort), ("i", rule.Id));
            }
        }
    }

    public void DeleteRule(long id)
    {
        lock (gate) { Exec("DELETE FROM rules WHERE id=@i", ("i", id)); }
    }

    /// <returns>0 when nothing matches - the caller decides about spam and junk</returns>
    public static long MatchRule(IReadOnlyList<Rule> rules, MessageHeader h)
    {
        foreach (Rule r in rules)
        {
            if (string.IsNullOrWhiteSpace(r.Pattern)) { continue; }
            string field = r.Field switch
            {
                RuleField.From => h.FromName + " " + h.FromAddress,
                RuleField.To => h.To + " " + h.Cc,
                _ => h.Subject
            };
            // This is a case-insensitive substring match on the trimmed pattern. Rules are tried
            // in the order given, and the first match wins.
            if (field.Contains(r.Pattern.Trim(), StringComparison.OrdinalIgnoreCase)) { return r.FolderId; }
        }
        return 0;
    }

    /// <summary>The folder a freshly arrived message belongs in</summary>
    public Folder RouteIncoming(IReadOnlyList<Rule> rules, MessageHeader h, Folder inbox)
    {
        long id = MatchRule(rules, h);
        // A rule that points to the inbox, or to a folder that no longer exists, leaves the
        // message in the inbox.
        return id != 0 && id != inbox.Id ? GetFolder(id) ?? inbox : inbox;
    }

    /// <summary>Applies the filters to what is already in the inbox - returns how many moved</summary>
    /// <page>Préférences/Filtres</page>
    public int ApplyRulesToInbox(long accountId)
    {
        int moved = 0;
        InTransaction(() =>
        {
            List<Rule> rules = GetRules(accountId);
            // Nothing is moved and 0 is returned when there are no rules or no inbox.
            if (rules.Count == 0) { return; }
            Folder? inbox = GetFolderByKind(accountId, FolderKind.Inbox);
            if (inbox == null) { return; }
            // GetHeaders returns a finished list, so moving messages does not disturb the loop.
            foreach (MessageHeader h in GetHeaders(inbox.Id))
            {
                Folder target = RouteIncoming(rules, h, inbox);
                if (target.Id != inbox.Id) { MoveMessage(h.Id, target); moved++; }
            }
        });
        return moved;
    }

    // ---------- modeles ----------

    public List<Template> GetTemplates()
    {
        lock (gate)
        {
            List<Template> result = new();
            using SqliteCommand cmd = Cmd("SELECT id,name,subject,body FROM templates ORDER BY sort,id");
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new Template { Id = reader.GetInt64(0), Name = reader.GetString(1), Subject = reader.GetString(2), Body = reader.GetString(3) });
            }
            return result;
        }
    }

    public void SaveTemplate(Template t)
    {
        lock (gate)
        {
            if (t.Id == 0)
            {
                Exec("INSERT INTO templates(name,subject,body) VALUES(@n,@s,@b)", ("n", t.Name), ("s", t.Subject), ("b", t.Body));
                t.Id = (long)Scalar("SELECT last_insert_rowid()")!;
            }
            else
            {
                Exec("UPDATE templates SET name=@n,subject=@s,body=@b WHERE id=@i", ("n", t.Name), ("s", t.Subject), ("b", t.Body), ("i", t.Id));
            }
        }
    }

    public void DeleteTemplate(long id)
    {
        lock (gate) { Exec("DELETE FROM templates WHERE id=@i", ("i", id)); }
    }

    /// <summary>Remembers the people of a message we either wrote or received</summary>
    private void RememberPeople(MessageHeader h, FolderKind kind)
    {
        if (kind == FolderKind.Sent)
        {
            foreach (string list in new[] { h.To, h.Cc })
            {
                if (!string.IsNullOrWhiteSpace(list) && InternetAddressList.TryParse(list, out InternetAddressList? parsed))
                {
                    foreach (MailboxAddress box in parsed.Mailboxes) { RememberPerson(box.Address, box.Name ?? "", true, h.Date); }
                }
            }
        }
        else if (kind is FolderKind.Normal or FolderKind.Inbox or FolderKind.Archive
            // automated senders (no-reply, bounces...) would only clutter the address book
            && h.FromAddress.Split('@')[0] is var local
            && !AutomatedSenders.Any(r => local.Contains(r, StringComparison.OrdinalIgnoreCase)))
        {
            // A display name that only repeats the address is stored as empty, so it never
            // overwrites a real name.
            RememberPerson(h.FromAddress, h.FromName == h.FromAddress ? "" : h.FromName, false, h.Date);
        }
    }

    private static readonly string[] AutomatedSenders = ["postmaster", "abuse", "mailer-daemon", "quarantine",
        "dmarc", "noreply", "no-reply", "bounce"
    ];

    /// <summary>Fills the address book once from everything already stored</summary>
    private void EnsureContactsFilled()
    {
        List<(MessageHeader h, FolderKind kind)> people = [];
        using (SqliteCommand cmd = Cmd("SELECT m.from_name,m.from_addr,m.to_list,m.cc_list,m.date,f.kind " +
                "FROM messages m JOIN folders f ON f.id=m.folder_id "
                + "WHERE f.kind IN (0,1,2)"))  // Normal, Inbox, Sent
        using (SqliteDataReader reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                // Only the fields that RememberPeople reads are filled in.
                people.Add((new MessageHeader
                {
                    FromName = reader.GetString(0),
                    FromAddress = reader.GetString(1),
                    To = reader.GetString(2),
                    Cc = reader.GetString(3),
                    Date = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(4)),
                }, (FolderKind)reader.GetInt32(5)));
            }
        }

        foreach ((MessageHeader h, FolderKind kind) in people)
        {
            RememberPeople(h, kind);
        }
        SetSetting("contacts.filled", "1");
    }

    /// <summary>Counts one mailbox as written to or heard from</summary>
    private void RememberPerson(string email, string name, bool sent, DateTimeOffset date)
    {
        email = email.Trim();
        int at = email.IndexOf('@');
        // This rejects "@x", "a@", text with a space, and anything without @.
        if (at <= 0 || at == email.Length - 1 || email.Contains(' ')) { return; }

        // The set is built once and compared ignoring case. SaveAccount clears it.
        ownAddresses ??= GetAccounts().Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ownAddresses.Contains(email)) { return; } // ourselves, obviously

        // a saved name wins over whatever a later message carries
        Exec("INSERT INTO contacts(email,name,sent_count,recv_count,last_used) VALUES(@e,@n,@s,@r,@d) " +
                "ON CONFLICT(email) DO UPDATE SET sent_count=sent_count+@s,recv_count=recv_count+@r,last_used=MAX(last_used,@d)," +
                "name=CASE WHEN saved=0 AND @n<>'' THEN @n ELSE name END",
            ("e", email), ("n", name.Trim()), ("s", sent ? 1 : 0), ("r", sent ? 0 : 1), ("d", date.ToUnixTimeSeconds()));
    }

    private static Contact ReadContact(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Email = reader.GetString(1),
        Name = reader.GetString(2),
        SentCount = reader.GetInt32(3),
        RecvCount = reader.GetInt32(4),
        LastUsed = reader.GetInt64(5),
        Saved = reader.GetInt32(6) != 0
    };

    /// <summary>Escapes % _ ^ so user text cannot turn the query into a wildcard search</summary>
    /// <page>Composer</page>
    private static string EscapeLike(string text) => text.Replace("^", "^^").Replace("%", "^%").Replace("_", "^_");
}
