// 代役 (stand-in): 棒読みちゃん (BouyomiChan.exe) の代わりです。
// プラグイン (Plugin_*.dll) を読み込んで Begin/End を呼び、読み上げの代わりに標準出力へ書きます。
// Windows Live Messenger の代わりに、引数ごとに会話ウィンドウを UI Automation の代役のデスクトップに置き、
// 標準入力の「名前: 発言」をその会話の履歴に足します。
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;

namespace FNF.XmlSerializerSetting
{
    public interface ISettingFormData
    {
    }
}

namespace FNF.BouyomiChanApp
{
    public interface IPlugin
    {
        string Name { get; }
        string Version { get; }
        string Caption { get; }
        FNF.XmlSerializerSetting.ISettingFormData SettingFormData { get; }
        void Begin();
        void End();
    }

    public static class Pub
    {
        /// <summary>読み上げの代わりに、文を一行で標準出力へ書きます。</summary>
        public static void AddTalkTask(string talkText)
        {
            Console.WriteLine(talkText);
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            List<IPlugin> _plugins = new List<IPlugin>();
            string _dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (string _file in Directory.GetFiles(_dir, "Plugin_*.dll"))
            {
                foreach (Type _type in Assembly.LoadFrom(_file).GetExportedTypes())
                {
                    if (typeof(IPlugin).IsAssignableFrom(_type) && !_type.IsAbstract)
                    {
                        IPlugin _plugin = (IPlugin)Activator.CreateInstance(_type);
                        Console.WriteLine(_plugin.Name + " " + _plugin.Version + " " + _plugin.Caption);
                        _plugins.Add(_plugin);
                    }
                }
            }

            // Messenger の会話ウィンドウ
            Dictionary<string, AutomationElement> _histories = new Dictionary<string, AutomationElement>();
            foreach (string _name in args)
            {
                AutomationElement _window = new AutomationElement("IMWindowClass", _name, ControlType.Window, null);
                _histories[_name] = new AutomationElement("", "履歴", ControlType.Text, "");
                _window.Children.Add(_histories[_name]);
                AutomationElement.RootElement.Children.Add(_window);
            }

            foreach (IPlugin _plugin in _plugins)
            {
                _plugin.Begin();
            }

            ApplicationContext _context = new ApplicationContext();
            // 入力の終わりに、フォームのスレッドで End を呼ぶためのコントロール
            Control _invoker = new Control();
            IntPtr _handle = _invoker.Handle;
            Thread _reader = new Thread(() =>
            {
                string _line;
                while ((_line = Console.In.ReadLine()) != null)
                {
                    int _pos = _line.IndexOf(": ");
                    AutomationElement _history;
                    if (_pos < 0 || !_histories.TryGetValue(_line.Substring(0, _pos), out _history))
                    {
                        Console.Error.WriteLine("開いている会話がありません: " + _line);
                        continue;
                    }
                    _history.Value += "\n" + _line.Substring(_pos + 2);
                }
                _invoker.BeginInvoke((MethodInvoker)(() =>
                {
                    foreach (IPlugin _plugin in _plugins)
                    {
                        _plugin.End();
                    }
                    _context.ExitThread();
                }));
            });
            _reader.IsBackground = true;
            _reader.Start();
            Application.Run(_context);
        }
    }
}
