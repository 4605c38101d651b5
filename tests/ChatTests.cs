/*
 * Tests the chat path end to end: local history in ChatStore, sending and pulling through
 * ServerApi, and the MainForm and ChatForm windows built on them. The window tests drive private
 * handlers by reflection and pump the message loop until the expected state appears. One fact
 * stops the server mid-test and restarts it in a finally block, so later tests still find it
 * running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QQ2008RevivalClient.Tests {
  public class ChatTests {
    public ChatTests() { TestServer.Start(); }

    /// <summary>
    /// Work queued for the UI thread only runs while messages are pumped, so this pumps until the
    /// condition holds or 5 seconds pass, then asserts it.
    /// </summary>
    static void PumpUntil(Func<bool> done) {
      var clock = Stopwatch.StartNew();
      while (!done() && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
      Assert.True(done());
    }

    static void Click(Control button) {
      // OnClick is protected, so it is invoked by reflection; it raises the button's Click
      // handlers without a real mouse event.
      typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void ChatStoreKeepsEachPeersHistoryAndTheHighestReceivedSequence() {
      // A locally composed message has no ServerId or Sequence until its send succeeds.
      var mine = new ChatMessage { From = "30001", To = "30002", Kind = "text", Text = "a", Ticks = 1, State = ChatStore.Pending };
      ChatStore.Add("30001", mine);
      ChatStore.Add("30001", new ChatMessage { ServerId = "9", Sequence = 4, From = "30002", To = "30001", Kind = "text", Text = "b\tc", Ticks = 2, State = ChatStore.Sent });
      ChatStore.Add("30001", new ChatMessage { ServerId = "8", Sequence = 6, From = "30003", To = "30001", Kind = "text", Text = "other", Ticks = 3, State = ChatStore.Sent });
      mine.ServerId = "7";
      mine.Sequence = 40;
      // MarkSent updates the stored entry in place, so History shows ServerId 7 and Sequence 40 on
      // the first message.
      ChatStore.MarkSent("30001", mine);
      // History is filtered by peer, so the message from 30003 is left out; the tab inside "b\tc"
      // must survive storage.
      Assert.Equal(new[] { "7:40:a:1", "9:4:b\tc:1" }, ChatStore.History("30001", "30002").Select(m => m.ServerId + ":" + m.Sequence + ":" + m.Text + ":" + m.State));
      // A sent message carries the peer's sequence, which is no reason to skip what the owner receives.
      Assert.Equal(6, ChatStore.LastReceivedSequence("30001"));
    }

    [Fact]
    public void PullReturnsOnlyTheMessagesAfterTheGivenSequenceInOrder() {
      UserInfo a = TestServer.NewUser("a"), b = TestServer.NewUser("b");
      var first = new ChatMessage { From = a.Id, To = b.Id, Kind = "text", Text = "one\nline" };
      Assert.True(ServerApi.SendMessage(first));
      Assert.True(ServerApi.SendMessage(new ChatMessage { From = a.Id, To = b.Id, Kind = "text", Text = "two" }));
      Assert.Equal(new[] { a.Id + ":one\nline", a.Id + ":two" }, ServerApi.PullMessages(b.Id, 0).Select(m => m.From + ":" + m.Text));
      // SendMessage filled in first.Sequence, so pulling after it returns only the later message.
      Assert.Equal(new[] { "two" }, ServerApi.PullMessages(b.Id, first.Sequence).Select(m => m.Text));
      Assert.Empty(ServerApi.PullMessages(a.Id, 0));
      // A send to an unknown recipient is refused.
      Assert.False(ServerApi.SendMessage(new ChatMessage { From = a.Id, To = "99999", Kind = "text", Text = "x" }));
    }

    [Fact]
    public void TheMainWindowOpensTheChatOfAReceivedMessage() {
      UserInfo a = TestServer.NewUser("sender"), b = TestServer.NewUser("receiver");
      ServerApi.SendMessage(new ChatMessage { From = a.Id, To = b.Id, Kind = "text", Text = "hello" });
      using (var main = new MainForm(b)) {
        main.Show();
        // PollMessages is private, so it is called directly instead of waiting for it to run on
        // its own.
        typeof(MainForm).GetMethod("PollMessages", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
        PumpUntil(() => Application.OpenForms.OfType<ChatForm>().Any());
        ChatForm chat = Application.OpenForms.OfType<ChatForm>().Single();
        Assert.Equal("与 sender 聊天中", chat.Text);
        Assert.Contains("hello", TestServer.Find<TextBox>(chat).Text);
        chat.Close();
      }
    }

    [Fact]
    public void AChatSendsKeepsItsHistoryAndSaysSoWhenTheServerIsDown() {
      UserInfo a = TestServer.NewUser("me"), b = TestServer.NewUser("you");
      using (var chat = new ChatForm(a, b)) {
        chat.Show();
        // The history box is the first TextBox in Controls; the input is the first editable one.
        TextBox history = TestServer.Find<TextBox>(chat), input = TestServer.Find<TextBox>(chat, t => !t.ReadOnly);
        // Whitespace-only input must send and store nothing.
        input.Text = "  ";
        Click(TestServer.Find<QButton>(chat));
        Assert.Empty(ChatStore.History(a.Id, b.Id));
        input.Text = "first";
        Click(TestServer.Find<QButton>(chat));
        PumpUntil(() => ChatStore.History(a.Id, b.Id).Single().State == ChatStore.Sent);
        // With the server down, the next send fails and the failure is shown in the history box.
        TestServer.Stop();
        try {
          input.Text = "second";
          Click(TestServer.Find<QButton>(chat));
          PumpUntil(() => history.Text.Contains("消息发送失败："));
        } finally {
          TestServer.Start();
        }
      }
      // A fresh form rebuilds its text from ChatStore, where the failed send sits between "first"
      // and "second".
      using (var reopened = new ChatForm(a, b)) {
        string text = TestServer.Find<TextBox>(reopened).Text;
        Assert.True(text.IndexOf("first") < text.IndexOf("（发送失败）") && text.IndexOf("（发送失败）") < text.IndexOf("second"), text);
        Assert.Equal(ChatStore.Failed, ChatStore.History(a.Id, b.Id).Last().State);
      }
    }
  }
}
