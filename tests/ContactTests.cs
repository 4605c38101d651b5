/*
 * Checks the contact list: MainForm shows contacts from ContactCache at once, headers collapse
 * their group, and the search box filters rows. Row counts are read from ContactList's private
 * rows field by reflection. The remaining facts cover deleting a contact on the server and the
 * level text on ProfileCard.
 */
using System;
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
      // Builds a contact with 3 active days, which the cached list must keep.
      return new ContactInfo { User = new UserInfo { Id = id, Nickname = nickname, Avatar = "avatar_penguin.png", Signature = "", Status = "online", ActiveDays = 3 }, Group = group };
    }

    static int VisibleRows(ContactList list) {
      // The count changes by one for each contact that is shown or hidden, so it measures
      // filtering and collapsing.
      return ((System.Collections.IList)typeof(ContactList).GetField("rows", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list)).Count;
    }

    [Fact]
    public void TheMainWindowShowsTheCachedContactsAtOnceAndAHeaderClickCollapsesItsGroup() {
      var user = new UserInfo { Id = "20001", Nickname = "cache", Avatar = "avatar_penguin.png" };
      // The cache is written before the form is built, so the list can fill without asking the
      // server.
      ContactCache.Save(user.Id, new List<ContactInfo> { Contact("20002", "甲", "我的好友"), Contact("20003", "乙", "我的好友") });
      using (var main = new MainForm(user)) {
        ContactList list = TestServer.Find<ContactList>(main);
        Assert.Equal(new[] { "20002:甲:我的好友:3", "20003:乙:我的好友:3" },
          list.Snapshot().Select(c => c.User.Id + ":" + c.User.Nickname + ":" + c.Group + ":" + c.User.ActiveDays));
        MethodInfo mouseDown = typeof(ContactList).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        Action clickFirstHeader = () => {
          // Row bounds are laid out while painting; the first header sits at the top.
          list.DrawToBitmap(new Bitmap(list.Width, list.Height), list.ClientRectangle);
          // A left press at (40, 10) lands inside that first header.
          mouseDown.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 40, 10, 0) });
        };
        clickFirstHeader();
        // Collapsing hides both contacts, so 6 rows become 4; a second click brings them back.
        Assert.Equal(4, VisibleRows(list));
        clickFirstHeader();
        Assert.Equal(6, VisibleRows(list));
      }
    }

    [Fact]
    public void TheSearchBoxKeepsOnlyContactsWhoseNicknameOrIdMatches() {
      var user = new UserInfo { Id = "20011", Nickname = "search", Avatar = "avatar_penguin.png" };
      ContactCache.Save(user.Id, new List<ContactInfo> { Contact("20012", "Alice", "朋友"), Contact("20013", "bob", "家人") });
      using (var main = new MainForm(user)) {
        ContactList list = TestServer.Find<ContactList>(main);
        TextBox search = TestServer.Find<TextBox>(main);
        // Matching ignores case, so "aLI" keeps Alice and hides bob: 6 rows become 5.
        search.Text = "aLI";
        Assert.Equal(5, VisibleRows(list));
        // Id substrings match too, so "013" keeps only 20013.
        search.Text = "013";
        Assert.Equal(5, VisibleRows(list));
        search.Text = "";
        Assert.Equal(6, VisibleRows(list));
      }
    }

    [Fact]
    public void DeleteContactRemovesThePeerAndRefusesOneThatIsNoContact() {
      UserInfo owner = TestServer.NewUser("owner"), peer = TestServer.NewUser("peer");
      ServerApi.AddContact(owner.Id, peer.Id, "同学");
      Assert.True(ServerApi.DeleteContact(owner.Id, peer.Id));
      Assert.Empty(ServerApi.GetContacts(owner.Id));
      Assert.False(ServerApi.DeleteContact(owner.Id, peer.Id));
      // The refusal reason is left in LastError.
      Assert.Equal("对方不是你的好友。", ServerApi.LastError);
    }

    [Fact]
    public void TheProfileCardShowsTheLevelForTheActiveDays() {
      using (var card = new ProfileCard()) {
        Func<int, string> levelFor = days => {
          // The anchor at (400, 300) is what Right is later checked against: the card must not
          // reach past it.
          card.ShowFor(new UserInfo { Id = "1", Nickname = "n", Avatar = "avatar_penguin.png", Signature = "s", ActiveDays = days }, new Rectangle(400, 300, 20, 20));
          // The level text is the card's last child control.
          return card.Controls.Cast<Control>().Last().Text;
        };
        // Level 1 needs 5 days, so 1 day leaves 4 to go.
        Assert.Equal("活跃天数：1 天\r\n等级：暂无等级，还需 4 天升到 1 级", levelFor(1));
        // Level 3 needs 21 days and level 4 needs 32, so 21 days leaves 11.
        Assert.Equal("活跃天数：21 天\r\n等级：3 级（皇冠 0，太阳 0，月亮 0，星星 3）\r\n还需 11 天升到 4 级", levelFor(21));
        // Level 64 is one crown and nothing else.
        Assert.EndsWith("（皇冠 1，太阳 0，月亮 0，星星 0）\r\n已达最高等级", levelFor(4352));
        Assert.True(card.Visible);
        Assert.True(card.Right <= 400);
      }
    }
  }
}
