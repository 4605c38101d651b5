using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QQ2008RevivalClient.Tests {
  public class ContactTests {
    public ContactTests() { TestServer.Start(); }

    static ContactInfo Contact(string id, string nickname, string group) {
      return new ContactInfo { User = new UserInfo { Id = id, Nickname = nickname, Avatar = "avatar_penguin.png", Signature = "", Status = "online", ActiveDays = 3 }, Group = group };
    }

    static int VisibleRows(ContactList list) {
      return ((System.Collections.IList)typeof(ContactList).GetField("rows", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list)).Count;
    }

    [Fact]
    public void TheMainWindowShowsTheCachedContactsAtOnceAndAHeaderClickCollapsesItsGroup() {
      var user = new UserInfo { Id = "20001", Nickname = "cache", Avatar = "avatar_penguin.png" };
      ContactCache.Save(user.Id, new List<ContactInfo> { Contact("20002", "甲", "我的好友"), Contact("20003", "乙", "我的好友") });
      using (var main = new MainForm(user)) {
        ContactList list = TestServer.Find<ContactList>(main);
        Assert.Equal(new[] { "20002:甲:我的好友:3", "20003:乙:我的好友:3" },
          list.Snapshot().Select(c => c.User.Id + ":" + c.User.Nickname + ":" + c.Group + ":" + c.User.ActiveDays));
        // Row bounds are laid out while painting; the first header sits at the top.
        list.DrawToBitmap(new Bitmap(list.Width, list.Height), list.ClientRectangle);
        MethodInfo mouseDown = typeof(ContactList).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        mouseDown.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 40, 10, 0) });
        Assert.Equal(4, VisibleRows(list));
        list.DrawToBitmap(new Bitmap(list.Width, list.Height), list.ClientRectangle);
        mouseDown.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 40, 10, 0) });
        Assert.Equal(6, VisibleRows(list));
      }
    }
  }
}
