/*
 * xUnit tests drive Plugin_wlm against the in-memory desktop. Each test places Messenger-like
 * windows under AutomationElement.RootElement, calls Begin, and works the plugin's visible
 * TargetForm through controls looked up by name. It then changes a history element's Value and
 * reads what was talked from standard output captured in a StringWriter. The constructor clears
 * the shared desktop and redirects Console.Out, and Dispose calls End and restores the old writer.
 * Since xUnit builds a new instance per test, every test gets a fresh plugin, an empty desktop and
 * empty output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using FNF.BouyomiChanApp;
using Xunit;

// フォームは一つのディスプレイを共有するので、並列に実行しません。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin_wlm.Tests
{
    public class PluginTests : IDisposable
    {
        private IPlugin plugin = new Plugin_wlm();
        private StringWriter talk = new StringWriter();
        /// <summary>
        /// Read before the constructor calls SetOut, so Dispose can put the real console writer
        /// back.
        /// </summary>
        private TextWriter oldOut = Console.Out;

        public PluginTests()
        {
            // RootElement is static, so without this, windows opened by earlier tests would show
            // up in this test's list.
            AutomationElement.RootElement.Children.Clear();
            Console.SetOut(this.talk);
        }

        public void Dispose()
        {
            // Runs for every test, including ones that already called End themselves.
            this.plugin.End();
            Console.SetOut(this.oldOut);
        }

        #region 補助

        /// <summary>Messenger の会話ウィンドウを開き、その履歴を返します。</summary>
        private AutomationElement openWindow(string className, string name, string history)
        {
            // The window gets a null value and so no ValuePattern; only its Text child carries the
            // history.
            AutomationElement _window = new AutomationElement(className, name, ControlType.Window, null);
            AutomationElement _history = new AutomationElement("", "履歴", ControlType.Text, history);
            _window.Children.Add(_history);
            AutomationElement.RootElement.Children.Add(_window);
            return _history;
        }

        /// <summary>Bob の会話を開いて Begin し、チェックして見張ります。</summary>
        private AutomationElement watchBob(string history)
        {
            AutomationElement _bob = this.openWindow("IMWindowClass", "Bob", history);
            this.plugin.Begin();
            // Index 0 is Bob because the constructor emptied the desktop and Bob is the only
            // window opened before Begin.
            this.control<CheckedListBox>("clbTarget").SetItemChecked(0, true);
            return _bob;
        }

        private TargetForm form()
        {
            // Forms from earlier tests' plugins can still be in OpenForms after End hides them, so
            // taking the last visible one picks this test's form.
            return Application.OpenForms.OfType<TargetForm>().Last(_form => _form.Visible);
        }

        private T control<T>(string name) where T : Control
        {
            // With searchAllChildren true, controls inside nested containers are found too; an
            // unknown name leaves the array empty and indexing it fails the test.
            return (T)this.form().Controls.Find(name, true)[0];
        }

        /// <summary>読み上げた文が count 行になるか、2 秒たつまでタイマーを回します。</summary>
        private string[] talked(int count)
        {
            Stopwatch _watch = Stopwatch.StartNew();
            // When fewer than count lines ever arrive, the loop runs the full 2000 ms. Tests that
            // expect silence rely on this, for example Assert.Empty(talked(1)) waits two seconds
            // and still sees no line.
            while (this.lines().Length < count && _watch.ElapsedMilliseconds < 2000)
            {
                // The test thread has no message loop of its own, so the form's messages and
                // timers only run while DoEvents pumps them here.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return this.lines();
        }

        private string[] lines()
        {
            // RemoveEmptyEntries makes empty output give zero lines, not one empty string.
            return this.talk.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion

        [Fact]
        public void BeginListsMessengerWindowsByTitle()
        {
            this.openWindow("IMWindowClass", "Bob", "");
            this.openWindow("Notepad", "メモ帳", "");
            this.openWindow("TabbedHostWndClass", "Alice", "");
            // Carol's window has no history child at all.
            AutomationElement.RootElement.Children.Add(new AutomationElement("IMWindowClass", "Carol", ControlType.Window, null));

            this.plugin.Begin();

            CheckedListBox _list = this.control<CheckedListBox>("clbTarget");
            // Notepad is left out, while both the IMWindowClass and TabbedHostWndClass windows are
            // listed, in the order they sit on the desktop.
            Assert.Equal(new[] { "Bob", "Alice", "Carol" }, _list.Items.Cast<object>().Select(_item => _item.ToString()));
            // 履歴の見つからない会話も、チェックして落ちません。
            _list.SetItemChecked(2, true);
            Assert.Equal(new[] { 2 }, _list.CheckedIndices.Cast<int>());
        }

        [Fact]
        public void FindChatListsNewWindowAndWatchesCheckedOneAgain()
        {
            // The history already holds one line before watching starts, and the expected output
            // never includes it.
            AutomationElement _bob = this.watchBob("Bob の発言: 箇条書き やあ");
            CheckedListBox _list = this.control<CheckedListBox>("clbTarget");

            this.openWindow("IMWindowClass", "Alice", "");
            this.control<Button>("btnFindChat").PerformClick();

            Assert.Equal(new[] { "Bob", "Alice" }, _list.Items.Cast<object>().Select(_item => _item.ToString()));
            // After the new search Bob keeps his check at index 0, and Alice is added after him
            // unchecked.
            Assert.Equal(new[] { 0 }, _list.CheckedIndices.Cast<int>());
            _bob.Value += "\nBob の発言: 箇条書き また";
            // Only the text after the speaker prefix is expected: the appended line gives just
            // "また".
            Assert.Equal(new[] { "また" }, this.talked(1));
        }

        [Fact]
        public void CheckedWindowTalksEachMessageOnceUntilUnchecked()
        {
            AutomationElement _bob = this.watchBob("Bob の発言: 箇条書き やあ");

            _bob.Value += "\nBob の発言: 箇条書き こんにちは";
            Assert.Equal(new[] { "こんにちは" }, this.talked(1));

            this.control<CheckedListBox>("clbTarget").SetItemChecked(0, false);
            _bob.Value += "\nBob の発言: 箇条書き さようなら";
            // Only one line ever exists, so talked(2) waits the full two seconds. Getting back
            // just the earlier line shows the unchecked window said nothing.
            Assert.Equal(new[] { "こんにちは" }, this.talked(2));
        }

        [Fact]
        public void EmptyConversationTalksItsFirstMessageWhole()
        {
            AutomationElement _bob = this.watchBob("");

            // Value is replaced, not appended: starting from an empty history, the whole new value
            // is expected as one message with nothing stripped.
            _bob.Value = "こんにちは";
            Assert.Equal(new[] { "こんにちは" }, this.talked(1));
        }

        [Fact]
        public void MoreThanMaxLengthAtOnceIsNotTalkedButTheNextMessageIs()
        {
            AutomationElement _bob = this.watchBob("Bob の発言: 箇条書き やあ");

            _bob.Value += "\n" + new string('あ', 200);
            this.talked(1);
            _bob.Value += "\nBob の発言: 箇条書き 次";
            // lines() returns all output, so an exact match with ["次"] also shows that the
            // 200-character append produced no line.
            Assert.Equal(new[] { "次" }, this.talked(1));
        }

        [Fact]
        public void SystemMessageIsTalkedOnlyWhenNotIgnored()
        {
            AutomationElement _bob = this.watchBob("Bob の発言: 箇条書き やあ");

            _bob.Value += "\nセパレーター Alice が参加しました";
            // With the default settings the separator line yields no output within two seconds.
            Assert.Empty(this.talked(1));

            this.control<CheckBox>("chkIgnoreSystemMessage").Checked = false;
            _bob.Value += "\nセパレーター Alice が退出しました";
            // Once the box is cleared, the next separator line is talked without its leading
            // marker.
            Assert.Equal(new[] { "Alice が退出しました" }, this.talked(1));
        }

        [Fact]
        public void CloseHidesTheWindowAndEndStopsTalking()
        {
            AutomationElement _bob = this.watchBob("Bob の発言: 箇条書き やあ");
            TargetForm _form = this.form();

            _form.Close();
            Assert.False(_form.Visible);
            this.plugin.Begin();
            // Begin shows the same form object again, so Close only hid it.
            Assert.True(_form.Visible);

            this.plugin.End();
            Assert.False(_form.Visible);
            _bob.Value += "\nBob の発言: 箇条書き こんにちは";
            // After End, new history lines produce nothing within two seconds.
            Assert.Empty(this.talked(1));

            // アプリケーションの終了は止めません。
            System.ComponentModel.CancelEventArgs _exit = new System.ComponentModel.CancelEventArgs();
            // Exit asks every open form to close, and its Cancel is set if any FormClosing handler
            // refuses.
            Application.Exit(_exit);
            Assert.False(_exit.Cancel);
        }
    }
}
