using System;
using System.Drawing;
using System.Windows.Forms;

namespace QQ2008RevivalClient {
  /// <summary>
  /// The card that shows a contact's profile while the pointer rests on its avatar. It never takes
  /// the focus from the window the user is working in.
  /// </summary>
  internal sealed class ProfileCard : Form {
    Label nickname, id, signature, level;
    UserInfo user;

    public ProfileCard(){
      FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;
      Size=new Size(250,128);BackColor=Color.FromArgb(247,253,255);Font=new Font("SimSun",9F,FontStyle.Regular);
      nickname=AddLabel(66,10,18);nickname.Font=new Font("SimSun",10.5F,FontStyle.Bold);
      id=AddLabel(66,32,16);signature=AddLabel(66,50,16);level=AddLabel(10,74,48);
    }
    Label AddLabel(int x,int y,int height){Label l=new Label{Location=new Point(x,y),Size=new Size(Width-x-8,height),BackColor=Color.Transparent,ForeColor=Color.FromArgb(38,103,132)};Controls.Add(l);return l;}

    protected override bool ShowWithoutActivation { get { return true; } }

    /// <summary>
    /// Shows the card to the left of the avatar, or to its right where the screen has no room.
    /// </summary>
    public void ShowFor(UserInfo info,Rectangle avatar){
      user=info;
      nickname.Text=info.Nickname;id.Text=info.Id;signature.Text=info.Signature;
      level.Text=LevelText(QQLevelSystem.DescribeDays(info.ActiveDays));
      int x=avatar.Left-Width-8;
      if(x<Screen.FromRectangle(avatar).WorkingArea.Left)x=avatar.Right+8;
      Location=new Point(x,avatar.Top);
      if(!Visible)Show();
      Invalidate();
      WindowForeground.SetTopMostWithoutActivation(this,true);
    }

    static string LevelText(QQLevelProgress progress){
      string days="活跃天数："+progress.ActiveDays+" 天\r\n";
      if(progress.Current==null)return days+"等级：暂无等级，还需 "+progress.DaysUntilNextLevel+" 天升到 1 级";
      QQLevelDescription l=progress.Current;
      return days+"等级："+l.Level+" 级（皇冠 "+l.Crowns+"，太阳 "+l.Suns+"，月亮 "+l.Moons+"，星星 "+l.Stars+"）\r\n"+
        (progress.IsMaxLevel?"已达最高等级":"还需 "+progress.DaysUntilNextLevel+" 天升到 "+(l.Level+1)+" 级");
    }

    protected override void OnPaint(PaintEventArgs e){
      base.OnPaint(e);
      using(Pen border=new Pen(Color.FromArgb(80,170,215))) e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);
      if(user!=null) using(Image avatar=Assets.Img(user.Avatar)) e.Graphics.DrawImage(avatar,10,10,48,48);
    }
  }
}
