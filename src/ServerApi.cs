using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace QQ2008RevivalClient {
  /// <summary>
  /// The client's side of the chat protocol over one persistent TCP connection. A request is one
  /// line of TAB-separated, escaped fields; the answer is "OK" with fields, "OK count" followed by
  /// that many record lines, or "ERR message". Every call returns null or false on failure and
  /// leaves the reason in LastError.
  /// </summary>
  static class ServerApi {
    static readonly object Sync = new object();
    static TcpClient connection;
    static StreamReader reader;
    static StreamWriter writer;
    public static volatile string LastError = "";

    public static void EnsureStarted() {
      lock (Sync) {
        try { Connect(); } catch (Exception ex) { LastError = ex.Message; }
      }
    }

    public static void ClosePersistentConnection() {
      lock (Sync) Disconnect();
    }

    public static string Register(string nickname, string password) {
      List<string[]> answer = Request(false, "REGISTER", nickname, password);
      return answer == null ? null : answer[0][0];
    }

    public static UserInfo Login(string id, string password, string status) {
      List<string[]> answer = Request(false, "LOGIN", id, password, status);
      return answer == null ? null : ReadUser(answer[0]);
    }

    public static UserInfo GetUser(string id) {
      List<string[]> answer = Request(false, "USER", id);
      return answer == null ? null : ReadUser(answer[0]);
    }

    public static List<ContactInfo> GetContacts(string ownerId) {
      List<string[]> answer = Request(true, "CONTACTS", ownerId);
      return answer == null ? null : answer.Skip(1).Select(r => new ContactInfo { User = ReadUser(r), Group = r[6] }).ToList();
    }

    public static bool AddContact(string ownerId, string peerId, string group) {
      return Request(false, "ADD", ownerId, peerId, group) != null;
    }

    public static bool DeleteContact(string ownerId, string peerId) {
      return Request(false, "DELETE", ownerId, peerId) != null;
    }

    /// <summary>
    /// Sends a stored message; on success it carries the server's id and sequence.
    /// </summary>
    public static bool SendMessage(ChatMessage message) {
      List<string[]> answer = Request(false, "SEND", message.From, message.To, message.Kind, message.Text);
      if (answer == null) return false;
      message.ServerId = answer[0][0];
      message.Sequence = long.Parse(answer[0][1]);
      return true;
    }

    /// <summary>
    /// The messages to ownerId with a sequence above after, oldest first.
    /// </summary>
    public static List<ChatMessage> PullMessages(string ownerId, long after) {
      List<string[]> answer = Request(true, "PULL", ownerId, after.ToString());
      return answer == null ? null : answer.Skip(1).Select(r => new ChatMessage {
        ServerId = r[0], Sequence = long.Parse(r[1]), Ticks = long.Parse(r[2]), From = r[3], To = r[4], Kind = r[5], Text = r[6], State = ChatStore.Sent
      }).ToList();
    }

    /// <summary>
    /// The image cached under the data folder for a "remote:" avatar name, or null when there is
    /// none.
    /// </summary>
    public static Image LoadCachedRemoteAvatar(string name) {
      string file = Path.GetFileName(name.Substring("remote:".Length));
      string path = Path.Combine(LocalData.Folder, "avatars", file);
      if (file.Length == 0 || !File.Exists(path)) return null;
      try {
        using (Image original = Image.FromFile(path)) return new Bitmap(original);
      } catch (Exception) {
        return null;
      }
    }

    static UserInfo ReadUser(string[] r) {
      return new UserInfo { Id = r[0], Nickname = r[1], Avatar = r[2], Signature = r[3], Status = r[4], ActiveDays = int.Parse(r[5]) };
    }

    static void Connect() {
      if (connection != null) return;
      // ServerAddress is host:port, from the program's configuration file.
      string address = ConfigurationManager.AppSettings["ServerAddress"] ?? "";
      int colon = address.LastIndexOf(':');
      if (colon <= 0) throw new IOException("ServerAddress 设置无效。");
      var client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
      var encoding = new UTF8Encoding(false);
      connection = client;
      reader = new StreamReader(client.GetStream(), encoding);
      writer = new StreamWriter(client.GetStream(), encoding) { NewLine = "\n", AutoFlush = true };
    }

    static void Disconnect() {
      if (connection != null) connection.Close();
      connection = null;
      reader = null;
      writer = null;
    }

    /// <summary>
    /// Sends one request and reads its answer: the OK line's fields first, then for a list each
    /// record's fields. A connection found dropped is opened again once.
    /// </summary>
    static List<string[]> Request(bool list, params string[] fields) {
      lock (Sync) {
        for (int attempt = 0; ; ++attempt) {
          try {
            Connect();
            writer.WriteLine(string.Join("\t", fields.Select(Escape)));
            string[] head = ReadFields();
            if (head[0] == "ERR") {
              LastError = head.Length > 1 ? head[1] : "服务器拒绝了请求。";
              return null;
            }
            var answer = new List<string[]> { head.Skip(1).ToArray() };
            if (list) {
              int count = int.Parse(head[1]);
              for (int i = 0; i < count; ++i) answer.Add(ReadFields());
            }
            return answer;
          } catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) {
            Disconnect();
            LastError = ex.Message;
            if (attempt > 0) return null;
          }
        }
      }
    }

    static string[] ReadFields() {
      string line = reader.ReadLine();
      if (line == null) throw new IOException("与服务器的连接已断开。");
      return line.Split('\t').Select(Unescape).ToArray();
    }

    static string Escape(string field) {
      return (field ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    static string Unescape(string field) {
      var text = new StringBuilder(field.Length);
      for (int i = 0; i < field.Length; ++i) {
        char c = field[i];
        if (c == '\\' && i + 1 < field.Length) {
          c = field[++i];
          c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
        }
        text.Append(c);
      }
      return text.ToString();
    }
  }
}
