/*
 * A modal dialog that asks for a nickname and a password and requests an account from the server.
 * A click on the register button and Enter in the password box both run Register. On success
 * RegisteredId holds the number the server issued and DialogResult becomes OK, which closes the
 * dialog. Cancel closes it with DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  internal sealed class RegisterForm : ClassicForm {
    TextBox nicknameBox, passwordBox;
    QButton register;
    Label message;

    /// <summary>
    /// Set only on success; it stays null after a cancel.
    /// </summary>
    public string RegisteredId { get; private set; }

    public RegisterForm():base("申请帐号", new Size(300,200)){
      // With MinimizeBox off and ClassicForm's MaximizeBox off, the title bar shows only Close.
      MinimizeBox=false;
      AddLabel("昵称：",22,50);
      nicknameBox=new TextBox{Location=new Point(88,47),Size=new Size(165,21)};Controls.Add(nicknameBox);
      AddLabel("密码：",22,84);
      passwordBox=new TextBox{Location=new Point(88,81),Size=new Size(165,21),PasswordChar='*'};Controls.Add(passwordBox);
      // Enter in the password box submits, just as the button does.
      passwordBox.KeyDown += (s,e) => { if(e.KeyCode==Keys.Return) Register(); };
      message=new Label{Location=new Point(22,112),Size=new Size(256,36),BackColor=Color.Transparent,ForeColor=Color.FromArgb(45,64,84)};Controls.Add(message);
      register=new QButton{Text="注册",Location=new Point(112,156),Size=new Size(70,24)};register.Click+=delegate{Register();};Controls.Add(register);
      QButton cancel=new QButton{Blue=true,Text="取消",Location=new Point(190,156),Size=new Size(70,24)};cancel.Click+=delegate{DialogResult=DialogResult.Cancel;};Controls.Add(cancel);
    }
    void AddLabel(string text,int x,int y){Controls.Add(new Label{Text=text,BackColor=Color.Transparent,Location=new Point(x,y),Size=new Size(62,18)});}

    /// <summary>
    /// The server issues the account number. The request runs off the UI thread, and a refusal is
    /// shown in the dialog so the user can correct it.
    /// </summary>
    async void Register(){
      // The button is disabled while a request is pending. Enter in the password box still reaches
      // here, so this check is what stops a second request.
      if(!register.Enabled)return;
      // The nickname is trimmed, but the password is sent exactly as typed.
      string nickname=nicknameBox.Text.Trim(),password=passwordBox.Text;
      register.Enabled=false;message.Text="正在注册…";
      string id=await Task.Run(()=>ServerApi.Register(nickname,password));
      // The button is enabled again before the result is checked, so the user can retry after a
      // refusal.
      register.Enabled=true;
      if(id==null){message.Text="注册失败："+ServerApi.LastError;return;}
      // Setting DialogResult on the modal dialog closes it.
      RegisteredId=id;DialogResult=DialogResult.OK;
    }
  }
}
