/*
 * Builds a fixed-size login window with an account combo box, a password box, a status selector, a
 * remember-account check box and skinned buttons, and paints its skin background itself. Saved
 * logins are read when the controls are built; they fill the account list and the password for the
 * first entry, and picking an account fills in its password. Logging in first takes a named mutex
 * for that account, so the same account cannot log in twice on this machine. It then calls the
 * server off the UI thread. On failure it releases the mutex and shows the error; on success it
 * saves or forgets the credentials and opens the main window, keeping the mutex until this hidden
 * form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace QQ2008RevivalClient {
  internal sealed class LoginForm : ClassicForm {
    ComboBox accountBox;
    TextBox passwordBox;
    StatusSelector statusBox;
    CheckBox rememberLogin;
    Label message;
    /// <summary>
    /// Guards Login against re-entry while a server call is still running.
    /// </summary>
    bool loggingIn;
    /// <summary>
    /// Handle to the per-account named mutex; ownsAccountMutex is true only when this form actually
    /// acquired it, so ReleaseAccountLock never releases a mutex it does not own.
    /// </summary>
    Mutex accountMutex;
    bool ownsAccountMutex;
    /// <summary>
    /// Filled by LoadRememberedLogins and searched case-insensitively by ApplySelectedLogin.
    /// </summary>
    private List<RememberedLogin> rememberedLogins = new List<RememberedLogin>();

    public LoginForm():base("QQ2008复刻版", new Size(330,302)){Build();}
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // BeginInvoke defers activation until the Shown processing finishes; any failure is
      // swallowed because activation is only cosmetic.
      try { BeginInvoke(new Action(() => WindowForeground.ActivateOnce(this))); } catch { }
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
      // Releasing here also covers a successful login, because closing the main window calls Close
      // on this hidden form.
      ReleaseAccountLock();
      base.OnFormClosed(e);
    }
    void Build(){
      accountBox=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,
        FlatStyle=FlatStyle.Flat,IntegralHeight=false,
        MaxDropDownItems=8,
        DropDownWidth=148,
        BackColor=Color.FromArgb(247,253,255),
        Font=new Font("SimSun",9F,FontStyle.Regular),
        ForeColor=Color.FromArgb(38,103,132),Location=new Point(93,97),Size=new Size(148,21)};
      // Enter in the account box moves to the password box; Enter there logs in.
      accountBox.KeyDown += (s,e) => { if(e.KeyCode==Keys.Return) passwordBox.Focus(); };
      // These Invalidate calls make OnPaint redraw the field frames, which depend on the Focused
      // state of each box.
      accountBox.GotFocus += (s,e) => Invalidate();
      accountBox.LostFocus += (s,e) => Invalidate();
      accountBox.DropDown += (s,e) => Invalidate();
      accountBox.DropDownClosed += (s,e) => Invalidate();
      // SelectionChangeCommitted fires only on a user choice, not when SelectedIndex is set in
      // code.
      accountBox.SelectionChangeCommitted += (s,e) => ApplySelectedLogin();
      // Typing a different account clears the password so a remembered password is not sent with
      // another account.
      accountBox.TextUpdate += (s,e) => {
        passwordBox.Clear();
      };
      Controls.Add(accountBox);
      passwordBox=new TextBox{
        BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(247,253,255),
        Font=new Font("SimSun",9F,FontStyle.Regular),ForeColor=Color.FromArgb(38,103,132),
        AutoSize=false,Location=new Point(96,139),Size=new Size(124,18),PasswordChar='*'};
      passwordBox.KeyDown += (s,e) => { if(e.KeyCode==Keys.Return) Login(); };
      passwordBox.GotFocus += (s,e) => Invalidate();
      passwordBox.LostFocus += (s,e) => Invalidate();
      Controls.Add(passwordBox);
      // Must run after passwordBox exists, since it writes the first remembered password into it.
      LoadRememberedLogins();
      statusBox=new StatusSelector{SelectedIndex=0,Location=new Point(112,169),Size=new Size(70,22)};
      Controls.Add(statusBox);
      rememberLogin=new CheckBox{Text="记住帐号",Checked=true,Font=new Font("SimSun",9F,FontStyle.Regular),ForeColor=Color.FromArgb(38,103,132),
        BackColor=Color.Transparent,Location=new Point(183,170),Size=new Size(85,22)};
      Controls.Add(rememberLogin);
      Label register=new Label{Text="申请帐号",Font=new Font("SimSun",9F,FontStyle.Regular),
        ForeColor=Color.FromArgb(38,103,132),Location=new Point(251,100),Size=new Size(68,18),BackColor=Color.Transparent,Cursor=Cursors.Hand};
      register.Click += (s,e) => RegisterAccount();
      Controls.Add(register);
      Label forgot=new Label{Text="忘了密码?",Font=new Font("SimSun",9F,FontStyle.Regular),
        ForeColor=Color.FromArgb(38,103,132),Location=new Point(251,140),Size=new Size(72,18),BackColor=Color.Transparent,Cursor=Cursors.Hand};
      Controls.Add(forgot);
      var safe=LoginButton("查杀木马",false);safe.Location=new Point(13,205);safe.Size=new Size(78,21);
      safe.Font=new Font(safe.Font.FontFamily,10);safe.ImageAsset="login_skin/login_safe_icon.png";
      safe.ImageSize=new Size(15,15);safe.ImageTextGap=2;safe.ContentOffsetX=-3;safe.ForeColor=Color.FromArgb(150,181,193);
      Controls.Add(safe);
      var settings=LoginButton("设置↓",false);settings.Location=new Point(100,205);settings.Size=new Size(68,21);Controls.Add(settings);
      var login=LoginButton("登录",true);login.Location=new Point(238,205);login.Size=new Size(74,21);
      login.Click += (s,e) => Login();Controls.Add(login);
      message=new Label{Text="请输入账号密码登录，或点击“申请账号”注册。",Location=new Point(52,249),Size=new Size(260,38),BackColor=Color.Transparent,Font=new Font("SimSun",9F,FontStyle.Regular),ForeColor=Color.FromArgb(45,64,84)};
      Controls.Add(message);
      AddLabel("QQ帐号",22,99);AddLabel("QQ密码",22,141);AddLabel("状态：",72,174);
    }
    /// <summary>
    /// All buttons share the same skin bitmaps; isDefault selects the default-button look.
    /// </summary>
    SkinButton LoginButton(string text,bool isDefault){return new SkinButton{Text=text,NormalAsset="login_skin/button_normal.bmp",HoverAsset="login_skin/button_hover.bmp",DownAsset="login_skin/button_down.bmp",DefaultAsset="login_skin/button_default.bmp",IsDefault=isDefault,ForeColor=Color.FromArgb(18,73,105)};}
    void AddLabel(string text,int x,int y){Controls.Add(new Label{Text=text,Font=new Font("SimSun",9F,FontStyle.Regular),BackColor=Color.Transparent,ForeColor=Color.FromArgb(38,103,132),Location=new Point(x,y),Size=new Size(58,17)});}

    void RegisterAccount() {
      using (var registerForm = new RegisterForm()) {
        if (registerForm.ShowDialog(this) == DialogResult.OK) {
          // The new account is placed in the box with an empty password so the user types it to
          // log in.
          accountBox.Text = registerForm.RegisteredId;
          passwordBox.Text = "";
          message.Text = "注册成功，帐号：" + registerForm.RegisteredId + "\r\n账号由服务器按顺序发放。";
          passwordBox.Focus();
        }
      }
    }

    private void LoadRememberedLogins() {
      this.rememberedLogins = RememberedLoginStore.Load();
      this.accountBox.Items.Clear();
      foreach (RememberedLogin login in this.rememberedLogins) {
        this.accountBox.Items.Add(login.Account);
      }
      if (this.rememberedLogins.Count == 0) {
        return;
      }
      // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the password is
      // filled directly on the next line.
      this.accountBox.SelectedIndex = 0;
      this.passwordBox.Text = this.rememberedLogins[0].Password ?? "";
    }

    private void ApplySelectedLogin() {
      // SelectedItem is null when the text was typed rather than picked, so no login matches and
      // the password is cleared.
      string account = this.accountBox.SelectedItem as string;
      RememberedLogin login = this.rememberedLogins.FirstOrDefault(value => string.Equals(value.Account, account, StringComparison.OrdinalIgnoreCase));
      this.passwordBox.Text = login == null ? "" : login.Password ?? "";
      this.passwordBox.Focus();
      this.passwordBox.SelectAll();
    }

    async void Login(){
      if(loggingIn)return;
      // The trimmed id is used for the mutex name, the server call and the login store alike.
      var id=accountBox.Text.Trim();
      // Acquiring first releases any lock from an earlier attempt, so retrying with another
      // account swaps the lock.
      if(!TryAcquireAccountLock(id)){
        message.Text="这个 QQ 号已经在本机登录，不能重复登录。";return;
      }
      var password=passwordBox.Text;
      var status=StatusValue();
      loggingIn=true;accountBox.Enabled=false;passwordBox.Enabled=false;
      message.Text="正在安全登录…";
      // The server call runs on a worker thread; the await resumes on the UI thread, so the
      // control updates below run there.
      var info=await Task.Run(() => ServerApi.Login(id,password,status));
      loggingIn=false;accountBox.Enabled=true;passwordBox.Enabled=true;
      // A null result means failure; the lock is released so the same account can try again.
      if(info==null){
        ReleaseAccountLock();
        message.Text="登录失败："+ServerApi.LastError;return;
      }
      // Credentials are saved or removed only after a successful login.
      if (this.rememberLogin.Checked) {
        RememberedLoginStore.Remember(id, password);
      } else {
        RememberedLoginStore.Forget(id);
      }
      // The form is hidden rather than closed so it keeps holding the account mutex while the main
      // window is open.
      Hide();var main=new MainForm(info);
      main.FormClosed += (s,e)=>Close();
      main.Show();
      WindowForeground.ActivateOnce(main);
    }

    private bool TryAcquireAccountLock(string id) {
      ReleaseAccountLock();
      // Only letters and digits go into the mutex name; for example " 10001 " is trimmed to
      // "10001", and "a-b" becomes "ab", so ids that differ only in other characters share one
      // lock. An id with none becomes "invalid".
      string safeName = new string((id ?? "").Where(char.IsLetterOrDigit).ToArray());
      if (safeName.Length == 0) safeName = "invalid";
      try {
        // The Global prefix makes the lock visible across sessions; WaitOne(0) tries once without
        // blocking.
        this.accountMutex = new Mutex(false, "Global\\QQ2008RevivalClient.Account." + safeName);
        try {
          ownsAccountMutex = this.accountMutex.WaitOne(0, false);
        } catch (AbandonedMutexException) {
          ownsAccountMutex = true;
        }
      } catch (UnauthorizedAccessException) {
        if (this.accountMutex != null) this.accountMutex.Dispose();
        this.accountMutex = new Mutex(false, "Local\\QQ2008RevivalClient.Account." + safeName);
        try {
          ownsAccountMutex = this.accountMutex.WaitOne(0, false);
        } catch (AbandonedMutexException) {
          ownsAccountMutex = true;
        }
      }
      if (ownsAccountMutex) return true;
      // On failure the handle is disposed so this form keeps no reference to another instance's
      // mutex.
      if (this.accountMutex != null) {
        this.accountMutex.Dispose();
        this.accountMutex = null;
      }
      return false;
    }

    /// <summary>
    /// Safe to call repeatedly: with no handle it returns, otherwise it releases only an owned
    /// mutex, ignores release errors, and always disposes and clears the handle.
    /// </summary>
    private void ReleaseAccountLock() {
      if (this.accountMutex == null) return;
      if (ownsAccountMutex) {
        try { this.accountMutex.ReleaseMutex(); } catch { }
      }
      this.ownsAccountMutex = false;
      this.accountMutex.Dispose();
      this.accountMutex = null;
    }

      /// <summary>
      /// Maps selector positions 1–3 to server status strings; index 0 or any other value gives
      /// "online".
      /// </summary>
      string StatusValue(){
      if(statusBox.SelectedIndex==1)return "leave";
      if(statusBox.SelectedIndex==2)return "busy";
      if(statusBox.SelectedIndex==3)return "nobother";
      return "online";
    }

    /// <summary>
    /// Layers are drawn in order: banner, body, field frames, icons, borders, message panel and
    /// shield. Sizes follow the form, so at 330×302 the body rectangle is 324×228.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      SkinRenderer.Draw(e.Graphics, "login_skin/banner.bmp", new Rectangle(3, 24, 324, 47));
      SkinRenderer.Draw(e.Graphics, "login_skin/body.bmp", new Rectangle(3, 71, Width - 6, Height - 74));
      DrawField(e.Graphics, new Rectangle(92, 96, 150, 22), accountBox.Focused);
      DrawLoginIcon(e.Graphics, "login_skin/login_account_arrow.png", 76, 102, 12, 12);
      DrawField(e.Graphics, new Rectangle(92, 135, 150, 22), passwordBox.Focused);
      DrawLoginIcon(e.Graphics, "login_skin/login_keyboard.png", 73, 142, 16, 16);
      DrawLoginIcon(e.Graphics, "login_skin/login_password_lock.png", 224, 142, 12, 12);
      using (Pen blue = new Pen(Color.FromArgb(153, 206, 226))) e.Graphics.DrawRectangle(blue, 7, 79, Width - 15, 118);
      using (Pen outer = new Pen(Color.FromArgb(128, 204, 231))) e.Graphics.DrawRectangle(outer, 3, 71, Width - 7, Height - 75);
      using (SolidBrush info = new SolidBrush(Color.FromArgb(247, 253, 255))) e.Graphics.FillRectangle(info, 7, 242, Width - 14, 52);
      using (Pen infoBorder = new Pen(Color.FromArgb(153, 206, 226))) e.Graphics.DrawRectangle(infoBorder, 7, 242, Width - 15, 51);
      DrawShield(e.Graphics, 20, 255);
    }

    /// <summary>
    /// The field bitmap is nine-sliced with 7-pixel edges, so corners keep their size while the
    /// middle stretches.
    /// </summary>
    void DrawField(Graphics g, Rectangle rect, bool focused) {
      SkinRenderer.DrawNine(g, focused ? "login_skin/field_focus.bmp" : "login_skin/field_normal.bmp", rect, new Padding(7, 7, 7, 7));
    }

    /// <summary>
    /// Missing icons are skipped. Nearest-neighbour scaling with half-pixel offset keeps small
    /// icons sharp, and the previous modes are restored so later drawing is unaffected.
    /// </summary>
    void DrawLoginIcon(Graphics g, string asset, int x, int y, int width, int height) {
      if (!SkinRenderer.Exists(asset)) return;
      var oldInterpolation = g.InterpolationMode;
      var oldPixelOffset = g.PixelOffsetMode;
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      try {
        using (var image = Assets.Img(asset)) {
          g.DrawImage(image, new Rectangle(x, y, width, height));
        }
      } finally {
        g.InterpolationMode = oldInterpolation;
        g.PixelOffsetMode = oldPixelOffset;
      }
    }

    void DrawShield(Graphics g,int x,int y){
      // Six points form a shield spanning x-2 to x+22 and y to y+29, with a white cross drawn over
      // it.
      Point[] p=new[]{new Point(x+10,y),new Point(x+22,y+5),new Point(x+21,y+20),new Point(x+10,y+29),new Point(x-1,y+20),new Point(x-2,y+5)};
      using(SolidBrush b=new SolidBrush(Color.FromArgb(239,95,29)))g.FillPolygon(b,p);
      using(Pen w=new Pen(Color.White,3)){g.DrawLine(w,x+5,y+8,x+16,y+20);g.DrawLine(w,x+16,y+8,x+5,y+20);}
    }
    /// <summary>
    /// Draws a 10×10 green dot with a white two-segment check mark at (x, y).
    /// </summary>
    void DrawStatusDot(Graphics g,int x,int y){using(SolidBrush fg=new SolidBrush(Color.FromArgb(47,175,44)))g.FillEllipse(fg,x,y,10,10);using(Pen p=new Pen(Color.White,2)){g.DrawLine(p,x+3,y+5,x+5,y+7);}using(Pen p=new Pen(Color.White,2)){g.DrawLine(p,x+5,y+7,x+8,y+3);}}
  }
}
