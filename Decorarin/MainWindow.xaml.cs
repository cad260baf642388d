/*
 * Edits one decorated-text project: the Project is bound as the window's DataContext, loaded and
 * saved as XML through XmlIO, and previewed by placing one DecoTextGenerator image per character
 * on canvasPreview. Control handlers call StartAutoGenerate, which sets a countdown in
 * _thread_timer. A background STA thread, started at the end of the constructor, polls that
 * countdown every 100 ms and, when it reaches 1, queues a preview rebuild on the UI dispatcher at
 * ApplicationIdle priority. _lock guards the countdown and the run and closed flags, which the
 * poll thread, the preview loop and Window_Closed all share. The output-preview button splits the
 * preview text at lines starting with '%' into separate image files, each rendered off-screen by
 * GetPreviewImage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using MileZo;

namespace Decorarin
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The current document. It is replaced only through SetProject, which also moves the
        /// DirtyChanged handler and the DataContext to the new project.
        /// </summary>
        public Project Project { get; set; }

        /// <summary>
        /// Runs ManageGenerateTextImage. Window_Closed joins it unless a preview generation is
        /// still executing.
        /// </summary>
        private Thread _thread;
        private List<BitmapSource> _thread_bmps = new List<BitmapSource>();
        /// <summary>
        /// Keeps the poll loop running. It is also checked for each character in
        /// GenerateTextImageRun, so clearing it breaks an in-progress preview; after such an abort
        /// it is restored to !_is_closed.
        /// </summary>
        private bool _is_thread_run = true;
        /// <summary>
        /// Set only by Window_Closed, so an abort that restores _is_thread_run cannot restart the
        /// poll loop after the window has closed.
        /// </summary>
        private bool _is_closed;

        /// <summary>
        /// Countdown in 100 ms poll ticks: 0 is idle, 1 fires on the next tick, and larger values
        /// count down first. For example, 5 goes to 4, 3, 2 and 1 over four ticks, and the fifth
        /// tick fires, so about half a second of quiet passes before the rebuild.
        /// </summary>
        private int _thread_timer;

        /// <summary>
        /// Guards _thread_timer, _is_thread_run and _is_closed across the UI thread and the poll
        /// thread.
        /// </summary>
        object _lock = new object();

        /// <summary>
        /// The most recently queued GenerateTextImage call. Its Executing status decides whether
        /// the poll loop must abort it before queuing another, and whether Window_Closed may join
        /// the thread.
        /// </summary>
        System.Windows.Threading.DispatcherOperation _genetext_operation;

        string _filter = "デコレーリン形式|*.deco";
        /// <summary>
        /// Path of the current project file. Empty means untitled, which disables the Save command
        /// and makes closing ask for a path.
        /// </summary>
        string _filename = "";
        public MainWindow()
        {
            InitializeComponent();
            // Every installed family goes into the list; SetupListBoxFont later selects one by
            // passing a FontFamily built from the stored font name.
            foreach (FontFamily ff in Fonts.SystemFontFamilies)
            {
                listBoxFont.Items.Add(ff);
            }
            // _filename is still empty here, so a fresh Project is always installed before any
            // command-line file can replace it.
            if (String.IsNullOrEmpty(_filename))
            {
                SetProject(new Project(), "");
            }
            // The single colour selector edits one property at a time by rebinding its Color to a
            // path on the DataContext. Font colour is the first target, the same binding the font
            // colour box sets when clicked.
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("TextParam.Color"));
            UnselectColorbox();
            colorBoxFontColor.IsSelected = true;

            // Needs Project to be set, because the background tile uses Project.BackgroundColor.
            SetupPreviewBack();

            // args[0] is the executable path, so only the last argument, when there is more than
            // one, is treated as a project file to open.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                string fn = args[args.Length - 1];
                if (File.Exists(fn))
                {
                    _filename = fn;
                    try
                    {
                        SetProject(XmlIO.Open<Project>(_filename), _filename);
                        // The loaded project is post-processed with AfterDeserialize before use,
                        // and the font list is then synced to its stored font name.
                        Project.AfterDeserialize();
                        SetupListBoxFont();
                    }
                    catch (Exception ex)
                    {
                        // The new project stays unnamed, so a later save cannot overwrite the
                        // file that failed to load.
                        _filename = "";
                        MessageBox.Show("ファイルの読込に失敗しました\n\n" + ex.Message, "読込失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            // Started only after Project is set, so the poll loop's first tick sees an initialised
            // window.
            _thread = new Thread(ManageGenerateTextImage);
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }
        /// <summary>
        /// Prefills the dialog with the current file's folder and name when a file is set; an
        /// untitled project gets only the .deco filter.
        /// </summary>
        System.Windows.Forms.SaveFileDialog GetSaveDialog()
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            if (!String.IsNullOrEmpty(_filename))
            {
                sfd.InitialDirectory = Path.GetDirectoryName(_filename);
                sfd.FileName = Path.GetFileName(_filename);
            }
            sfd.Filter = _filter;
            return sfd;
        }
        /// <summary>
        /// Runs only when there are unsaved changes. Yes saves to the current path or asks for one,
        /// and cancelling that dialog or a failed save keeps the window open so the edits are not
        /// lost. No closes without saving, and Cancel keeps the window open.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (Project.IsDirty)
            {
                MessageBoxResult r = MessageBox.Show("ファイルが保存されていません\n保存しますか？", "確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);
                if (r == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(_filename))
                        {
                            XmlIO.Save(_filename, Project);
                        }
                        else
                        {
                            System.Windows.Forms.SaveFileDialog sfd = GetSaveDialog();
                            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                XmlIO.Save(sfd.FileName, Project);
                            }
                            else
                            {
                                e.Cancel = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("ファイルの保存に失敗しました\n" + ex.Message + '\n' + ex.StackTrace, "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                    }

                }
                else if (r == MessageBoxResult.No)
                {

                }
                else if (r == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }
        /// <summary>
        /// Stops the polling loop and waits for it to finish so the process does not keep a
        /// foreground thread alive after the window closes. When the window closes inside a
        /// preview generation, the loop may be waiting for that generation, so it is left to end
        /// by itself once the generation returns.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Both flags are set under _lock because the poll loop reads _is_closed under the same
            // lock when it restores _is_thread_run after an abort; a close during an abort
            // therefore keeps the loop stopped.
            lock (_lock)
            {
                _is_closed = true;
                _is_thread_run = false;
            }
            if (_genetext_operation == null || _genetext_operation.Status != System.Windows.Threading.DispatcherOperationStatus.Executing)
            {
                _thread.Join();
            }
        }

        /// <summary>
        /// Rebuilds the preview immediately on the UI thread, whether or not auto preview is on.
        /// </summary>
        private void buttonPreview_Click(object sender, RoutedEventArgs e)
        {
            GenerateTextImage();
        }
        /// <summary>
        /// Selects the project's font by building a FontFamily from the stored name. When the
        /// selection changes, listBoxFont_SelectionChanged refills the weight and style lists. An
        /// empty font name clears the selection instead.
        /// </summary>
        void SetupListBoxFont()
        {
            if (!String.IsNullOrEmpty(Project.TextParam.Font))
            {
                listBoxFont.SelectedItem = new FontFamily(Project.TextParam.Font);
                listBoxFont.ScrollIntoView(listBoxFont.SelectedItem);
            }
            else
            {
                listBoxFont.SelectedItem = null;
            }
        }
        /// <summary>
        /// _filename is assigned first, so any title refresh caused by the new project already uses
        /// the new name. The old project's DirtyChanged handler is removed so that project can no
        /// longer change the title. The new project becomes the binding source for the whole
        /// window, and its dirty flag is cleared so a new or loaded project starts unmodified.
        /// </summary>
        void SetProject(Project project, string filename)
        {
            _filename = filename;
            if (Project != null)
            {
                Project.DirtyChanged -= Project_DirtyChanged;
            }
            Project = project;
            DataContext = project;
            Project.DirtyChanged += Project_DirtyChanged;
            Project.UnsetDirty();
        }
        string GetTitle()
        {
            if (String.IsNullOrEmpty(_filename))
            {
                return "デコレーリン";
            }
            else
            {
                return "デコレーリン - " + Path.GetFileName(_filename);
            }
        }
        void Project_DirtyChanged(object sender, EventArgs e)
        {
            SetupTitle();
        }
        /// <summary>
        /// Appends '*' while there are unsaved changes; for example, a dirty C:\work\a.deco gives
        /// the title "デコレーリン - a.deco*".
        /// </summary>
        void SetupTitle()
        {
            if (Project.IsDirty)
            {
                Title = GetTitle() + '*';
            }
            else
            {
                Title = GetTitle();
            }
        }
        /// <summary>
        /// Does nothing without a project or when auto preview is off. is_wait true, used for
        /// typing, sliders and colour changes, sets 5 ticks, so each change in a burst restarts the
        /// countdown and the burst yields one rebuild. false, used for discrete choices, sets 1, so
        /// the rebuild happens on the next tick.
        /// </summary>
        void StartAutoGenerate(bool is_wait)
        {
            if (Project == null)
            {
                return;
            }
            if (!Project.IsAutoPreview)
            {
                return;
            }
            lock (_lock)
            {
                if (is_wait)
                {
                    _thread_timer = 5;
                }
                else
                {
                    _thread_timer = 1;
                }
            }
        }
        /// <summary>
        /// Polls instead of waiting on a signal. Each pass checks the countdown, possibly queues a
        /// rebuild, and then sleeps for one tick.
        /// </summary>
        void ManageGenerateTextImage()
        {
            while (_is_thread_run)
            {
                // Idle: no rebuild is pending.
                if (_thread_timer == 0)
                {

                }
                else if (_thread_timer == 1)
                {
                    lock (_lock)
                    {
                        // The countdown is cleared before queuing, so the same request fires only
                        // once; a later StartAutoGenerate call arms it again.
                        _thread_timer = 0;
                    }
                    // A generation already running is stopped first: clearing _is_thread_run makes
                    // the character loop in GenerateTextImageRun break out, and it is set back to
                    // true once the aborted operation has finished, unless the window has closed.
                    if (_genetext_operation != null && _genetext_operation.Status == System.Windows.Threading.DispatcherOperationStatus.Executing)
                    {
                        _is_thread_run = false;
                        _genetext_operation.Abort();
                        _genetext_operation.Wait();
                        lock (_lock)
                        {
                            _is_thread_run = !_is_closed;
                        }
                    }

                    // The canvas clear and the generation are queued at the same ApplicationIdle
                    // priority, so they run in that order after pending input and rendering.
                    this.BeginInvoke(canvasPreview, () =>
                    {
                        canvasPreview.Children.Clear();
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    // The operation is stored so the next firing tick, or Window_Closed, can tell
                    // whether it is still executing.
                    _genetext_operation = canvasPreview.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        GenerateTextImage();
                    }),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // Values above 1 drop by one per tick until they reach 1.
                    lock (_lock)
                    {
                        _thread_timer--;
                    }
                }
                
                Thread.Sleep(100);
            }
        }
        void SetupPreviewBack()
        {
            // Builds one 64-pixel tile out of 16-pixel checker squares and overlays it with the
            // project's background colour, so a translucent background lets the checker show
            // through. The absolute viewport keeps each tile 64 units wide however large the
            // scroll area is.
            int s = 16;
            int size = s * 4;
            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();
            dc.DrawImage(Calc.GetAlphaBackImage(size, size, s), new Rect(0, 0, size, size));
            dc.DrawRectangle(new SolidColorBrush(Calc.StrToColor(Project.BackgroundColor)), null, new Rect(0, 0, size, size));
            dc.Close();
            VisualBrush vb = new VisualBrush(dv);
            vb.Stretch = Stretch.None;
            vb.TileMode = TileMode.Tile;
            vb.ViewportUnits = BrushMappingMode.Absolute;
            vb.Viewport = new Rect(0, 0, size, size);
            scrollViewerPreview.Background = vb;
        }
        /// <summary>
        /// Also refreshes the background, because the background colour may have changed since the
        /// last preview.
        /// </summary>
        void GenerateTextImage()
        {
            canvasPreview.Children.Clear();
            SetupPreviewBack();
            string text = textBoxPreview.Text;
            // Without the Multiline option, ^ matches only at the start of the text, so this
            // removes a leading '%' line, and the next pattern removes every later '%' line
            // together with the newline before it. For example, "%a\nhi\n%b.png\nyo" becomes
            // "hi\n%b.png\nyo" and then "hi\nyo".
            text = System.Text.RegularExpressions.Regex.Replace(text, "^%[^\\n]*\\n", "");
            text = System.Text.RegularExpressions.Regex.Replace(text, "\\n%[^\\n]*", "");
            GenerateTextImageRun(text);
        }
        /// <summary>
        /// Lays out characters like a typewriter, using the image of "A" as the reference: a space
        /// advances by half its width, and a newline moves down by its height plus the line
        /// spacing. For example, with "A" 40x50, character spacing 2 and line spacing 4, "AB\nC"
        /// puts A at (0,0), B at (42,0) and C at (0,54), and the canvas height becomes 54+50=104.
        /// </summary>
        void GenerateTextImageRun(string preview_text)
        {
            try
            {
                double width = 0;
                double height = 0;
                double max_width = 0;
                BitmapSource img = GetTextImage("A");
                double ch_width = img.Width;
                double ch_height = img.Height;
                foreach (string ch in DecoTextGenerator.SplitChars(preview_text))
                {
                    // The lock is taken per character, so a stop request from the poll loop or
                    // from Window_Closed is seen before the next image is placed.
                    lock (_lock)
                    {
                        if (!_is_thread_run)
                        {
                            break;
                        }
                        if (ch == "\r")
                        {
                            continue;
                        }
                        else if (ch == " ")
                        {
                            width += ch_width * 0.5 + Project.GetCharSpacePixel();
                            continue;
                        }
                        else if (ch == "\n")
                        {
                            max_width = Math.Max(max_width, width);
                            width = 0;
                            height += ch_height + Project.GetStringSpacePixel();
                            continue;
                        }
                        // The image is created and positioned inside the dispatcher call; the pen
                        // position is advanced there too, by the image's actual width plus the
                        // character spacing.
                        canvasPreview.Dispatcher.Invoke((Action)(() =>
                        {
                            BitmapSource bmp = GetTextImage(ch);

                            Image image = new Image();
                            image.Source = bmp;
                            image.SnapsToDevicePixels = true;
                            Canvas.SetLeft(image, width);
                            Canvas.SetTop(image, height);
                            canvasPreview.Children.Add(image);
                            width += bmp.Width + Project.GetCharSpacePixel();

                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        // The canvas size is updated after every character, so the scroll area
                        // grows as images appear; the width is the larger of the widest finished
                        // line and the current line.
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            canvasPreview.Width = Math.Max(max_width, width);
                        }));
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            canvasPreview.Height = height + ch_height;
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                // A generator failure ends this preview pass; the characters placed before it stay
                // on the canvas.
                MessageBox.Show("エラーが発生しました\n" + e.Message + '\n' + e.StackTrace, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        BitmapSource GetTextImage(string ch)
        {
            return DecoTextGenerator.Create(ch, Project);
        }

        /// <summary>
        /// Stores the family name, then rebuilds the weight and style lists with the distinct
        /// values among the family's typefaces. The weight and style handlers return on a null
        /// selection, so clearing their lists does not overwrite the stored weight and style, and
        /// those stored values can then be reselected.
        /// </summary>
        private void listBoxFont_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FontFamily ff = listBoxFont.SelectedItem as FontFamily;
            if (ff == null)
            {
                return;
            }
            Project.TextParam.Font = ff.ToString();
            listBoxFontWeight.Items.Clear();
            listBoxFontStyle.Items.Clear();
            foreach (FamilyTypeface ft in ff.FamilyTypefaces)
            {
                if (!listBoxFontWeight.Items.Contains(ft.Weight))
                {
                    listBoxFontWeight.Items.Add(ft.Weight);
                }
                if (!listBoxFontStyle.Items.Contains(ft.Style))
                {
                    listBoxFontStyle.Items.Add(ft.Style);
                }
            }
            // A family that offers no typeface at all cannot give a weight or style to select, so
            // it raises an exception instead.
            if (listBoxFontWeight.Items.Count == 0)
            {
                throw new InvalidOperationException();
            }
            if (listBoxFontStyle.Items.Count == 0)
            {
                throw new InvalidOperationException();
            }

            listBoxFontStyle.SelectedItem = Calc.StrToFontStyle(Project.TextParam.Style);
            // Weight is stored as an OpenType number; for example, 700 maps to Bold. When the
            // family lacks the stored weight or style, the first entry in the list is selected.
            listBoxFontWeight.SelectedItem = FontWeight.FromOpenTypeWeight(Project.TextParam.Weight);

            if (listBoxFontStyle.SelectedItem == null)
            {
                listBoxFontStyle.SelectedIndex = 0;
            }
            if (listBoxFontWeight.SelectedItem == null)
            {
                listBoxFontWeight.SelectedIndex = 0;
            }

            StartAutoGenerate(false);
        }

        private void listBoxFontWeight_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBoxFontWeight.SelectedItem == null)
            {
                return;
            }
            // Saved as the OpenType number; the style below is saved by its name.
            Project.TextParam.Weight = ((FontWeight)listBoxFontWeight.SelectedItem).ToOpenTypeWeight();
            StartAutoGenerate(false);
        }

        private void listBoxFontStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBoxFontStyle.SelectedItem == null)
            {
                return;
            }
            Project.TextParam.Style = ((FontStyle)listBoxFontStyle.SelectedItem).ToString();
            StartAutoGenerate(false);
        }

        /// <summary>
        /// Blur settings are editable only while the blur effect is chosen; the shadow and
        /// no-effect choices disable them.
        /// </summary>
        private void radioButtonBlur_Checked(object sender, RoutedEventArgs e)
        {
            groupBoxBlur.IsEnabled = true;
        }

        private void radioButtonShadow_Checked(object sender, RoutedEventArgs e)
        {
            groupBoxBlur.IsEnabled = false;
        }

        private void radioButtonNoneEffect_Checked(object sender, RoutedEventArgs e)
        {
            groupBoxBlur.IsEnabled = false;
        }
        /// <summary>
        /// Keeps exactly one colour box marked: each click handler clears all five boxes and then
        /// marks its own.
        /// </summary>
        void UnselectColorbox()
        {
            colorBoxFontColor.IsSelected = false;
            colorBoxEdgeColor.IsSelected = false;
            colorBoxBlur.IsSelected = false;
            colorBoxShadow.IsSelected = false;
            colorBoxBackground.IsSelected = false;
        }
        private void colorBoxFontColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The path is resolved against the DataContext, so after SetProject the selector edits
            // the new project without being rebound.
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("TextParam.Color"));
            UnselectColorbox();
            colorBoxFontColor.IsSelected = true;
        }

        private void colorBoxEdgeColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("TextParam.EdgeColor"));
            UnselectColorbox();
            colorBoxEdgeColor.IsSelected = true;
        }

        private void colorBoxBlur_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("BlurParam.Color"));
            UnselectColorbox();
            colorBoxBlur.IsSelected = true;
        }

        private void colorBoxShadow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("ShadowParam.Color"));
            UnselectColorbox();
            colorBoxShadow.IsSelected = true;
        }

        private void colorBoxBackground_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            colorSelector.SetBinding(ColorSelector.ColorProperty, new Binding("BackgroundColor"));
            UnselectColorbox();
            colorBoxBackground.IsSelected = true;
        }

        /// <summary>
        /// Always asks for a path using a dialog with no filter or prefill. Only after a successful
        /// write does that path become the current file, with the dirty flag cleared and the title
        /// refreshed.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();

            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    XmlIO.Save(sfd.FileName, Project);
                    _filename = sfd.FileName;
                    Project.UnsetDirty();
                    SetupTitle();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ファイルの保存に失敗しました\n\n" + ex.Message, "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// If XmlIO.Open throws, the current project stays in place. The font list is synced to the
        /// loaded font afterwards.
        /// </summary>
        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string fn = ofd.FileName;
                try
                {
                    SetProject(XmlIO.Open<Project>(fn), fn);
                    Project.AfterDeserialize();
                    SetupListBoxFont();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ファイルの読込に失敗しました\n\n" + ex.Message, "読込失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Typing uses the delayed countdown, so the preview is rebuilt once a burst of keystrokes
        /// pauses.
        /// </summary>
        private void textBoxPreview_TextChanged(object sender, TextChangedEventArgs e)
        {
            StartAutoGenerate(true);
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            StartAutoGenerate(true);
        }

        /// <summary>
        /// Toggling a checkbox is a single change, so the preview is rebuilt on the next tick.
        /// </summary>
        private void checkBoxNoBlur_Checked(object sender, RoutedEventArgs e)
        {
            StartAutoGenerate(false);
        }

        private void checkBoxNoShadow_Checked(object sender, RoutedEventArgs e)
        {
            StartAutoGenerate(false);
        }

        private void checkBoxNoBlur_Unchecked(object sender, RoutedEventArgs e)
        {
            StartAutoGenerate(false);
        }

        private void checkBoxNoShadow_Unchecked(object sender, RoutedEventArgs e)
        {
            StartAutoGenerate(false);
        }

        private void colorSelector_ColorChanged(object sender, EventArgs e)
        {
            StartAutoGenerate(true);
        }

        private void buttonOutputPreviewHelp_Click(object sender, RoutedEventArgs e)
        {
            string s = "";
            s += "プレビュー文字入力領域に「%～.png」と入力することで\n";
            s += "ファイル名を指定できます\n";
            s += "\n";
            s += "例：\n";
            s += "%output1\n";
            s += "出力テキスト\n";
            s += "%output2.png\n";
            s += "2行出力も\n";
            s += "可能です";
            MessageBox.Show(s, "出力方法", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Uses the same layout rules as GenerateTextImageRun, but off-screen: it first collects
        /// each image and its position, then fills the background colour, draws the images into a
        /// DrawingVisual, and renders the result to a 96-dpi Pbgra32 bitmap.
        /// </summary>
        BitmapSource GetPreviewImage(string preview_text)
        {
            List<BitmapSource> imgs = new List<BitmapSource>();
            List<Point> positions = new List<Point>();
            double width = 0;
            double height = 0;
            double max_width = 0;
            BitmapSource test_img = GetTextImage("A");
            double ch_width = test_img.Width;
            double ch_height = test_img.Height;
            foreach (string ch in DecoTextGenerator.SplitChars(preview_text))
            {
                if (ch == "\r")
                {
                    continue;
                }
                else if (ch == " ")
                {
                    width += ch_width * 0.5 + Project.GetCharSpacePixel();
                    continue;
                }
                else if (ch == "\n")
                {
                    max_width = Math.Max(max_width, width);
                    width = 0;
                    height += ch_height + Project.GetStringSpacePixel();
                    continue;
                }
                BitmapSource img = GetTextImage(ch);
                imgs.Add(img);
                positions.Add(new Point(width, height));
                width += img.Width + Project.GetCharSpacePixel();
            }

            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();
            // Removes the spacing that trails the last character. For example, "AB" with widths 40
            // and 30 and spacing 2 ends with width 74, giving iw=72; one line of height 50 gives
            // ih=50. The cast to int truncates fractions.
            int iw = (int)(Math.Max(max_width, width) - Project.GetCharSpacePixel());
            int ih = (int)(height + ch_height);
            dc.DrawRectangle(new SolidColorBrush(Calc.StrToColor(Project.BackgroundColor)), null, new Rect(0, 0, iw, ih));
            for (int i = 0; i < imgs.Count; i++)
            {
                Point p = positions[i];
                BitmapSource img = imgs[i];
                dc.DrawImage(img, new Rect(p.X, p.Y, img.Width, img.Height));
            }
            dc.Close();
            RenderTargetBitmap rtb = new RenderTargetBitmap(iw, ih, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return rtb;
        }
        /// <summary>
        /// Only the configured path is checked for being non-empty; the folder's existence is
        /// checked through the file text box's path.
        /// </summary>
        private void buttonOutputPreview_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(Project.OutputPreviewPath))
            {
                MessageBox.Show("出力先が指定されていません");
                return;
            }
            if (!Directory.Exists(fileTextBoxOutputPreview.FilePath))
            {
                MessageBox.Show("指定されたフォルダが見つかりませんでした");
                return;
            }
            try
            {
                List<string> contents = new List<string>();
                List<string> filenames = new List<string>();
                string temp_str = "";
                bool is_first = true;
                bool is_filename = false;
                string temp_filename = "";
                // Lines are normalised to '\n', so the parser below only needs to handle one line
                // separator.
                string text = textBoxPreview.Text.Replace("\r\n", "\n");
                // is_first marks the start of a line. A '%' at the start of a line closes the
                // current block, dropping its trailing newline, and reads a file name up to the
                // next newline. For example, "%a.png\nhi\n%b.jpg\nyo" gives the file names [a.png,
                // b.jpg] and the contents [hi, yo].
                foreach (char ch in text)
                {
                    if (is_filename)
                    {
                        if (ch == '\n')
                        {
                            is_filename = false;
                            filenames.Add(temp_filename);
                            temp_filename = "";
                        }
                        else
                        {
                            temp_filename = temp_filename + ch;
                        }
                    }
                    else
                    {
                        if (ch == '\n')
                        {
                            is_first = true;
                            temp_str = temp_str + ch;
                        }
                        else
                        {
                            if (is_first)
                            {
                                is_first = false;
                                if (ch == '%')
                                {
                                    if (temp_str.Length > 0)
                                    {
                                        if (temp_str[temp_str.Length - 1] == '\n')
                                        {
                                            temp_str = temp_str.Substring(0, temp_str.Length - 1);
                                        }
                                        contents.Add(temp_str);
                                        temp_str = "";
                                    }
                                    is_filename = true;
                                    continue;
                                }
                            }
                            temp_str = temp_str + ch;
                        }
                    }
                }
                if (temp_str.Length > 0)
                {
                    contents.Add(temp_str);
                }
                // Text before the first '%' line has no name, so it is given output.png. For
                // example, "hi\n%b.png\nyo" gives the contents [hi, yo] and the file names
                // [output.png, b.png].
                if (contents.Count - filenames.Count == 1)
                {
                    filenames.Insert(0, "output.png");
                }
                // Any other mismatch, such as "%a.png\n" with no text after it (one file name, no
                // contents), raises an exception that the catch below reports as a save failure.
                if (filenames.Count != contents.Count)
                {
                    throw new InvalidOperationException();
                }
                for (int i = 0; i < contents.Count; i++)
                {
                    string content = contents[i];
                    string filename = filenames.Count > 0 ? filenames[i] : "output.png";
                    string path = Project.OutputPreviewPath + '\\' + filename;
                    MileZo.ImageType type = ImageType.Png;
                    // The extension comparison is case-sensitive, and any extension other than
                    // .jpg, .jpeg or .bmp, including none, produces a PNG.
                    string ext = Path.GetExtension(filename);
                    if (ext == ".jpg" || ext == ".jpeg")
                    {
                        type = ImageType.Jpg;
                    }
                    else if (ext == ".bmp")
                    {
                        type = ImageType.Bmp;
                    }
                    // With overwrite checking on, Cancel stops the remaining files without the
                    // success message, and No skips only this file.
                    if (Project.IsCheckPreviewOverride)
                    {
                        if (File.Exists(path))
                        {
                            MessageBoxResult ret = MessageBox.Show("同名のファイルが存在します。上書きしますか？\nファイル名 : " + Path.GetFileName(path), "確認", MessageBoxButton.YesNoCancel);
                            if (ret == MessageBoxResult.Cancel)
                            {
                                return;
                            }
                            else if (ret == MessageBoxResult.No)
                            {
                                continue;
                            }
                        }
                    }
                    
                    Calc.SaveImage(type, GetPreviewImage(content), path);
                }
                MessageBox.Show("ファイルを出力しました", "出力成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルの保存に失敗しました\n\n" + ex.Message + '\n' + ex.StackTrace, "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Asks for confirmation even when nothing is unsaved. The project is then replaced by an
        /// untitled one, a preview is queued, and the font list is cleared or synced.
        /// </summary>
        private void newCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxResult r = MessageBox.Show("今までの変更が破棄されます。\nよろしいですか？", "新規作成", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
            if (r == MessageBoxResult.OK)
            {
                SetProject(new Project(), "");
                StartAutoGenerate(false);
                SetupListBoxFont();
            }
        }

        /// <summary>
        /// Runs AfterDeserialize before SetProject, so if loading or post-processing fails, the
        /// current project stays untouched.
        /// </summary>
        private void openCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Filter = _filter;

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    Project pro = XmlIO.Open<Project>(ofd.FileName);
                    pro.AfterDeserialize();
                    SetProject(pro, ofd.FileName);
                    StartAutoGenerate(false);

                    SetupListBoxFont();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ファイルの読込に失敗しました\n\n" + ex.Message, "読込失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes to the current file. saveCommand_CanExecute enables this command only when a file
        /// name is set and there are unsaved changes.
        /// </summary>
        private void saveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                XmlIO.Save(_filename, Project);
                Project.UnsetDirty();
                SetupTitle();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルの保存に失敗しました\n\n" + ex.Message, "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dialog is prefilled with the current file. The current file changes only after the
        /// write succeeds.
        /// </summary>
        private void saveasCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog sfd = GetSaveDialog();
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    XmlIO.Save(sfd.FileName, Project);
                    _filename = sfd.FileName;
                    Project.UnsetDirty();
                    SetupTitle();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ファイルの保存に失敗しました\n\n" + ex.Message, "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens a modal output window owned by this one, at a fixed 800x480 size, and gives it the
        /// same Project instance instead of a copy.
        /// </summary>
        private void outputCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OutputWindow w = new OutputWindow();
            w.Project = Project;
            w.SizeToContent = SizeToContent.Manual;
            w.Width = 800;
            w.Height = 480;
            w.Owner = this;
            w.ShowDialog();
        }

        /// <summary>
        /// Disabled when there is no project or file name, since Save has no path to write to.
        /// Otherwise it is enabled only while there are unsaved changes.
        /// </summary>
        private void saveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Project == null || String.IsNullOrEmpty(_filename))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = Project.IsDirty;
        }

        private void helpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            HelpWindow w = new HelpWindow();
            w.Owner = this;
            w.ShowDialog();
        }
    }
}
