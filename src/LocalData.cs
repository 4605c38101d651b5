/*
 * Keeps per-user local state under the local application-data folder: a per-account SQLite chat.db
 * with a contacts table and a messages table, and a logins.dat file of remembered accounts. Each
 * ContactCache and ChatStore call opens the database through OpenChatDatabase, which creates any
 * missing tables, and disposes it before returning, so no handle is held between calls.
 * RememberedLoginStore reads and rewrites the whole login file under one lock and encrypts each
 * password for the current Windows user. An outgoing message is added as a row first, and MarkSent
 * or MarkFailed later updates that row by its local id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QQ2008RevivalClient {
  /// <summary>
  /// The client's data folder and the per-account chat database.
  /// </summary>
  static class LocalData {
    /// <summary>
    /// This is recomputed on every read. RememberedLoginStore.Save creates the folder before it
    /// writes logins.dat.
    /// </summary>
    public static string Folder {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QQ2008RevivalClient"); }
    }

    /// <summary>
    /// Opens &lt;id&gt;/chat.db and creates its tables when they are missing.
    /// </summary>
    public static NativeSqlite OpenChatDatabase(string ownerId) {
      // ownerId becomes a subfolder name, so account "10001" maps to Folder\10001\chat.db.
      var db = new NativeSqlite(Path.Combine(Folder, ownerId, "chat.db"));
      try {
        db.ExecScript(
          "CREATE TABLE IF NOT EXISTS contacts (position INTEGER, id TEXT, nickname TEXT, avatar TEXT," +
          " signature TEXT, status TEXT, active_days INTEGER, grp TEXT);" +
          "CREATE TABLE IF NOT EXISTS messages (id INTEGER PRIMARY KEY AUTOINCREMENT, server_id TEXT," +
          " sequence INTEGER, ticks INTEGER, sender TEXT, recipient TEXT, kind TEXT, text TEXT, state INTEGER);");
        return db;
      } catch {
        db.Dispose();
        throw;
      }
    }
  }

  sealed class RememberedLogin {
    public string Account;
    public string Password;
  }

  /// <summary>
  /// Remembered accounts, newest first, in one file. Passwords are protected for the current user.
  /// </summary>
  static class RememberedLoginStore {
    /// <summary>
    /// Serialises the read-modify-write of logins.dat within this process. Monitor locks are
    /// reentrant, so Remember and Forget can hold Sync while Without calls Load, which locks it
    /// again.
    /// </summary>
    static readonly object Sync = new object();
    static string FilePath { get { return Path.Combine(LocalData.Folder, "logins.dat"); } }

    public static List<RememberedLogin> Load() {
      lock (Sync) {
        var logins = new List<RememberedLogin>();
        if (!File.Exists(FilePath)) return logins;
        // Each line is the account, a TAB, then the Base64 of the protected password.
        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
          string[] parts = line.Split('\t');
          // Lines with the wrong field count or an empty account are skipped without error.
          if (parts.Length != 2 || parts[0].Length == 0) continue;
          // The account is still listed when its password can't be decrypted; Password is then
          // null.
          logins.Add(new RememberedLogin { Account = parts[0], Password = Unprotect(parts[1]) });
        }
        return logins;
      }
    }

    public static void Remember(string account, string password) {
      lock (Sync) {
        // Any existing entry is removed case-insensitively before the insert. Remembering "Abc"
        // after "abc" leaves one entry, spelled "Abc", at the front.
        List<RememberedLogin> logins = Without(account);
        logins.Insert(0, new RememberedLogin { Account = account, Password = password });
        Save(logins);
      }
    }

    public static void Forget(string account) {
      // Forgetting an account that isn't listed still rewrites the file, and creates it if it was
      // missing.
      lock (Sync) Save(Without(account));
    }

    static List<RememberedLogin> Without(string account) {
      return Load().Where(l => !string.Equals(l.Account, account, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    static void Save(List<RememberedLogin> logins) {
      Directory.CreateDirectory(LocalData.Folder);
      // The whole list is rewritten on every change.
      File.WriteAllLines(FilePath, logins.Select(l => l.Account + "\t" + Protect(l.Password)), Encoding.UTF8);
    }

    static string Protect(string password) {
      // A null password is stored as empty, so it loads back as "" rather than null.
      byte[] data = Encoding.UTF8.GetBytes(password ?? "");
      return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A password that can't be read back, for example one saved by another user, comes back null.
    /// </summary>
    static string Unprotect(string text) {
      try {
        // Malformed Base64 throws here too, and it is caught by the same handler.
        byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
      } catch (Exception) {
        return null;
      }
    }
  }

  /// <summary>
  /// The contact list of the last run, so that the main window can show it before the server
  /// answers.
  /// </summary>
  static class ContactCache {
    public static List<ContactInfo> Load(string ownerId) {
      var contacts = new List<ContactInfo>();
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId))
      using (NativeSqliteStatement s = db.Prepare("SELECT id, nickname, avatar, signature, status, active_days, grp FROM contacts ORDER BY position")) {
        while (s.Read()) {
          contacts.Add(new ContactInfo {
            User = new UserInfo { Id = s.Text(0), Nickname = s.Text(1), Avatar = s.Text(2), Signature = s.Text(3), Status = s.Text(4), ActiveDays = (int)s.Int64(5) },
            Group = s.Text(6)
          });
        }
      }
      return contacts;
    }

    public static void Save(string ownerId, List<ContactInfo> contacts) {
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId)) {
        // The delete and all the inserts share one transaction. A failure part-way rolls back, so
        // the previous list survives.
        db.ExecScript("BEGIN");
        try {
          db.Execute("DELETE FROM contacts");
          for (int i = 0; i < contacts.Count; ++i) {
            UserInfo u = contacts[i].User;
            // The index i is stored as position, which Load sorts on.
            db.Execute("INSERT INTO contacts (position, id, nickname, avatar, signature, status, active_days, grp) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)",
              i, u.Id, u.Nickname, u.Avatar, u.Signature, u.Status, u.ActiveDays, contacts[i].Group);
          }
          db.ExecScript("COMMIT");
        } catch {
          db.ExecScript("ROLLBACK");
          throw;
        }
      }
    }
  }

  /// <summary>
  /// The messages of one account, in its chat.db. A message is stored before it is sent, and
  /// marked sent or failed when the server has answered.
  /// </summary>
  static class ChatStore {
    /// <summary>
    /// These values go into the messages.state column.
    /// </summary>
    public const int Pending = 0, Sent = 1, Failed = 2;
    const string Columns = "id, server_id, sequence, ticks, sender, recipient, kind, text, state";

    public static void Add(string ownerId, ChatMessage message) {
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId)) {
        db.Execute("INSERT INTO messages (server_id, sequence, ticks, sender, recipient, kind, text, state) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8)",
          message.ServerId, message.Sequence, message.Ticks, message.From, message.To, message.Kind, message.Text, message.State);
        // last_insert_rowid is tracked per connection, so it must be read on this same handle,
        // before it is disposed.
        using (NativeSqliteStatement s = db.Prepare("SELECT last_insert_rowid()")) {
          s.Read();
          // The local row id is kept as text. MarkSent and MarkFailed match rows by it.
          message.Id = s.Text(0);
        }
      }
    }

    public static void MarkSent(string ownerId, ChatMessage message) {
      // The in-memory state changes even if the update below throws.
      message.State = Sent;
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId))
        db.Execute("UPDATE messages SET server_id = ?1, sequence = ?2, state = ?3 WHERE id = ?4", message.ServerId, message.Sequence, Sent, message.Id);
    }

    public static void MarkFailed(string ownerId, ChatMessage message) {
      message.State = Failed;
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId))
        db.Execute("UPDATE messages SET state = ?1 WHERE id = ?2", Failed, message.Id);
    }

    /// <summary>
    /// Every message to or from one peer, oldest first.
    /// </summary>
    public static List<ChatMessage> History(string ownerId, string peerId) {
      var messages = new List<ChatMessage>();
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId))
      using (NativeSqliteStatement s = db.Prepare("SELECT " + Columns + " FROM messages WHERE sender = ?1 OR recipient = ?1 ORDER BY id", peerId)) {
        while (s.Read()) {
          messages.Add(new ChatMessage {
            Id = s.Text(0), ServerId = s.Text(1), Sequence = s.Int64(2), Ticks = s.Int64(3), From = s.Text(4), To = s.Text(5),
            Kind = s.Text(6), Text = s.Text(7), State = (int)s.Int64(8)
          });
        }
      }
      return messages;
    }

    /// <summary>
    /// The highest sequence of the messages received so far, or 0; the next pull asks for the
    /// messages after it.
    /// </summary>
    public static long LastReceivedSequence(string ownerId) {
      using (NativeSqlite db = LocalData.OpenChatDatabase(ownerId))
      using (NativeSqliteStatement s = db.Prepare("SELECT MAX(sequence) FROM messages WHERE recipient = ?1", ownerId)) {
        return s.Read() ? s.Int64(0) : 0;
      }
    }
  }
}
