/*
 * Exercises accounts, contacts and remembered logins against a running test server through
 * ServerApi. Refusals are checked the same way throughout: a null or false result, with the reason
 * read from ServerApi.LastError. The last fact builds a LoginForm over RememberedLoginStore and
 * then cleans up the entries it remembered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QQ2008RevivalClient.Tests {
  public class AccountTests {
    /// <summary>
    /// xUnit makes a new instance for every fact, so Start runs before each one; it returns early
    /// while the server process is still alive.
    /// </summary>
    public AccountTests() { TestServer.Start(); }

    [Fact]
    public void RegisterIssuesIdsInOrderAndRefusesAnEmptyNickname() {
      // Ids come back as strings; parsing them lets the test check that the next registration gets
      // the next number, e.g. 10001 then 10002.
      int first = int.Parse(ServerApi.Register("alice", "pw"));
      Assert.Equal(first + 1, int.Parse(ServerApi.Register("bob", "pw")));
      // A whitespace-only nickname counts as empty, so Register returns null and leaves the reason
      // in LastError.
      Assert.Null(ServerApi.Register(" ", "pw"));
      Assert.Equal("昵称和密码不能为空。", ServerApi.LastError);
    }

    [Fact]
    public void LoginChecksThePasswordAndCanBeRetriedAtOnce() {
      string id = ServerApi.Register("小明", "right");
      // A wrong password must not block an immediate retry with the right one.
      Assert.Null(ServerApi.Login(id, "wrong", "online"));
      Assert.Equal("帐号或密码不正确。", ServerApi.LastError);
      UserInfo user = ServerApi.Login(id, "right", "busy");
      Assert.Equal(new[] { id, "小明", "busy" }, new[] { user.Id, user.Nickname, user.Status });
      // The first login of a day makes one active day; a second one that day adds none.
      Assert.Equal(1, ServerApi.Login(id, "right", "online").ActiveDays);
    }

    [Fact]
    public void AddContactListsThePeerUnderItsGroupAndRefusesSelfUnknownAndRepeats() {
      UserInfo owner = TestServer.NewUser("owner"), peer = TestServer.NewUser("peer");
      Assert.True(ServerApi.AddContact(owner.Id, peer.Id, "朋友"));
      ContactInfo contact = ServerApi.GetContacts(owner.Id).Single();
      Assert.Equal(new[] { peer.Id, "peer", "朋友" }, new[] { contact.User.Id, contact.User.Nickname, contact.Group });
      Assert.False(ServerApi.AddContact(owner.Id, peer.Id, "家人"));
      Assert.False(ServerApi.AddContact(owner.Id, owner.Id, "朋友"));
      // An unknown id yields null.
      Assert.Null(ServerApi.GetUser("99999"));
      // Adding a contact is one-way: the peer's own list stays empty.
      Assert.Empty(ServerApi.GetContacts(peer.Id));
    }

    [Fact]
    public void ARequestAfterTheConnectionClosedReconnects() {
      UserInfo user = TestServer.NewUser("again");
      // The next request must open a new connection by itself.
      ServerApi.ClosePersistentConnection();
      Assert.Equal("again", ServerApi.GetUser(user.Id).Nickname);
    }

    [Fact]
    public void TheLoginWindowShowsTheNewestRememberedAccountWithItsPassword() {
      RememberedLoginStore.Remember("10001", "one");
      RememberedLoginStore.Remember("10002", "two");
      // Remembering an account again replaces its password and makes it the newest, so the form
      // shows 10001 with uno.
      RememberedLoginStore.Remember("10001", "uno");
      // Forgetting an account that was never remembered is expected to do nothing.
      RememberedLoginStore.Forget("10003");
      using (var login = new LoginForm()) {
        // The status selector is itself a ComboBox, so it is skipped to reach the account box.
        ComboBox accounts = TestServer.Find<ComboBox>(login, c => !(c is StatusSelector));
        Assert.Equal("10001", accounts.Text);
        Assert.Equal("uno", TestServer.Find<TextBox>(login).Text);
      }
      RememberedLoginStore.Forget("10001");
      // After 10001 is forgotten, only 10002 is left, with its own password.
      Assert.Equal(new[] { "10002:two" }, RememberedLoginStore.Load().Select(l => l.Account + ":" + l.Password));
      RememberedLoginStore.Forget("10002");
    }
  }
}
