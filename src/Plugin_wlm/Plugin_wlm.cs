/*
 * Reads aloud new lines of chat text that appear in other applications' conversation windows,
 * found through UI Automation. The plugin's Begin shows the selection form and searches for
 * top-level windows by class name, listing each one with its history text element. Checking an
 * entry takes a snapshot of that history's last word and starts the timer. On each tick the
 * history is read again, and the text after the remembered word is queued for speech through the
 * host's AddTalkTask. The list of watched entries, activeTargets, is shared by the check handler,
 * the timer and the rescan.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;

using Automation = System.Windows.Automation;

using FNF.XmlSerializerSetting;
using FNF.BouyomiChanApp;

namespace Plugin_wlm
{
    public class TargetForm : Form
    {
        #region フィールド
        /// <summary>
        /// Limits how far back catching up may reach. If the remembered word ends more than this
        /// many characters before the end of the history, the new text is skipped and only the
        /// marker moves on.
        /// </summary>
        private const int MAX_TALK_LENGTH = 200;
        private const string LEADING_STR = "箇条書き";
        private const string SEPARATOR_STR = "セパレーター";
        private Plugin_wlm plugin;
        private System.ComponentModel.IContainer components = null;
        private CheckBox chkIgnoreSystemMessage;
        private CheckedListBox clbTarget;
        private Button btnFindChat;
        private System.Windows.Forms.Timer timer1;
        private SplitContainer splitContainer1;
        /// <summary>
        /// The watched entries, kept in the order they were checked. The timer polls every one of
        /// them, and the timer only stops when this list becomes empty through endWatching.
        /// </summary>
        private List<FoundElementItem> activeTargets;

        private class FoundElementItem
        {
            private string name;
            private Automation.AutomationElement elem;
            /// <summary>
            /// The last space-separated word of the history at the last read. It marks where the
            /// next read should start; an empty value means the whole history is new.
            /// </summary>
            public string lasttoken;

            public string Name
            {
                get { return name; }
            }
            public Automation.AutomationElement Element
            {
                get { return elem; }
            }
            public FoundElementItem(string n, Automation.AutomationElement e)
            {
                name = n;
                elem = e;
            }
            public override string ToString()
            {
                return name;
            }
        }
        #endregion フィールド

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnFindChat = new System.Windows.Forms.Button();
            this.clbTarget = new System.Windows.Forms.CheckedListBox();
            this.chkIgnoreSystemMessage = new System.Windows.Forms.CheckBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnFindChat
            // 
            this.btnFindChat.Location = new System.Drawing.Point(199, 2);
            this.btnFindChat.Name = "btnFindChat";
            this.btnFindChat.Size = new System.Drawing.Size(75, 23);
            this.btnFindChat.TabIndex = 0;
            this.btnFindChat.Text = "再検索";
            this.btnFindChat.UseVisualStyleBackColor = true;
            this.btnFindChat.Click += new System.EventHandler(this.btnFindChat_Click);
            // 
            // clbTarget
            // 
            this.clbTarget.Dock = System.Windows.Forms.DockStyle.Fill;
            this.clbTarget.FormattingEnabled = true;
            this.clbTarget.IntegralHeight = false;
            this.clbTarget.Location = new System.Drawing.Point(0, 0);
            this.clbTarget.Name = "clbTarget";
            this.clbTarget.Size = new System.Drawing.Size(280, 109);
            this.clbTarget.TabIndex = 1;
            this.clbTarget.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.clbTarget_ItemCheck);
            // 
            // chkIgnoreSystemMessage
            // 
            this.chkIgnoreSystemMessage.AutoSize = true;
            this.chkIgnoreSystemMessage.Checked = true;
            this.chkIgnoreSystemMessage.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkIgnoreSystemMessage.Location = new System.Drawing.Point(12, 6);
            this.chkIgnoreSystemMessage.Name = "chkIgnoreSystemMessage";
            this.chkIgnoreSystemMessage.Size = new System.Drawing.Size(157, 16);
            this.chkIgnoreSystemMessage.TabIndex = 1;
            this.chkIgnoreSystemMessage.Text = "システムメッセージを読まない";
            this.chkIgnoreSystemMessage.UseVisualStyleBackColor = true;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.clbTarget);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.chkIgnoreSystemMessage);
            this.splitContainer1.Panel2.Controls.Add(this.btnFindChat);
            this.splitContainer1.Size = new System.Drawing.Size(280, 144);
            this.splitContainer1.SplitterDistance = 109;
            this.splitContainer1.TabIndex = 3;
            // 
            // TargetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(280, 144);
            this.Controls.Add(this.splitContainer1);
            this.Name = "TargetForm";
            this.ShowIcon = false;
            this.Text = "IMウィンドウ選択";
            this.Load += new System.EventHandler(this.TargetForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TargetForm_FormClosing);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        public TargetForm()
        {
            InitializeComponent();

            this.activeTargets = new List<FoundElementItem>();
        }

        #region メソッド

        public Plugin_wlm Plugin
        {
            get { return this.plugin; }
            set { this.plugin = value; }
        }

        /// <summary>
        /// Rescans before focusing the list. Because endPlugin has already cleared activeTargets,
        /// no entry is re-checked after an End followed by a Begin.
        /// </summary>
        public void beginPlugin()
        {
            this.findIMWindow();
            this.clbTarget.Focus();
        }

        public void endPlugin()
        {
            this.activeTargets.Clear();
            this.timer1.Stop();
        }

        private void btnFindChat_Click(object sender, System.EventArgs e)
        {
            this.findIMWindow();
        }

        /// <summary>
        /// Rebuilds the list from scratch, then re-checks entries whose window name matches a
        /// previously watched one. SetItemChecked raises ItemCheck, so beginWatching adds those
        /// entries back to activeTargets with a fresh last word. Matching is by name only, so two
        /// windows with the same title are both re-checked.
        /// </summary>
        private void findIMWindow()
        {
            Cursor oldCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            List<string> _old_selStr = new List<string>(this.activeTargets.Count);
            foreach (FoundElementItem _item in this.activeTargets)
            {
                _old_selStr.Add(_item.Name);
            }

            this.activeTargets.Clear();

            this.clbTarget.BeginUpdate();
            this.clbTarget.Items.Clear();

            Automation.AutomationElement rootElement
                = Automation.AutomationElement.RootElement;
            Automation.Condition condition = new Automation.OrCondition(
                new Automation.PropertyCondition(Automation.AutomationElement.ClassNameProperty, "IMWindowClass"),
                new Automation.PropertyCondition(Automation.AutomationElement.ClassNameProperty, "TabbedHostWndClass")
                );
            Automation.AutomationElementCollection automationElements
                = rootElement.FindAll(Automation.TreeScope.Children, condition);
            foreach (Automation.AutomationElement elem in automationElements)
            {
                Automation.PropertyCondition cond1 = new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty, Automation.ControlType.Text);
                Automation.PropertyCondition cond2 = new Automation.PropertyCondition(Automation.AutomationElement.NameProperty, "履歴");
                // The history element is found by control type Text and a fixed name. histElem may
                // be null, which getStringOf handles by returning an empty string.
                Automation.AutomationElement histElem
                    = elem.FindFirst(Automation.TreeScope.Descendants, new Automation.AndCondition(cond1, cond2));

                int i = this.clbTarget.Items.Add(new FoundElementItem(elem.Current.Name, histElem));
                if (_old_selStr.IndexOf(elem.Current.Name) != -1)
                {
                    this.clbTarget.SetItemChecked(i, true);
                }
            }
            this.clbTarget.EndUpdate();

            this.Cursor = oldCursor;
        }

        /// <summary>
        /// Only real transitions between Unchecked and Checked start or stop watching. Changes
        /// involving Indeterminate are ignored.
        /// </summary>
        private void clbTarget_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (e.CurrentValue == CheckState.Unchecked
                && e.NewValue == CheckState.Checked)
            {
                this.beginWatching((FoundElementItem)this.clbTarget.Items[e.Index]);
            }
            else if (e.CurrentValue == CheckState.Checked
                && e.NewValue == CheckState.Unchecked)
            {
                this.endWatching((FoundElementItem)this.clbTarget.Items[e.Index]);
            }
        }

        private void beginWatching(FoundElementItem target)
        {
            if (this.activeTargets.IndexOf(target) != -1)
            {
                // 対象が既に登録済みの場合
                return;
            }

            // Takes a snapshot before polling starts, so history that already exists is not read
            // aloud.
            target.lasttoken = this.getLastToken(this.getStringOf(target.Element));

            this.activeTargets.Add(target);
            this.timer1.Start();
        }

        private void endWatching(FoundElementItem target)
        {
            if (this.activeTargets.IndexOf(target) == -1)
            {
                // 対象が未登録の場合
                return;
            }

            this.activeTargets.Remove(target);
            if (this.activeTargets.Count == 0)
            {
                this.timer1.Stop();
            }
        }

        /// <summary>
        /// Returns the text after the last ASCII space of the trimmed history. For example, " a b c
        /// " gives "c", "abc" gives "abc", and "" gives "".
        /// </summary>
        private string getLastToken(string history)
        {
            string _str = history.Trim();
            int _pos = _str.LastIndexOf(' ');
            if (_pos >= 0)
            {
                return _str.Substring(_pos + 1);
            }
            else
            {
                return _str;
            }
        }

        private string getStringOf(Automation.AutomationElement e)
        {
            object _patobj;
            if (e != null && e.TryGetCurrentPattern(Automation.ValuePattern.Pattern, out _patobj))
            {
                Automation.ValuePattern _pat = (Automation.ValuePattern)_patobj;
                return _pat.Current.Value;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// No Interval is set, so the Windows Forms default of 100 ms applies.
        /// </summary>
        private void timer1_Tick(object sender, System.EventArgs e)
        {
            foreach (FoundElementItem _item in this.activeTargets)
            {
                this.getUpdate(_item);
            }
        }

        /// <summary>
        /// Works out what to speak by comparing the history's current last word with the stored
        /// one. Example: stored "abc", history "x abc hello world" (17 chars), new last word
        /// "world". The stored word is found at 2, and 2+3=5 is not below 17-200, so "hello world"
        /// is spoken and "world" is stored.
        /// </summary>
        private void getUpdate(FoundElementItem target)
        {
            string talkstr = "";
            try
            {
                talkstr = this.getStringOf(target.Element);
            }
            catch (System.Exception) { return; }

            if (talkstr.Length == 0) return;

            string lasttoken_local = this.getLastToken(talkstr);
            if (lasttoken_local == target.lasttoken) return;

            // With no marker, everything from position 0 is treated as new. LastIndexOf uses the
            // latest occurrence, because the word may also appear earlier in the history.
            int _pos = target.lasttoken.Length == 0 ? 0 : talkstr.LastIndexOf(target.lasttoken);
            // Resyncs without speaking when the old word is missing or too far back. Example:
            // length 1000 with the marker ending at 500 gives 500 < 800, so nothing is spoken.
            if (_pos < 0 || _pos + target.lasttoken.Length < (talkstr.Length - MAX_TALK_LENGTH))
            {
                target.lasttoken = lasttoken_local;
                return;
            }

            talkstr = talkstr.Substring(_pos + target.lasttoken.Length).Trim();

            bool ignore = false;
            // Everything up to and including LEADING_STR is dropped, wherever it appears, so a
            // prefix before the speaker's text is removed.
            int _leadpos = talkstr.IndexOf(LEADING_STR);
            if (_leadpos >= 0)
            {
                // 箇条書き付き発言のクリーニング
                talkstr = talkstr.Substring(_leadpos + LEADING_STR.Length).Trim();
            }
            else if (talkstr.Length > SEPARATOR_STR.Length && talkstr.Substring(0, SEPARATOR_STR.Length) == SEPARATOR_STR)
            {
                // システムメッセージのクリーニング
                if (this.chkIgnoreSystemMessage.Checked)
                {
                    ignore = true;
                }
                else
                {
                    talkstr = talkstr.Replace(SEPARATOR_STR, "").Trim();
                }
            }

            // The marker advances even when the message is ignored, so the same message is not
            // checked again on the next tick.
            target.lasttoken = lasttoken_local;

            if (!ignore)
            {
                FNF.BouyomiChanApp.Pub.AddTalkTask(talkstr);
            }
        }

        #endregion

        private void TargetForm_Load(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// A user close only hides the form, so the instance survives for the next Begin. Other
        /// close reasons go ahead normally.
        /// </summary>
        private void TargetForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }

    public class Plugin_wlm : IPlugin
    {
        #region フィールド

        private TargetForm targetform;

        #endregion フィールド

        #region プロパティ

        public string Name
        {
            get { return "WLM読み上げ"; }
        }

        public string Version
        {
            // Reported from the plugin assembly's own metadata.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string Caption
        {
            get { return "Windows Live Messengerのインスタントメッセージを読み上げます"; }
        }

        public ISettingFormData SettingFormData
        {
            get { return null; }
        }

        #endregion プロパティ

        #region メソッド

        /// <summary>
        /// Creates the form on the first call only and reuses it afterwards, which keeps its list
        /// across Begin and End.
        /// </summary>
        public void Begin()
        {
            if (this.targetform == null)
            {
                this.targetform = new TargetForm();
                this.targetform.Plugin = this;
            }

            this.targetform.Show();
            this.targetform.beginPlugin();
        }

        /// <summary>
        /// Relies on Begin having created targetform first. Stopping clears the watched list and
        /// the timer but leaves the checkmarks in place until the next rescan.
        /// </summary>
        public void End()
        {
            this.targetform.endPlugin();
            this.targetform.Hide();
        }

        #endregion メソッド
    }
}
