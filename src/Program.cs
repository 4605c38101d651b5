/*
 * Starts a WinForms client and holds shared helpers for it. Main sets up rendering and the asset
 * root, launches two background startup tasks, and runs the login form. When that form's message
 * loop ends, Main closes the persistent server connection. The helpers move windows in the z-order
 * through user32 and load images and icons from the asset folder, keeping cached copies. They also
 * turn active-day counts into levels and wrap the operating system's SQLite library for the local
 * chat database. Assets.Init must run before any asset lookup, because every path is built from
 * Assets.Root, which stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // This must come before any image or icon load, including the background warmup task.
      // Path.Combine throws on a null Root.
      Assets.Init();
      // Start independent startup work as early as possible. Login can proceed
      // while this work continues in the background.
      Task.Run(UiWarmup.Preload);
      Task.Run(ServerApi.EnsureStarted);
      Application.Run(new LoginForm());
      // This runs only after Application.Run returns, that is, once the login form's message loop
      // has ended.
      ServerApi.ClosePersistentConnection();
    }
  }

  static class WindowForeground {
    /// <summary>
    /// -1 and -2 are the standard Win32 HWND_TOPMOST and HWND_NOTOPMOST insert-after values for
    /// SetWindowPos.
    /// </summary>
    private static readonly IntPtr HwndTopMost = new IntPtr(-1);
    private static readonly IntPtr HwndNotTopMost = new IntPtr(-2);
    /// <summary>
    /// These SWP flags keep the current position and size, optionally skip activation, and make
    /// sure the window is shown.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    [DllImport("user32.dll", SetLastError=true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
      int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Silently does nothing for a null or disposed form. Otherwise it restores a minimized window,
    /// shows a hidden one, lifts it above other windows, and then asks both WinForms and Win32 for
    /// activation. Any exception from SetForegroundWindow is swallowed.
    /// </summary>
    public static void ActivateOnce(Form form) {
      if (form == null || form.IsDisposed) return;
      if (form.WindowState == FormWindowState.Minimized)
        form.WindowState = FormWindowState.Normal;
      if (!form.Visible) form.Show();
      // A one-shot topmost pulse places the window above other already-visible
      // windows without making this normal window topmost. Present it once on
      // demand, never continuously.
      PulseZOrder(form.Handle, false);
      form.BringToFront();
      form.Activate();
      try {
        SetForegroundWindow(form.Handle);
      } catch {
      }
    }

    /// <summary>
    /// Hidden forms are ignored. The pulse passes noActivate so keyboard focus stays with whichever
    /// window currently has it.
    /// </summary>
    public static void RaiseOnceWithoutActivation(Form form) {
      if (form == null || form.IsDisposed || !form.Visible) return;
      PulseZOrder(form.Handle, true);
    }

    /// <summary>
    /// Unlike the pulse, this leaves the window in the requested state: true keeps it topmost until
    /// it is called again with false.
    /// </summary>
    public static void SetTopMostWithoutActivation(Form form, bool enabled) {
      if (form == null || form.IsDisposed) return;
      try {
        SetWindowPos(form.Handle, enabled ? HwndTopMost : HwndNotTopMost,
          0, 0, 0, 0,
          SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
      } catch {
      }
    }

    /// <summary>
    /// The first call makes the window topmost, which moves it above all normal windows. The second
    /// call clears the topmost flag, leaving the window at the top of the normal windows. A zero
    /// handle is ignored.
    /// </summary>
    private static void PulseZOrder(IntPtr handle, bool noActivate) {
      if (handle == IntPtr.Zero) return;
      uint flags = SwpNoMove | SwpNoSize | SwpShowWindow;
      if (noActivate) flags |= SwpNoActivate;
      try {
        SetWindowPos(handle, HwndTopMost, 0, 0, 0, 0, flags);
        SetWindowPos(handle, HwndNotTopMost, 0, 0, 0, 0, flags);
      } catch {
      }
    }
  }

  static class Assets {
    public static string Root;
    public static void Init() {
      string baseDir = AppDomain.CurrentDomain.BaseDirectory;
      Root = Path.Combine(baseDir, "assets");
      // When no assets folder sits beside the executable, the parent directory's assets folder is
      // used. The fallback path is not checked for existence.
      if (!Directory.Exists(Root)) {
        // running from out/*/ during dev
        Root = Path.GetFullPath(Path.Combine(baseDir, "..", "assets"));
      }
    }
    public static string PathOf(string name) { return Path.Combine(Root, name); }
    /// <summary>
    /// Names beginning with "remote:" in any letter case come from the server's avatar cache. If
    /// that lookup returns null, avatar_penguin.png is loaded instead. All other names load as
    /// files under Root.
    /// </summary>
    public static Image Img(string name) {
      if (!String.IsNullOrEmpty(name) &&
          name.StartsWith("remote:", StringComparison.OrdinalIgnoreCase)) {
        Image remote = ServerApi.LoadCachedRemoteAvatar(name);
        return remote ?? Image.FromFile(PathOf("avatar_penguin.png"));
      }
      return Image.FromFile(PathOf(name));
    }
    public static Icon Ico(string name) { return new Icon(PathOf(name)); }
  }

  /// <summary>
  /// Process-wide image cache keyed case-insensitively. Entries are never removed, and every caller
  /// asking for the same key gets the same Image instance, so callers share it.
  /// </summary>
  static class UiAssetCache {
    private static readonly object Sync = new object();
    private static readonly Dictionary<string, Image> Images =
      new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

    public static Image Image(string asset) {
      // The lookup and the load happen under one lock, so two threads asking for a new asset at
      // once load it only once.
      lock (Sync) {
        Image cached;
        if (Images.TryGetValue(asset, out cached)) return cached;
        // Copying into a new Bitmap and disposing the original stops the cached image from holding
        // the source file open, which Image.FromFile otherwise does.
        using (Image original = Assets.Img(asset))
          cached = new Bitmap(original);
        Images[asset] = cached;
        return cached;
      }
    }

    public static Image IconBitmap(string asset, int width, int height) {
      // The size is part of the key, so "x.ico" requested at 16x16 is stored as "x.ico@16x16".
      // That keeps it apart from other sizes and from the plain Image entry.
      string key = asset + "@" + width + "x" + height;
      lock (Sync) {
        Image cached;
        if (Images.TryGetValue(key, out cached)) return cached;
        // Icon files are opened at the requested size so the closest frame is chosen. Other
        // formats are copied at native size, so width and height only affect the cache key.
        if (asset.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) {
          using (Icon icon = new Icon(Assets.PathOf(asset), width, height))
            cached = icon.ToBitmap();
        } else {
          using (Image source = Assets.Img(asset))
            cached = new Bitmap(source);
        }
        Images[key] = cached;
        return cached;
      }
    }
  }

  static class AppIconFactory {
    private static readonly object Sync = new object();
    private static Icon cachedIcon;

    [DllImport("user32.dll", CharSet=CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// The icon is built once. Each caller then gets a Clone it may dispose without harming the
    /// cached one. Preference order is tray_penguin.png, then the Mainframe icon at 16x16, then
    /// online.ico.
    /// </summary>
    public static Icon Create() {
      lock (Sync) {
        if (cachedIcon != null) return (Icon)cachedIcon.Clone();
        if (File.Exists(Assets.PathOf("tray_penguin.png"))) {
          cachedIcon = CreateFromImage("tray_penguin.png");
        } else if (File.Exists(Assets.PathOf("main_skin/Mainframe_myQQ.ico"))) {
          using (Icon source = new Icon(Assets.PathOf("main_skin/Mainframe_myQQ.ico"), 16, 16)) {
            cachedIcon = (Icon)source.Clone();
          }
        } else {
          cachedIcon = Assets.Ico("online.ico");
        }
        return (Icon)cachedIcon.Clone();
      }
    }

    private static Icon CreateFromImage(string asset) {
      // The square size is at least 32, or the larger system small-icon dimension if that is
      // bigger. A 16x16 small icon gives 32, and a 40x40 small icon gives 40.
      int size = Math.Max(32,
        Math.Max(SystemInformation.SmallIconSize.Width, SystemInformation.SmallIconSize.Height));
      using (Image source = Assets.Img(asset))
      using (Bitmap bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
      using (Graphics graphics = Graphics.FromImage(bitmap)) {
        graphics.Clear(Color.Transparent);
        graphics.InterpolationMode =
          System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        // The source is stretched to fill the square, so a non-square image loses its aspect
        // ratio.
        graphics.DrawImage(source, new Rectangle(0, 0, size, size));
        RemoveEdgeWhiteBackground(bitmap);
        // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take ownership
        // of. The handle is therefore cloned into a managed Icon and freed with DestroyIcon in the
        // finally block.
        IntPtr handle = bitmap.GetHicon();
        try {
          return (Icon)Icon.FromHandle(handle).Clone();
        } finally {
          DestroyIcon(handle);
        }
      }
    }

    // Tray assets are displayed on Windows' actual tray surface. Ordinary
    // edge-connected near-white pixels are visually identical to that surface;
    // stopping at already-transparent pixels preserves opaque interior detail
    // and any soft glow that has become semi-transparent.
    private static void RemoveEdgeWhiteBackground(Bitmap bitmap) {
      // This is a queue-based flood fill seeded with every border pixel. Corner pixels are queued
      // twice, and the visited array drops the repeat.
      bool[,] visited = new bool[bitmap.Width, bitmap.Height];
      var pending = new Queue<Point>();
      for (int x = 0; x < bitmap.Width; ++x) {
        pending.Enqueue(new Point(x, 0));
        pending.Enqueue(new Point(x, bitmap.Height - 1));
      }
      for (int y = 0; y < bitmap.Height; ++y) {
        pending.Enqueue(new Point(0, y));
        pending.Enqueue(new Point(bitmap.Width - 1, y));
      }
      while (pending.Count > 0) {
        Point p = pending.Dequeue();
        // Neighbours are queued without bounds checks, so points off the bitmap and points already
        // seen are discarded here.
        if (p.X < 0 || p.X >= bitmap.Width || p.Y < 0 || p.Y >= bitmap.Height ||
            visited[p.X, p.Y]) {
          continue;
        }
        visited[p.X, p.Y] = true;
        Color color = bitmap.GetPixel(p.X, p.Y);
        // The fill stops at fully transparent pixels and at any pixel with a channel below 245.
        // For example, (250,250,250) opaque is cleared, while (244,255,255) is kept and blocks the
        // fill.
        if (color.A == 0 || color.R < 245 || color.G < 245 || color.B < 245)
          continue;
        // Only cleared pixels queue their four neighbours. That limits the removal to near-white
        // regions connected to the border, so white enclosed by the penguin's outline survives.
        bitmap.SetPixel(p.X, p.Y, Color.Transparent);
        pending.Enqueue(new Point(p.X + 1, p.Y));
        pending.Enqueue(new Point(p.X - 1, p.Y));
        pending.Enqueue(new Point(p.X, p.Y + 1));
        pending.Enqueue(new Point(p.X, p.Y - 1));
      }
    }
  }

  // Data models

  sealed class UserInfo {
    public string Id, Nickname, Avatar, Signature, Status;
    public int ActiveDays;
  }

  // QQ level system: the max level is 64. The nth individual level needs
  // n * (n + 4) active days. The period counts (stars, moons, suns, crown)
  // are derived from the level and are display metadata.
  sealed class QQLevelDescription {
    public int Level;      // 1..64
    public int DaysNeeded; // Level * (Level + 4)
    public int Stars;      // 0..3, the smallest active-day period
    public int Moons;      // 0..3, the second active-day period
    public int Suns;       // 0..3, the third active-day period
    public int Crowns;     // 0..1, the largest active-day period
  }

  sealed class QQLevelProgress {
    public int ActiveDays;
    public int DaysUntilNextLevel; // zero at the maximum level
    public bool IsMaxLevel;
    public QQLevelDescription Current; // null below level 1
  }

  static class QQLevelSystem {
    public const int MaxLevel = 64;

    // Cumulative level thresholds are n * (n + 4).
    public static int LevelToDays(int level) {
      if (level < 1 || level > MaxLevel)
        throw new ArgumentOutOfRangeException("level", "QQ level must be between 1 and 64.");
      // The thresholds are cumulative: level 1 needs 5 days, level 2 needs 12, and level 64 needs
      // 64 × 68 = 4352.
      long days = (long)level * (level + 4);
      if (days > int.MaxValue)
        throw new OverflowException("The required active days exceed Int32.MaxValue.");
      return (int)days;
    }

    /// <summary>
    /// Inverts n² + 4n = days with the quadratic formula, giving n = (√(16 + 4·days) − 4) / 2, then
    /// corrects it with exact long arithmetic. For 12 days, √64 = 8, which gives level 2. For 11
    /// days, √60 ≈ 7.75, which gives level 1. 0 to 4 days yield 0, and anything from 4352 up is
    /// capped at 64.
    /// </summary>
    public static int DaysToLevel(int days) {
      if (days < 0)
        throw new ArgumentOutOfRangeException("days", "Active days cannot be negative.");
      // A direct solution of n^2+4n-days is corrected locally to avoid
      // floating-point boundary drift around exact and nearby thresholds.
      int level = Math.Max(0, (int)Math.Floor((Math.Sqrt(16.0 + 4.0 * days) - 4.0) / 2.0));
      while ((level + 1) * (level + 5L) <= days) ++level;
      while (level > 0 && level * (level + 4L) > days) --level;
      return Math.Min(MaxLevel, level);
    }

    public static QQLevelDescription DescribeLevel(int level) {
      if (level < 1 || level > MaxLevel)
        throw new ArgumentOutOfRangeException("level", "QQ level must be between 1 and 64.");
      // The period counts are the base-4 digits of the level. Level 23 gives 3 stars, (23/4) % 4 =
      // 1 moon, 1 sun and no crown. Level 64 gives zero of each lower period and one crown.
      return new QQLevelDescription {
        Level = level,
        DaysNeeded = LevelToDays(level),
        Stars = level % 4,
        Moons = (level / 4) % 4,
        Suns = (level / 16) % 4,
        Crowns = level / MaxLevel
      };
    }

    public static QQLevelProgress DescribeDays(int activeDays) {
      // Negative day counts throw here, before any progress is built.
      int level = DaysToLevel(activeDays);
      bool max = level >= MaxLevel;
      // For 20 days the level is 2 (threshold 12), and level 3 needs 21, so one day remains. For 0
      // days, Current is null and 5 days remain. At level 64 the remainder is zero.
      return new QQLevelProgress {
        ActiveDays = activeDays,
        DaysUntilNextLevel = max ? 0 : LevelToDays(level + 1) - activeDays,
        IsMaxLevel = max,
        Current = level == 0 ? null : DescribeLevel(level)
      };
    }
  }

  sealed class ContactInfo {
    public UserInfo User;
    public string Group;
  }

  sealed class FriendRequestInfo {
    public DateTime Time;  // when the add request was received
    public string FromId;
    public string Nickname;
    public string Group;
  }

  sealed class UnreadMessageInfo {
    public string PeerId;
    public string Nickname;
    public int Count;
    public long LastTicks;
    public string Kind;
    public string Text;
  }

  sealed class ChatMessage {
    public string Id;
    public string ServerId;
    public long Sequence;
    public long Ticks;
    public DateTime Time;
    public string From, To, Kind, Text;
    public int State;
    public bool LegacyPending;
  }

  // The chat database uses the operating system's native SQLite from
  // winsqlite3.dll, so no third-party SQLite binaries are required.
  sealed class NativeSqlite : IDisposable {
    const string Library = "winsqlite3.dll";
    /// <summary>
    /// These are SQLite's SQLITE_OK, SQLITE_ROW and SQLITE_DONE result codes.
    /// </summary>
    const int Ok = 0, Row = 100, Done = 101;
    /// <summary>
    /// The open flags are read-write plus create, together with full-mutex (serialized) mode, which
    /// lets one connection be used from several threads.
    /// </summary>
    const int OpenReadWrite = 0x00000002, OpenCreate = 0x00000004;
    const int OpenFullMutex = 0x00010000;

    /// <summary>
    /// Every string argument is passed as the zero-terminated UTF-8 array produced by Utf8.
    /// </summary>
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_open_v2")]
    static extern int sqlite3_open_v2(byte[] filename, out IntPtr database, int flags, IntPtr vfs);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_close_v2")]
    static extern int sqlite3_close_v2(IntPtr database);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_busy_timeout")]
    static extern int sqlite3_busy_timeout(IntPtr database, int milliseconds);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_errmsg")]
    static extern IntPtr sqlite3_errmsg(IntPtr database);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_exec")]
    static extern int sqlite3_exec(IntPtr database, byte[] sql, IntPtr callback, IntPtr argument,
      out IntPtr error);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_free")]
    static extern void sqlite3_free(IntPtr value);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_prepare_v2")]
    static extern int sqlite3_prepare_v2(IntPtr database, byte[] sql, int bytes,
      out IntPtr statement, IntPtr tail);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_step")]
    static extern int sqlite3_step(IntPtr statement);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_finalize")]
    static extern int sqlite3_finalize(IntPtr statement);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_bind_text")]
    static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int bytes,
      IntPtr destructor);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_bind_int64")]
    static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_bind_null")]
    static extern int sqlite3_bind_null(IntPtr statement, int index);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_column_text")]
    static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_column_bytes")]
    static extern int sqlite3_column_bytes(IntPtr statement, int column);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_column_int64")]
    static extern long sqlite3_column_int64(IntPtr statement, int column);
    [DllImport(Library, CallingConvention=CallingConvention.Cdecl, EntryPoint="sqlite3_changes")]
    static extern int sqlite3_changes(IntPtr database);

    /// <summary>
    /// These expose the row and done codes to NativeSqliteStatement, which interprets step results.
    /// </summary>
    internal const int ResultRow = Row, ResultDone = Done;
    IntPtr handle;
    public NativeSqlite(string path) {
      // SQLite does not create missing folders, so the database's directory is created first.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      int code = sqlite3_open_v2(Utf8(path), out handle,
        OpenCreate | OpenReadWrite | OpenFullMutex, IntPtr.Zero);
      if (code != Ok || handle == IntPtr.Zero) {
        throw new IOException("Unable to open local chat database: " + ErrorText());
      }
      // When the database is locked, calls keep retrying for up to five seconds before returning a
      // busy error.
      sqlite3_busy_timeout(handle, 5000);
    }
    /// <summary>
    /// Runs SQL text without parameters, which may contain several statements. The error string
    /// allocated by SQLite is copied into the exception message and then released with
    /// sqlite3_free.
    /// </summary>
    public void ExecScript(string sql) {
      IntPtr error;
      int code = sqlite3_exec(handle, Utf8(sql), IntPtr.Zero, IntPtr.Zero, out error);
      if (code == Ok) return;
      string message = error == IntPtr.Zero ? ErrorText() : Utf8Text(error, -1);
      if (error != IntPtr.Zero) sqlite3_free(error);
      throw new IOException("Local chat database error: " + message);
    }

    public NativeSqliteStatement Prepare(string sql, params object[] values) {
      IntPtr statement;
      byte[] encoded = Utf8(sql);
      // The length excludes the trailing zero byte. Only the first statement in the SQL is
      // compiled, because the tail pointer is not requested.
      int code = sqlite3_prepare_v2(handle, encoded, encoded.Length - 1, out statement,
        IntPtr.Zero);
      if (code != Ok) throw new IOException("Local chat database error: " + ErrorText());
      var result = new NativeSqliteStatement(this, statement);
      try {
        // Values bind positionally to SQLite's 1-based parameter indexes. If a bind fails, the
        // statement is finalized before the exception propagates.
        for (int i = 0; i < values.Length; ++i) result.Bind(i + 1, values[i]);
        return result;
      } catch {
        result.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Expects a statement that finishes in a single step, so a query that returns a row throws.
    /// Returns the number of rows changed, as reported by sqlite3_changes.
    /// </summary>
    public int Execute(string sql, params object[] values) {
      using (NativeSqliteStatement statement = Prepare(sql, values)) {
        int code = statement.StepCode();
        if (code != Done)
          throw new IOException("Local chat database error: " + ErrorText());
        return sqlite3_changes(handle);
      }
    }

    string ErrorText() {
      return handle == IntPtr.Zero ? "unknown error"
        : Utf8Text(sqlite3_errmsg(handle), -1);
    }
    public void Dispose() {
      if (handle == IntPtr.Zero) return;
      // Calling Dispose twice is harmless. sqlite3_close_v2 defers the real close until every
      // outstanding statement has been finalized.
      sqlite3_close_v2(handle);
      handle = IntPtr.Zero;
    }

    internal static void BindText(IntPtr statement, int index, string value) {
      // A null string binds SQL NULL rather than empty text.
      if (value == null) { sqlite3_bind_null(statement, index); return; }
      byte[] encoded = Utf8(value);
      // Transient makes SQLite copy the bytes, so the managed array may be collected as soon as
      // this call returns.
      if (sqlite3_bind_text(statement, index, encoded, encoded.Length - 1, Transient) != Ok)
        throw new IOException("Unable to bind local chat value.");
    }
    internal static void BindInt64(IntPtr statement, int index, long value) {
      if (sqlite3_bind_int64(statement, index, value) != Ok)
        throw new IOException("Unable to bind local chat value.");
    }
    internal static int Step(IntPtr statement) { return sqlite3_step(statement); }
    internal static void Finalize(IntPtr statement) { sqlite3_finalize(statement); }
    /// <summary>
    /// A NULL column comes back as an empty string, so callers cannot tell NULL from empty text.
    /// The byte count is read after the text pointer, which is the order SQLite requires.
    /// </summary>
    internal static string ColumnText(IntPtr statement, int column) {
      IntPtr value = sqlite3_column_text(statement, column);
      return value == IntPtr.Zero ? ""
        : Utf8Text(value, sqlite3_column_bytes(statement, column));
    }
    internal static long ColumnInt64(IntPtr statement, int column) {
      return sqlite3_column_int64(statement, column);
    }

    // SQLITE_TRANSIENT makes SQLite retain its own copy of bound text/blobs.
    private static readonly IntPtr Transient = new IntPtr(-1);
    /// <summary>
    /// A null value becomes empty text. One zero byte is appended, so "ab" becomes three bytes.
    /// </summary>
    static byte[] Utf8(string value) {
      byte[] text = Encoding.UTF8.GetBytes(value ?? "");
      byte[] terminated = new byte[text.Length + 1];
      Buffer.BlockCopy(text, 0, terminated, 0, text.Length);
      return terminated;
    }
    /// <summary>
    /// A negative length means the text is zero-terminated, so the method scans for the terminator
    /// before copying.
    /// </summary>
    static string Utf8Text(IntPtr value, int length) {
      if (value == IntPtr.Zero) return "";
      if (length < 0) {
        length = 0;
        while (Marshal.ReadByte(value, length) != 0) ++length;
      }
      byte[] bytes = new byte[length];
      if (length > 0) Marshal.Copy(value, bytes, 0, length);
      return Encoding.UTF8.GetString(bytes);
    }
  }

  /// <summary>
  /// Wraps one prepared statement handle, which must be disposed so the statement is finalized.
  /// </summary>
  sealed class NativeSqliteStatement : IDisposable {
    readonly NativeSqlite database;
    IntPtr handle;
    public NativeSqliteStatement(NativeSqlite owner, IntPtr statement) {
      database = owner;
      handle = statement;
    }
    /// <summary>
    /// null binds NULL, int and long bind as 64-bit integers, and bool binds as 1 or 0. Anything
    /// else binds as text from Convert.ToString, which formats with the current culture.
    /// </summary>
    public void Bind(int index, object value) {
      if (value == null) { NativeSqlite.BindText(handle, index, null); return; }
      if (value is int) { NativeSqlite.BindInt64(handle, index, (int)value); return; }
      if (value is long) { NativeSqlite.BindInt64(handle, index, (long)value); return; }
      if (value is bool) {
        NativeSqlite.BindInt64(handle, index, (bool)value ? 1L : 0L); return;
      }
      NativeSqlite.BindText(handle, index, Convert.ToString(value));
    }
    public int StepCode() {
      return NativeSqlite.Step(handle);
    }
    /// <summary>
    /// Returns true for a row and false when the statement is finished. Any other code, such as
    /// busy or error, throws, so callers can loop on while (Read()).
    /// </summary>
    public bool Read() {
      int code = StepCode();
      if (code == NativeSqlite.ResultRow) return true;
      if (code == NativeSqlite.ResultDone) return false;
      throw new IOException("Unable to read local chat database.");
    }
    public string Text(int column) { return NativeSqlite.ColumnText(handle, column); }
    public long Int64(int column) { return NativeSqlite.ColumnInt64(handle, column); }
    public void Dispose() {
      if (handle == IntPtr.Zero) return;
      // The handle is zeroed after finalizing, so disposing twice does nothing.
      NativeSqlite.Finalize(handle);
      handle = IntPtr.Zero;
    }
  }
}
