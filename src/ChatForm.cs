/*
 * Shows a conversation with one peer: the constructor replays the stored history, Receive appends
 * messages that arrive while the window is open, and Send posts typed text. Every line of the
 * history goes through Append, which shows the sender's nickname, the local time and a failure
 * mark. Send writes to ChatStore before and after the network call, so the store holds the message
 * even if the window closes while the call is still running.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  /// <summary>
  /// The chat with one peer: the history from ChatStore, an input box and a send button.
  /// </summary>
  internal sealed class ChatForm : ClassicForm {
    readonly UserInfo owner, peer;
    TextBox historyBox, inputBox;

    public ChatForm(UserInfo user,UserInfo other):base("与 "+other.Nickname+" 聊天中",new Size(420,420)){
      owner=user;peer=other;
      historyBox=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,Location=new Point(8,32),Size=new Size(Width-16,250)};
      Controls.Add(historyBox);
      inputBox=new TextBox{Multiline=true,Location=new Point(8,290),Size=new Size(Width-16,84)};
      Controls.Add(inputBox);
      QButton send=new QButton{Text="发送",Location=new Point(Width-86,Height-38),Size=new Size(70,26)};
      send.Click+=delegate{Send();};
      Controls.Add(send);
      // The history is read after historyBox exists, because Append writes into it.
      foreach(ChatMessage message in ChatStore.History(owner.Id,peer.Id)) Append(message);
    }

    public void Receive(ChatMessage message){Append(message);}

    void Append(ChatMessage message){
      // Any message not from the owner is labelled with the peer's nickname.
      string name=message.From==owner.Id?owner.Nickname:peer.Nickname;
      // Ticks are UTC ticks, as Send takes them from DateTime.UtcNow, so they are marked UTC
      // before being converted to local time.
      string time=new DateTime(message.Ticks,DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
      string failed=message.State==ChatStore.Failed?"（发送失败）":"";
      // Each newline in the text gains two spaces, so every line of a multi-line message stays
      // indented under its header.
      historyBox.AppendText(name+"  "+time+failed+"\r\n  "+message.Text.Replace("\n","\n  ")+"\r\n");
    }

    /// <summary>
    /// The message is stored and shown before it is sent, then marked sent or failed.
    /// </summary>
    async void Send(){
      string text=inputBox.Text;
      // Whitespace-only input sends nothing and is left in the box.
      if(text.Trim().Length==0)return;
      inputBox.Clear();
      var message=new ChatMessage{From=owner.Id,To=peer.Id,Kind="text",Text=text,Ticks=DateTime.UtcNow.Ticks,State=ChatStore.Pending};
      ChatStore.Add(owner.Id,message);
      Append(message);
      // The blocking socket call runs on a pool thread, and the await resumes on the UI thread. On
      // success, SendMessage has already written the server's id and sequence into message before
      // MarkSent stores it.
      bool sent=await Task.Run(()=>ServerApi.SendMessage(message));
      if(sent){ChatStore.MarkSent(owner.Id,message);return;}
      ChatStore.MarkFailed(owner.Id,message);
      // The window may have been closed during the await. The failure is still recorded in
      // ChatStore, but the note is written only to a live text box.
      if(!IsDisposed)historyBox.AppendText("消息发送失败："+ServerApi.LastError+"\r\n");
    }

    protected override void OnPaint(PaintEventArgs e){
      base.OnPaint(e);
      // Fills the content area below the 24-pixel title bar, inside the 2-pixel frame that
      // ClassicForm draws.
      using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(2,24,Width-4,Height-26),Color.FromArgb(243,253,255),Color.FromArgb(207,239,250),LinearGradientMode.Vertical))
        e.Graphics.FillRectangle(b,2,24,Width-4,Height-26);
    }
  }
}
