/*
 * The main window after login shows the user's nickname, id and avatar, a search box that filters
 * the contact list, and a find button. It wires the contact list's events to chat windows,
 * deletion and the profile card. The chats dictionary keeps at most one ChatForm per peer id, and
 * an entry is removed when its form closes. A 2-second timer polls for messages, and the polling
 * flag keeps polls from overlapping. Contacts are fetched from the server at start, after a
 * deletion and after a find dialog returns OK, and each result is saved to ContactCache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  internal sealed class MainForm : ClassicForm {
    readonly UserInfo user;
    ContactList contactList;
    TextBox searchBox;
    ProfileCard profileCard;
    /// <summary>
    /// Keyed by peer id; an entry is removed in OpenChat's FormClosed handler.
    /// </summary>
    readonly Dictionary<string,ChatForm> chats=new Dictionary<string,ChatForm>();
    /// <summary>
    /// This is the Windows Forms timer, so Tick and PollMessages start on the UI thread every 2000
    /// ms.
    /// </summary>
    readonly Timer pollTimer=new Timer{Interval=2000};
    /// <summary>
    /// The flag is true while a poll is awaiting the server. Tick keeps firing during that time,
    /// and this flag stops a second poll from starting.
    /// </summary>
    bool polling;

    public MainForm(UserInfo info):base("QQ2008", new Size(260,560)){
      user=info;
      Controls.Add(new Label{Text=user.Nickname,Font=new Font("SimSun",10.5F,FontStyle.Bold),BackColor=Color.Transparent,ForeColor=Color.FromArgb(18,73,105),Location=new Point(62,34),Size=new Size(190,18)});
      Controls.Add(new Label{Text=user.Id,BackColor=Color.Transparent,ForeColor=Color.FromArgb(38,103,132),Location=new Point(62,56),Size=new Size(190,16)});
      searchBox=new TextBox{Location=new Point(6,86),Size=new Size(Width-12,21)};
      Controls.Add(searchBox);
      // The list first shows the contacts cached by the last run; RefreshContacts replaces them
      // with the server's.
      contactList=new ContactList(user){Location=new Point(4,112),Size=new Size(Width-8,Height-154)};
      Controls.Add(contactList);
      // The filter is trimmed and the list is reloaded on every change of the text.
      searchBox.TextChanged+=delegate{contactList.Filter=searchBox.Text.Trim();contactList.Reload();};
      contactList.DeleteContact+=DeleteContact;
      contactList.OpenContact+=id=>OpenChat(contactList.FindUser(id));
      // Making the main window the card's owner ties the card's minimizing and closing to it.
      profileCard=new ProfileCard{Owner=this};
      contactList.ProfileCardRequested+=profileCard.ShowFor;
      contactList.ProfileCardPointerLeft+=profileCard.Hide;
      QButton find=new QButton{Text="查找",Location=new Point(6,Height-36),Size=new Size(70,26)};
      find.Click+=delegate{FindContact();};
      Controls.Add(find);
      // RefreshContacts is async void, so the constructor carries on without waiting and the
      // cached list shows until the answer arrives.
      RefreshContacts();
      pollTimer.Tick+=delegate{PollMessages();};
      pollTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e){
      // Stops further ticks once the window is closed.
      pollTimer.Stop();
      base.OnFormClosed(e);
    }

    /// <summary>
    /// One chat window per peer; asking again brings the open one forward.
    /// </summary>
    ChatForm OpenChat(UserInfo peer){
      ChatForm chat;
      if(chats.TryGetValue(peer.Id,out chat)){WindowForeground.ActivateOnce(chat);return chat;}
      chat=new ChatForm(user,peer);
      chats[peer.Id]=chat;
      // peer.Id is captured, so closing the window frees the slot and the next request creates a
      // fresh ChatForm.
      chat.FormClosed+=delegate{chats.Remove(peer.Id);};
      chat.Show();
      return chat;
    }

    /// <summary>
    /// Pulls the messages after the highest sequence received and stores each. An open chat shows
    /// it and is raised without taking the focus; a closed one opens with it in its history.
    /// </summary>
    async void PollMessages(){
      // A poll still waiting on the server makes this tick do nothing.
      if(polling)return;
      polling=true;
      try{
        // Asks only for messages above the highest sequence already stored. Because each message
        // is added to ChatStore below, the next poll moves past them.
        var messages=await Task.Run(()=>ServerApi.PullMessages(user.Id,ChatStore.LastReceivedSequence(user.Id)));
        // A null result means the request failed, and the next tick simply tries again. A form
        // closed during the wait ignores the result.
        if(messages==null||IsDisposed)return;
        foreach(ChatMessage message in messages){
          ChatStore.Add(user.Id,message);
          ChatForm chat;
          if(chats.TryGetValue(message.From,out chat)){chat.Receive(message);WindowForeground.RaiseOnceWithoutActivation(chat);continue;}
          string from=message.From;
          // A sender not in the contact list is looked up on the server. If that lookup gives
          // null, the message is stored but no window opens.
          UserInfo peer=contactList.FindUser(from)??await Task.Run(()=>ServerApi.GetUser(from));
          // The new ChatForm reads its history from ChatStore, which already holds this message,
          // so the message is not passed in. Later messages from the same sender in this batch
          // then find the window in chats and go through Receive.
          if(peer!=null)OpenChat(peer);
        }
      }finally{polling=false;}
    }

    async void RefreshContacts(){
      var contacts=await Task.Run(()=>ServerApi.GetContacts(user.Id));
      // On failure the current list is kept.
      if(contacts==null||IsDisposed)return;
      contactList.ReplaceContacts(contacts);
      // The cache is saved from the list's snapshot after the replacement, so the next start shows
      // these contacts.
      ContactCache.Save(user.Id,contactList.Snapshot());
    }

    async void DeleteContact(string id){
      bool deleted=await Task.Run(()=>ServerApi.DeleteContact(user.Id,id));
      // A refusal shows the server's reason, and the list is left as it was.
      if(!deleted){MessageBox.Show(this,"删除失败："+ServerApi.LastError,"QQ2008复刻版");return;}
      RefreshContacts();
    }

    void FindContact(){
      using(var find=new FindForm(user)){
        // Only an OK result refetches the contacts; the using disposes the dialog either way.
        if(find.ShowDialog(this)==DialogResult.OK) RefreshContacts();
      }
    }

    protected override void OnPaint(PaintEventArgs e){
      base.OnPaint(e);
      // The header band behind the nickname and id labels is 58 pixels high, under the title bar.
      using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(2,24,Width-4,58),Color.FromArgb(243,253,255),Color.FromArgb(196,233,248),LinearGradientMode.Vertical))
        e.Graphics.FillRectangle(b,2,24,Width-4,58);
      // The avatar image is loaded and disposed on each paint.
      using(Image avatar=Assets.Img(user.Avatar)) e.Graphics.DrawImage(avatar,12,32,40,40);
    }
  }
}
