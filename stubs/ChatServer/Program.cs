// A stand-in for the chat server, which can't be had: it answers the client's protocol for real, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChatServer {
  /// <summary>
  /// Listens on loopback at the port given on the command line and serves each connection on its
  /// own thread. A request is one line of TAB-separated fields with \\, \t, \n and \r escaped; the
  /// answer is "OK" with fields, "OK count" and that many records, or "ERR" and a message.
  /// </summary>
  static class Program {
    sealed class User {
      public string Id, Nickname, Password, Avatar = "avatar_penguin.png", Signature = "", Status = "offline";
      public int ActiveDays;
      public DateTime LastLoginDay;
      public long LastSequence;
      public readonly List<KeyValuePair<string, string>> Contacts = new List<KeyValuePair<string, string>>();
      public readonly List<string[]> Inbox = new List<string[]>();
    }

    static readonly object Sync = new object();
    static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
    static int nextId = 10001;
    static long nextMessageId = 1;

    static void Main(string[] args) {
      var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
      listener.Start();
      Console.WriteLine("ChatServer listening on 127.0.0.1:" + args[0]);
      while (true) {
        TcpClient client = listener.AcceptTcpClient();
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
      }
    }

    static void Serve(TcpClient client) {
      var encoding = new UTF8Encoding(false);
      try {
        using (client)
        using (var reader = new StreamReader(client.GetStream(), encoding))
        using (var writer = new StreamWriter(client.GetStream(), encoding) { NewLine = "\n" }) {
          string line;
          while ((line = reader.ReadLine()) != null) {
            string[] request = line.Split('\t').Select(Unescape).ToArray();
            List<string[]> answer;
            lock (Sync) {
              try { answer = Answer(request); } catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException) { answer = Error("请求格式错误。"); }
            }
            foreach (string[] record in answer) writer.WriteLine(string.Join("\t", record.Select(Escape)));
            writer.Flush();
          }
        }
      } catch (IOException) {
        // The client went away.
      }
    }

    static List<string[]> Answer(string[] f) {
      User user, peer;
      switch (f[0]) {
        case "REGISTER":
          if (f[1].Trim().Length == 0 || f[2].Length == 0) return Error("昵称和密码不能为空。");
          user = new User { Id = (nextId++).ToString(), Nickname = f[1].Trim(), Password = f[2] };
          Users[user.Id] = user;
          return Ok(user.Id);
        case "LOGIN":
          if (!Users.TryGetValue(f[1], out user) || user.Password != f[2]) return Error("帐号或密码不正确。");
          user.Status = f[3];
          // Each calendar day with a login counts as one active day.
          if (user.LastLoginDay != DateTime.Today) { user.LastLoginDay = DateTime.Today; user.ActiveDays++; }
          return Ok(Fields(user));
        case "USER":
          if (!Users.TryGetValue(f[1], out user)) return Error("没有这个帐号。");
          return Ok(Fields(user));
        case "CONTACTS":
          if (!Users.TryGetValue(f[1], out user)) return Error("没有这个帐号。");
          return List(user.Contacts.Select(c => Fields(Users[c.Key]).Concat(new[] { c.Value }).ToArray()));
        case "ADD":
          if (!Users.TryGetValue(f[1], out user) || !Users.TryGetValue(f[2], out peer) || user == peer) return Error("没有找到这个账号。");
          if (user.Contacts.Any(c => c.Key == peer.Id)) return Error("对方已经是你的好友。");
          user.Contacts.Add(new KeyValuePair<string, string>(peer.Id, f[3]));
          return Ok();
        case "DELETE":
          if (!Users.TryGetValue(f[1], out user) || user.Contacts.RemoveAll(c => c.Key == f[2]) == 0) return Error("对方不是你的好友。");
          return Ok();
        case "SEND":
          if (!Users.TryGetValue(f[2], out peer)) return Error("没有这个收信人。");
          string[] message = { (nextMessageId++).ToString(), (++peer.LastSequence).ToString(), DateTime.UtcNow.Ticks.ToString(), f[1], f[2], f[3], f[4] };
          peer.Inbox.Add(message);
          return Ok(message[0], message[1], message[2]);
        case "PULL":
          if (!Users.TryGetValue(f[1], out user)) return Error("没有这个帐号。");
          long after = long.Parse(f[2]);
          return List(user.Inbox.Where(m => long.Parse(m[1]) > after));
        default:
          return Error("未知的请求。");
      }
    }

    static string[] Fields(User u) {
      return new[] { u.Id, u.Nickname, u.Avatar, u.Signature, u.Status, u.ActiveDays.ToString() };
    }

    static List<string[]> Ok(params string[] fields) {
      return new List<string[]> { new[] { "OK" }.Concat(fields).ToArray() };
    }

    static List<string[]> List(IEnumerable<string[]> records) {
      List<string[]> lines = records.ToList();
      lines.Insert(0, new[] { "OK", lines.Count.ToString() });
      return lines;
    }

    static List<string[]> Error(string message) {
      return new List<string[]> { new[] { "ERR", message } };
    }

    static string Escape(string field) {
      var text = new StringBuilder();
      foreach (char c in field) {
        if (c == '\\') text.Append("\\\\");
        else if (c == '\t') text.Append("\\t");
        else if (c == '\n') text.Append("\\n");
        else if (c == '\r') text.Append("\\r");
        else text.Append(c);
      }
      return text.ToString();
    }

    static string Unescape(string field) {
      return System.Text.RegularExpressions.Regex.Replace(field, @"\\(.)", m =>
        m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
    }
  }
}
