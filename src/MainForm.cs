using System;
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
      searchBox.TextChanged+=delegate{contactList.Filter=searchBox.Text.Trim();contactList.Reload();};
      contactList.DeleteContact+=DeleteContact;
      profileCard=new ProfileCard{Owner=this};
      contactList.ProfileCardRequested+=profileCard.ShowFor;
      contactList.ProfileCardPointerLeft+=profileCard.Hide;
      QButton find=new QButton{Text="查找",Location=new Point(6,Height-36),Size=new Size(70,26)};
      find.Click+=delegate{FindContact();};
      Controls.Add(find);
      RefreshContacts();
    }

    async void RefreshContacts(){
      var contacts=await Task.Run(()=>ServerApi.GetContacts(user.Id));
      if(contacts==null||IsDisposed)return;
      contactList.ReplaceContacts(contacts);
      ContactCache.Save(user.Id,contactList.Snapshot());
    }

    async void DeleteContact(string id){
      bool deleted=await Task.Run(()=>ServerApi.DeleteContact(user.Id,id));
      if(!deleted){MessageBox.Show(this,"删除失败："+ServerApi.LastError,"QQ2008复刻版");return;}
      RefreshContacts();
    }

    void FindContact(){
      using(var find=new FindForm(user)){
        if(find.ShowDialog(this)==DialogResult.OK) RefreshContacts();
      }
    }

    protected override void OnPaint(PaintEventArgs e){
      base.OnPaint(e);
      using(LinearGradientBrush b=new LinearGradientBrush(new Rectangle(2,24,Width-4,58),Color.FromArgb(243,253,255),Color.FromArgb(196,233,248),LinearGradientMode.Vertical))
        e.Graphics.FillRectangle(b,2,24,Width-4,58);
      using(Image avatar=Assets.Img(user.Avatar)) e.Graphics.DrawImage(avatar,12,32,40,40);
    }
  }
}
