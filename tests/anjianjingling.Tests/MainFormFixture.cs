using System.Reflection;
using anjianjingling.Forms;

namespace anjianjingling.Tests;

/// <summary>在 Xvfb 上用自己的 UI 线程跑一个真正的 MainForm，测试经它的私有接线驱动各项功能。</summary>
public sealed class MainFormFixture : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private readonly Thread _ui;
    public MainForm Form { get; private set; } = null!;

    public MainFormFixture()
    {
        var ready = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            Form = new MainForm();
            Form.Shown += (s, e) => ready.Set();
            Application.Run(Form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.IsBackground = true;
        _ui.Start();
        ready.Wait(60000);
    }

    /// <summary>在 UI 线程上执行并返回结果。</summary>
    public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Ui(Action a) => Form.Invoke(a);

    /// <summary>调用 MainForm 的私有方法（在 UI 线程上）。</summary>
    public object? Call(string method, params object?[] args) =>
        Ui(() => Form.GetType().GetMethod(method, Any)!.Invoke(Form, args));

    public T Field<T>(string name) => (T)Form.GetType().GetField(name, Any)!.GetValue(Form)!;

    public void SetField(string name, object? value) => Form.GetType().GetField(name, Any)!.SetValue(Form, value);

    public string LogText => Ui(() => Field<RichTextBox>("_logBox").Text);

    public void ClearLog() => Ui(() => { Call("FlushLog"); Field<RichTextBox>("_logBox").Clear(); });

    /// <summary>等待日志里出现某段文字。</summary>
    public bool WaitLog(string text, int timeoutMs = 10000) => Until(() => LogText.Contains(text), timeoutMs);

    /// <summary>轮询直到条件成立；超时返回 false。</summary>
    public static bool Until(Func<bool> ok, int timeoutMs = 10000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(timeoutMs); DateTime.UtcNow < end; Thread.Sleep(50))
            if (ok()) return true;
        return false;
    }

    /// <summary>调用会弹出打开文件对话框的私有方法：填文件名，按“打开”（Mono 的对话框是托管窗体）。</summary>
    public void OpenFile(string method, string path)
    {
        var run = Task.Run(() => Call(method));
        Form? dlg = null;
        Assert.True(Until(() => (dlg = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.AcceptButton != null))) != null, 20000));
        Ui(() =>
        {
            dlg!.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dlg.AcceptButton!.PerformClick();
        });
        Assert.True(run.Wait(30000));
    }

    /// <summary>在控件树里按文字找按钮。</summary>
    public static Button FindButton(Control root, string text) =>
        root.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Trim() == text)
        ?? root.Controls.Cast<Control>().Select(c => FindButton(c, text)).FirstOrDefault(b => b != null)!;

    public void Dispose()
    {
        try { Ui(() => Form.Close()); } catch { }
        _ui.Join(10000);
    }
}

[CollectionDefinition("MainForm")]
public sealed class MainFormCollection : ICollectionFixture<MainFormFixture> { }
