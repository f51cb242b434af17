/*
 * A WPF window that pairs the Kinect sensor with a remote session through the Bridge class and
 * shows what is being streamed. The user picks a pairing JSON file with a dialog or by dropping it
 * on the window, and Start runs Bridge.Run on a thread-pool thread with a cancellation token.
 * Bridge calls back through static delegates with log text, joint sets, image pixels and the
 * session expiry, and each handler marshals its work onto the UI dispatcher. The field cancel
 * being non-null is what marks a running session for the drop handler, image callback, timer and
 * Closing handler, and Execute's finally block sets it back to null. Closing during a session
 * cancels it and waits for the task before the window really closes.
 */
using Microsoft.Kinect;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

sealed class MainWindow : Window
{
    /// <summary>
    /// Created by Connect and disposed and nulled in Execute's finally, so it is non-null exactly
    /// while a session runs.
    /// </summary>
    CancellationTokenSource cancel;
    /// <summary>
    /// Task of the current Execute call, which the Closing handler awaits so the window closes only
    /// after Bridge.Run has returned.
    /// </summary>
    Task running;
    /// <summary>
    /// Path accepted by Select; while it is null, Connect returns at once.
    /// </summary>
    string pairing;
    /// <summary>
    /// Session expiry in Unix seconds, as reported through Bridge.Expiry; 0 means unknown and is
    /// restored when a session ends.
    /// </summary>
    long expiry;
    /// <summary>
    /// Set by the Closing handler so that its own second Close call passes through instead of being
    /// cancelled again.
    /// </summary>
    bool closing;
    /// <summary>
    /// Journal lines, oldest first, capped at 300 by Add and written out by Export.
    /// </summary>
    readonly List<string> logs = new List<string>();
    DateTime lastImageAt = DateTime.MinValue;
    DateTime lastPreview = DateTime.MinValue;
    /// <summary>
    /// 1 while an image is queued on the dispatcher; frames that arrive in the meantime are
    /// dropped.
    /// </summary>
    int imagePending;
    TextBlock status, file, clock, stats;
    Button start, stop, choose, reselect;
    CheckBox auto;
    Canvas skeleton;
    ListBox journal;
    Image camera;
    ComboBox mode;
    /// <summary>
    /// Named elements live in the XAML parsed at runtime, so they are looked up by name; a missing
    /// name or a wrong type gives null.
    /// </summary>
    T Find<T>(string name) where T : class { return ((FrameworkElement)Content).FindName(name) as T; }

    public MainWindow()
    {
        Title = "پدرا | اتصال کینکت"; Width = 1160; Height = 790; MinWidth = 900; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(242, 247, 244));
        // The whole layout is parsed from this string at runtime, so every x:Name here must match
        // a Find call below. The Mode combo box starts at index 1, which is the colour image.
        Content = System.Windows.Markup.XamlReader.Parse(@"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' FlowDirection='RightToLeft' Margin='28' TextElement.FontFamily='pack://application:,,,/AlvoZa;component/Assets/Fonts/#Web Yekan' TextElement.FontSize='15' TextElement.Foreground='#173F35'>
 <Grid.Resources>
 <Style TargetType='Button'><Setter Property='Padding' Value='20,12'/><Setter Property='Margin' Value='0,5,8,5'/><Setter Property='Background' Value='#11765A'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='12' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='.85'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='.35'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='#ADC94B'/><Setter TargetName='bd' Property='BorderThickness' Value='2'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
 </Grid.Resources>
 <Grid.RowDefinitions><RowDefinition Height='92'/><RowDefinition Height='*'/><RowDefinition Height='150'/><RowDefinition Height='32'/></Grid.RowDefinitions>
 <Grid Grid.Row='0'><Grid.ColumnDefinitions><ColumnDefinition Width='80'/><ColumnDefinition Width='*'/><ColumnDefinition Width='210'/></Grid.ColumnDefinitions><Image x:Name='Logo' Width='70' Height='70' Margin='0,0,0,18'/><StackPanel Grid.Column='1' Margin='16,0,0,0'><TextBlock Text='آزمایشگاه حرکت پدرا' FontFamily='pack://application:,,,/AlvoZa;component/Assets/Fonts/#Web Titr' FontWeight='Bold' FontSize='30'/><TextBlock Text='KINECT v2  /  CONNECTED REHABILITATION' FontSize='12' Foreground='#66877C' Margin='0,8,0,0'/></StackPanel><TextBlock Grid.Column='2' x:Name='Clock' Text='جلسه‌ای متصل نیست' VerticalAlignment='Center' HorizontalAlignment='Left'/></Grid>
 <Grid Grid.Row='1'><Grid.ColumnDefinitions><ColumnDefinition Width='370'/><ColumnDefinition Width='20'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
 <Border Background='White' CornerRadius='22' Padding='22'><ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel>
 <TextBlock Text='اتصال به جلسه' FontFamily='pack://application:,,,/AlvoZa;component/Assets/Fonts/#Web Titr' FontSize='23' FontWeight='Bold'/><TextBlock Text='فایل اتصال را از صفحه ارزیابی پدرا دانلود کنید؛ سپس آن را اینجا انتخاب کنید یا داخل پنجره بکشید.' TextWrapping='Wrap' Foreground='#66877C' Margin='0,12,0,12'/>
 <Button x:Name='Choose' Content='انتخاب فایل pairing.json'/><TextBlock x:Name='FileName' Text='فایلی انتخاب نشده است' TextTrimming='CharacterEllipsis' Margin='0,8,0,12'/>
 <WrapPanel><Button x:Name='Start' Content='شروع اتصال' IsEnabled='False'/><Button x:Name='Stop' Content='توقف' IsEnabled='False' Background='#56776D'/></WrapPanel>
 <Border Background='#EDF7F1' CornerRadius='12' Padding='14' Margin='0,14,0,14'><TextBlock x:Name='Status' Text='آماده برای اتصال' TextWrapping='Wrap' FontWeight='SemiBold'/></Border>
 <Button x:Name='Reselect' Content='انتخاب مجدد فرد' IsEnabled='False' Background='#345E51'/>
 <CheckBox x:Name='Auto' Content='بازیابی خودکار در حالت تک‌نفره' Margin='0,15,0,8'/>
 <TextBlock Text='انتخاب خودکار هویت بیمار را تأیید نمی‌کند. فقط یک نفر در میدان دید باشد.' TextWrapping='Wrap' FontSize='12' Foreground='#77877F'/>
 <Separator Margin='0,18,0,14'/><TextBlock Text='اگر سنسور قطع‌و‌وصل می‌شود، Audio enhancements میکروفون کینکت را در تنظیمات صدای ویندوز خاموش کنید.' TextWrapping='Wrap' FontSize='13'/>
 </StackPanel></ScrollViewer></Border>
 <Border Grid.Column='2' Background='#102F29' CornerRadius='22' Padding='20'><Grid><Grid.RowDefinitions><RowDefinition Height='70'/><RowDefinition Height='*'/><RowDefinition Height='58'/></Grid.RowDefinitions><StackPanel><ComboBox x:Name='Mode' SelectedIndex='1' Width='230' HorizontalAlignment='Right'><ComboBoxItem Content='اسکلت و مفاصل'/><ComboBoxItem Content='تصویر رنگی — محلی'/><ComboBoxItem Content='عمق رنگی — محلی'/></ComboBox><TextBlock Text='عمق: نزدیک قرمز، دور آبی؛ نقاط نامعتبر سیاه' Foreground='#BDE3D0' FontSize='12' Margin='0,8,0,0'/></StackPanel><Image x:Name='Camera' Grid.Row='1' Stretch='Uniform' FlowDirection='LeftToRight'/><Canvas x:Name='Skeleton' Grid.Row='1' ClipToBounds='True' FlowDirection='LeftToRight'/><TextBlock x:Name='Stats' Grid.Row='2' Text='پس از اتصال، نقاط ردیابی‌شده در این قسمت نمایش داده می‌شوند.' TextWrapping='Wrap' Foreground='#BDE3D0' VerticalAlignment='Center'/></Grid></Border>
 </Grid>
 <Border Grid.Row='2' Background='White' CornerRadius='18' Margin='0,16,0,0' Padding='16'><DockPanel><Button x:Name='Export' Content='ذخیره گزارش' DockPanel.Dock='Left' VerticalAlignment='Top'/><StackPanel><TextBlock Text='رویدادهای اتصال' FontWeight='Bold'/><ListBox x:Name='Journal' Height='80' BorderThickness='0' FontSize='12' Background='Transparent'/></StackPanel></DockPanel></Border>
 <TextBlock Grid.Row='3' Text='SYREREX  •  syrerex.example  |  اتصال امن؛ اندازه‌گیری و پرونده در سامانه پدرا' FontSize='11' Foreground='#66877C' VerticalAlignment='Bottom'/>
 </Grid>");

        status = Find<TextBlock>("Status"); file = Find<TextBlock>("FileName"); clock = Find<TextBlock>("Clock"); stats = Find<TextBlock>("Stats");
        start = Find<Button>("Start"); stop = Find<Button>("Stop"); choose = Find<Button>("Choose"); reselect = Find<Button>("Reselect"); auto = Find<CheckBox>("Auto");
        skeleton = Find<Canvas>("Skeleton"); journal = Find<ListBox>("Journal");
        // The logo is read from an Assets folder next to the executable through an absolute file
        // Uri.
        var logo = new BitmapImage(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "syrerex.png")));
        Find<Image>("Logo").Source = logo; Icon = logo;
        // The dialog offers only .json files that exist, and Select still applies its own checks.
        choose.Click += delegate { var d = new OpenFileDialog { Filter = "فایل اتصال (*.json)|*.json", CheckFileExists = true }; if (d.ShowDialog(this) == true) Select(d.FileName); };
        AllowDrop = true;
        // Drops are ignored while a session runs and when more than one file is dropped.
        Drop += delegate(object s, DragEventArgs e) { if (cancel != null) return; if (e.Data.GetDataPresent(DataFormats.FileDrop)) { var f = (string[])e.Data.GetData(DataFormats.FileDrop); if (f.Length == 1) Select(f[0]); } };
        start.Click += async delegate { await Connect(); };
        // This only asks for cancellation; the controls are reset in Execute's finally once
        // Bridge.Run stops.
        stop.Click += delegate { if (cancel != null) cancel.Cancel(); status.Text = "در حال توقف…"; };
        // Bridge runs on another thread, so the flag is set atomically; Connect clears it to 0 at
        // the start of each session.
        reselect.Click += delegate { Interlocked.Exchange(ref Bridge.ResetRequested, 1); Add("انتخاب مجدد درخواست شد؛ یک نفر مقابل سنسور بماند."); };
        auto.Checked += delegate { Bridge.Automatic = true; }; auto.Unchecked += delegate { Bridge.Automatic = false; };
        // Writes the current log lines as UTF-8, and any failure to write is shown in a notice.
        Find<Button>("Export").Click += delegate { var d = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = "AlvoZa-log.txt" }; if (d.ShowDialog(this) == true) { try { File.WriteAllLines(d.FileName, logs, System.Text.Encoding.UTF8); } catch { ShowNotice("ذخیره فایل انجام نشد."); } } };
        // Tells Bridge which preview to produce and clears the old image and skeleton so content
        // from the previous mode does not stay on screen.
        camera = Find<Image>("Camera"); mode = Find<ComboBox>("Mode"); mode.SelectionChanged += delegate { Bridge.PreviewMode = mode.SelectedIndex; camera.Source = null; skeleton.Children.Clear(); };
        // Called from Bridge's thread with a BGRA buffer of w by h pixels.
        Bridge.ImagePreview = delegate(byte[] pixels, int w, int h)
        {
            // Exchange returns the previous value, so when it is already 1 a frame is still queued
            // and this one is dropped. At most one image update waits on the dispatcher.
            if (Interlocked.Exchange(ref imagePending, 1) != 0) return;
            // The mode is captured here so that a frame produced before the user switched modes is
            // discarded on the UI thread.
            int sourceMode = Bridge.PreviewMode;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // The finally block clears the pending flag even when the frame is discarded or
                // BitmapSource.Create throws; otherwise no later frame would ever be shown.
                try
                {
                    if (cancel == null || mode.SelectedIndex != sourceMode) return;
                    // The stride is w * 4 because Bgra32 uses four bytes per pixel; for example, a
                    // width of 512 gives 2048 bytes per row, so pixels must hold at least w * h *
                    // 4 bytes.
                    var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
                    bmp.Freeze(); camera.Source = bmp; lastImageAt = DateTime.UtcNow;
                }
                finally { Interlocked.Exchange(ref imagePending, 0); }
            }));
        };
        // Both handlers may be called from Bridge's thread, and each one posts its UI work through
        // the dispatcher.
        Bridge.Log = Log; Bridge.Preview = Preview;
        Bridge.Expiry = x => Dispatcher.BeginInvoke(new Action(() => expiry = x));
        // Ticks once a second on the UI thread.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += delegate
        {
            // Blanks the image once no frame has arrived for more than 2 seconds, for example
            // after the sensor stops.
            if ((DateTime.UtcNow - lastImageAt).TotalSeconds > 2) camera.Source = null;
            if (cancel != null && expiry > 0)
            {
                // Clamped at zero; for example, with expiry 1000 and now 940 it shows 00:01:00.
                long remaining = Math.Max(0, expiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                clock.Text = "اعتبار جلسه: " + TimeSpan.FromSeconds(remaining).ToString(@"hh\:mm\:ss");
            }
        };
        timer.Start();
        // During a session the first close is cancelled and the token is cancelled; the handler
        // then awaits the running task and calls Close again, which closing now lets through.
        Closing += async delegate(object s, System.ComponentModel.CancelEventArgs e)
        {
            if (cancel == null || closing) return;
            e.Cancel = true; closing = true; cancel.Cancel();
            if (running != null) await running;
            Close();
        };
        Add("برنامه آماده است؛ فایل جلسهٔ تازه را انتخاب کنید.");
    }

    /// <summary>
    /// Builds a modal message box in code; ShowDialog blocks until it closes, and the button is
    /// both default and cancel, so Enter and Escape both dismiss it.
    /// </summary>
    void ShowNotice(string message)
    {
        var dialog = new Window
        {
            Owner = this, Title = "پدرا", Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection.RightToLeft,
            Background = new SolidColorBrush(Color.FromRgb(242, 247, 244)),
            FontFamily = new FontFamily("pack://application:,,,/AlvoZa;component/Assets/Fonts/#Web Yekan"), FontSize = 17
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "پیام پدرا", FontSize = 23, FontFamily = new FontFamily("pack://application:,,,/AlvoZa;component/Assets/Fonts/#Web Titr"), Foreground = new SolidColorBrush(Color.FromRgb(17, 118, 90)) });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 20) });
        var ok = new Button { Content = "متوجه شدم", IsDefault = true, IsCancel = true, Padding = new Thickness(20, 9, 20, 9), HorizontalAlignment = HorizontalAlignment.Left };
        ok.Click += delegate { dialog.Close(); }; panel.Children.Add(ok);
        dialog.Content = panel; dialog.ShowDialog();
    }

    /// <summary>
    /// Accepts a .json extension in any letter case and a size of at most 65536 bytes. The bare
    /// throw and any FileInfo error, such as a missing file, end in the same notice.
    /// </summary>
    void Select(string path)
    {
        try
        {
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length > 65536) throw new Exception();
            // Only enables Start; the connection begins when Start is clicked.
            pairing = path; file.Text = Path.GetFileName(path); start.IsEnabled = true; status.Text = "فایل انتخاب شد؛ آماده اتصال";
        }
        catch { ShowNotice("یک فایل JSON معتبر با حجم کمتر از ۶۴ کیلوبایت انتخاب کنید."); }
    }
    /// <summary>
    /// The guard stops a second session from starting while one runs. running is stored before it
    /// is awaited so the Closing handler can wait on it too.
    /// </summary>
    async Task Connect()
    {
        if (cancel != null || pairing == null) return;
        cancel = new CancellationTokenSource(); start.IsEnabled = choose.IsEnabled = false; stop.IsEnabled = true;
        reselect.IsEnabled = true;
        status.Text = "در حال اتصال امن…"; Bridge.ResetRequested = 0;
        running = Execute(cancel.Token);
        await running;
    }
    /// <summary>
    /// Runs on the UI thread; awaits resume there as well, so the status and controls can be
    /// updated directly.
    /// </summary>
    async Task Execute(CancellationToken token)
    {
        try
        {
            // The blocking Bridge.Run goes to the thread pool so the window stays responsive; it
            // receives the pairing path in an array along with the token.
            await Task.Run(() => Bridge.Run(new[] { pairing }, token));
            status.Text = "جلسه پایان یافت"; Add(status.Text);
        }
        catch (OperationCanceledException)
        {
            // Reports an expired session when the known expiry has passed, and otherwise a stop or
            // timeout.
            status.Text = (expiry > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expiry) ? "اعتبار جلسه پایان یافت؛ فایل تازه دریافت کنید." : "اتصال متوقف شد یا مهلت درخواست پایان یافت.";
            Add(status.Text);
        }
        catch (Exception ex)
        {
            // Argument, format and missing-key errors are treated as a bad pairing file, and
            // everything else as a connection failure; the log line adds the exception type name.
            status.Text = ex is ArgumentException || ex is FormatException || ex is KeyNotFoundException
                ? "فایل اتصال نامعتبر یا منقضی است؛ فایل تازه دریافت کنید."
                : "اتصال انجام نشد؛ دستگاه، Runtime، اینترنت و اعتبار جلسه را بررسی کنید.";
            Add(status.Text + " [" + ex.GetType().Name + "]");
        }
        finally
        {
            // Returns to the idle state. Clearing cancel lets Connect and drops work again and
            // makes the image callback and timer see no session.
            cancel.Dispose(); cancel = null; start.IsEnabled = choose.IsEnabled = true; stop.IsEnabled = reselect.IsEnabled = false; expiry = 0; clock.Text = "جلسه‌ای متصل نیست"; skeleton.Children.Clear(); camera.Source = null; stats.Text = "دریافت داده متوقف است.";
        }
    }
    /// <summary>
    /// Must run on the UI thread; Log marshals before calling it. After the cap is reached, each
    /// new line removes the oldest one.
    /// </summary>
    void Add(string text)
    {
        string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
        logs.Add(line); if (logs.Count > 300) logs.RemoveAt(0);
        // The ListBox gets a fresh array snapshot so it shows the changed list, then scrolls to
        // the newest line.
        journal.ItemsSource = null; journal.ItemsSource = logs.ToArray(); journal.ScrollIntoView(journal.Items[journal.Items.Count - 1]);
    }
    /// <summary>
    /// Sorts Bridge output by substring. Lines containing "SDK fps=" are periodic status lines:
    /// they go to stats without the prefix, and the first keyword that matches picks the status
    /// text. Other lines add a journal entry only for the three keywords below and are otherwise
    /// ignored.
    /// </summary>
    void Log(string text)
    {
        Dispatcher.BeginInvoke(new Action(delegate
        {
            if (text.Contains("SDK fps="))
            {
                stats.Text = text.Replace("[SYREREX] ", "");
                if (text.Contains("sensor_unavailable")) status.Text = "سنسور در دسترس نیست؛ برق و USB را بررسی کنید.";
                else if (text.Contains("press_R")) status.Text = "برای ادامه، انتخاب مجدد فرد را بزنید.";
                else if (text.Contains("no_body")) status.Text = "بدنی در میدان دید نیست.";
                else if (text.Contains("no_sdk")) status.Text = "منتظر فریم تازهٔ دستگاه…";
                else status.Text = "متصل به پدرا؛ دریافت حرکت";
            }
            else
            {
                if (text.Contains("authenticated")) Add("اتصال امن و احراز جلسه برقرار شد.");
                if (text.Contains("New tracking")) Add("بدن انتخاب شد؛ بخش تازهٔ ردیابی آغاز شد.");
                if (text.Contains("Server stopped")) Add("سرور جریان را متوقف کرد؛ اعتبار جلسه را بررسی کنید.");
            }
        }));
    }
    /// <summary>
    /// The 100 ms throttle runs on the caller's thread before dispatch, so at 30 calls a second
    /// only about 10 redraws are queued.
    /// </summary>
    void Preview(Dictionary<JointType, Joint> joints)
    {
        if ((DateTime.UtcNow - lastPreview).TotalMilliseconds < 100) return; lastPreview = DateTime.UtcNow;
        Dispatcher.BeginInvoke(new Action(delegate
        {
            // Clearing first leaves the canvas empty when joints is null or another mode is
            // selected.
            skeleton.Children.Clear(); if (joints == null || mode.SelectedIndex != 0) return;
            // Keeps only tracked joints whose X and Y are not NaN.
            var visible = joints.Where(p => p.Value.TrackingState == TrackingState.Tracked && !float.IsNaN(p.Value.Position.X) && !float.IsNaN(p.Value.Position.Y)).ToDictionary(p => p.Key, p => p.Value.Position);
            if (visible.Count == 0) return;
            double w = skeleton.ActualWidth, h = skeleton.ActualHeight;
            // Skips drawing until the canvas has been laid out at a usable size.
            if (w < 10 || h < 10) return;
            double minX = visible.Values.Min(p => p.X), maxX = visible.Values.Max(p => p.X), minY = visible.Values.Min(p => p.Y), maxY = visible.Values.Max(p => p.Y);
            // Fits the joints' bounding box into the canvas with a 40 px margin, treating any
            // extent below 0.6 as 0.6 so a small box is not blown up. For example, with a 600 x
            // 440 canvas, a width span of 0.5 (taken as 0.6) and a height span of 1.6, this gives
            // min(560 / 0.6, 400 / 1.6) = 250.
            double scale = Math.Min((w - 40) / Math.Max(0.6, maxX - minX), (h - 40) / Math.Max(0.6, maxY - minY));
            // Centres the box on the canvas and flips Y, because camera Y points up while canvas Y
            // points down.
            Func<CameraSpacePoint, Point> map = p => new Point(w / 2 + (p.X - (minX + maxX) / 2) * scale, h / 2 - (p.Y - (minY + maxY) / 2) * scale);
            // Each pair is two JointType values given as ints; a line is drawn only when both
            // joints are in visible.
            int[][] bones = new[] { new[] { 0, 1 }, new[] { 1, 20 }, new[] { 20, 2 }, new[] { 2, 3 }, new[] { 20, 4 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 20, 8 }, new[] { 8, 9 }, new[] { 9, 10 }, new[] { 10, 11 }, new[] { 0, 12 }, new[] { 12, 13 }, new[] { 13, 14 }, new[] { 14, 15 }, new[] { 0, 16 }, new[] { 16, 17 }, new[] { 17, 18 }, new[] { 18, 19 } };
            foreach (var bone in bones)
            {
                if (!visible.ContainsKey((JointType)bone[0]) || !visible.ContainsKey((JointType)bone[1])) continue;
                var a = map(visible[(JointType)bone[0]]); var b = map(visible[(JointType)bone[1]]);
                skeleton.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = new SolidColorBrush(Color.FromRgb(120, 221, 178)), StrokeThickness = 4 });
            }
            // Joints are drawn after the bones so the dots sit on top; the 4.5 offset centres each
            // 9 px dot on its point.
            foreach (var p in visible.Values) { var q = map(p); var e = new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(Color.FromRgb(212, 238, 139)) }; Canvas.SetLeft(e, q.X - 4.5); Canvas.SetTop(e, q.Y - 4.5); skeleton.Children.Add(e); }
        }));
    }
}
