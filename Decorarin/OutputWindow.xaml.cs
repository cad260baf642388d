/*
 * Exports each character typed into textBoxChars as a decorated image file, and writes text
 * scripts that list those images; both read their settings from the Project held in DataContext.
 * File names come from a user format string that ReplaceFormat expands through GetOutputName, and
 * image export refuses to run until CheckOutputNameFormat finds a per-character placeholder in
 * that format. Image export renders each character with DecoTextGenerator.Create and saves it with
 * MileZo.Calc.SaveImage. Script export instead asks DecoTextGenerator.GetImageSize for sizes and
 * expands each ScriptData's Content once per character, between its Header and Footer. The
 * text-box and radio-button handlers rebuild the file-name preview label whenever the format or
 * the image type changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;

namespace Decorarin
{
    /// <summary>
    /// OutputWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class OutputWindow : Window
    {
        /// <summary>
        /// 出力文字列
        /// </summary>
        /// <value>The chars.</value>
        public string OutputChars { get { return textBoxChars.Text; } }

        /// <summary>
        /// プロジェクト
        /// </summary>
        /// <value>プロジェクト</value>
        public Project Project
        {
            get
            {
                return DataContext as Project;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// Placeholders whose expansion depends on the character itself (%c, %u, %n);
        /// CheckOutputNameFormat requires at least one, since plain text with %w and %h alone can
        /// give distinct characters the same file name.
        /// </summary>
        char[] _formats = new char[] { 'c', 'u', 'n' };

        public OutputWindow()
        {
            InitializeComponent();

            // Builds the preview once at start-up; the TextChanged and Checked handlers rebuild it
            // after that.
            CreateOutputNamePreview();
        }

        /// <summary>
        /// 出力ファイル名フォーマットを置換する関数
        /// </summary>
        /// <returns>The format.</returns>
        /// <param name="str">元文字列</param>
        /// <param name="ch">置き換える文字</param>
        string ReplaceFormat(string str, string ch, int w, int h, string filename)
        {
            // Walks the format once, with is_format meaning the previous character was a '%' not
            // yet used. Example: format "%c_%wx%h" with ch "a", w 20 and h 26 gives "a_20x26". An
            // unknown letter such as "%z" is copied through as "%z", and a '%' that ends the
            // string is dropped because the loop finishes while is_format is still set.
            string ret = "";
            bool is_format = false;
            char c;
            for (int i = 0; i < str.Length; i++)
            {
                c = str[i];
                if (!is_format)
                {
                    if (c == '%')
                    {
                        is_format = true;
                        // The '%' itself is not copied; the next character decides what replaces
                        // it.
                        continue;
                    }
                    else
                    {
                        ret += c;
                    }
                }
                else
                {
                    if (c == 'c')
                    {
                        ret += ch;
                    }
                    else if (c == 'w')
                    {
                        ret += w.ToString();
                    }
                    else if (c == 'h')
                    {
                        ret += h.ToString();
                    }
                    else if (c == '%')
                    {
                        ret += '%';
                    }
                    else if(c == 'n'){
                        // %n is the ordinal UTF-16 position of the first occurrence of ch in the
                        // whole input text, so a repeated character gets the same number as its
                        // first appearance; a miss falls back to 0.
                        int index = textBoxChars.Text.IndexOf(ch, StringComparison.Ordinal);
                        if (index < 0) index = 0;
                        ret += index.ToString();
                    }
                    else if(c == 'u'){
                        // %u writes each UTF-8 byte in decimal with no separator: "a" gives "97",
                        // and "あ", whose bytes are 227, 129 and 130, gives "227129130".
                        System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                        byte[] bytes = utf8.GetBytes(ch);
                        string utf8str = "";
                        foreach(byte b in bytes){
                            utf8str += b.ToString();
                        }
                        ret += utf8str;
                    }
                    else if (c == 'f' && !string.IsNullOrEmpty(filename))
                    {
                        // %f expands only when a file name is passed; GetOutputName passes null,
                        // so inside an image file name "%f" falls to the else branch and stays
                        // literal.
                        ret += filename;
                    }
                    else
                    {
                        ret += '%';
                        ret += c;
                    }
                    // Reset after every placeholder, so the character after "%%" is read as plain
                    // text again.
                    is_format = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// 絵文字から出力ファイル名を作成
        /// </summary>
        /// <returns>The output name.</returns>
        /// <param name="ch">絵文字</param>
        /// <param name="w">出力幅</param>
        /// <param name="h">出力高さ</param>
        string GetOutputName(string ch, int w, int h)
        {
            // The name is expanded without %f, and the extension is added afterwards; without a
            // Project it stays bare.
            string ret = ReplaceFormat(textBoxOutputName.Text, ch, w, h, null);
            string ext = "";
            if (Project == null) return ret;
            // Png takes precedence over Jpg, then Bmp; with no flag set the name gets no
            // extension.
            if (Project.OutputAsPng) ext = ".png";
            else if (Project.OutputAsJpg) ext = ".jpg";
            else if (Project.OutputAsBmp) ext = ".bmp";
            return ret + ext;
        }


        /// <summary>
        /// 出力ファイル名のプレビューを作成
        /// </summary>
        void CreateOutputNamePreview()
        {
            // Uses the sample character "a" at 20×26, so format "%c_%w" with PNG output shows
            // "a__20.png"; a WPF Label treats a single underscore as an access-key marker and
            // needs "__" to display one.
            string str = GetOutputName("a", 20, 26);
            str = str.Replace("_", "__");
            labelPreview.Content = str;
        }

        /// <summary>
        /// 出力ファイル名フォーマットが使用可能かどうか
        /// </summary>
        /// <returns>エラーメッセージ(エラーなければ空文字列か、nullを返す)</returns>
        string CheckOutputNameFormat()
        {
            // Scans with the same '%' pairing as ReplaceFormat and returns "" at the first %c, %u
            // or %n, otherwise the message: "%w_%h" is rejected while "img_%n" passes.
            bool is_format = false;
            char c;
            string str = textBoxOutputName.Text;
            for (int i = 0; i < str.Length; i++)
            {
                c = str[i];
                if (is_format)
                {
                    foreach (char f in _formats)
                    {
                        if (c == f)
                        {
                            return "";
                        }
                    }
                    is_format = false;
                }
                // The character after a '%' is never the start of a new placeholder, so in "%%c"
                // the 'c' is literal text, as ReplaceFormat writes it.
                else if (c == '%')
                {
                    is_format = true;
                }
            }
            return "出力ファイル名にフォーマット文字が存在しません";
        }

        /// <summary>
        /// Control and whitespace characters, such as line breaks typed into the box, get no
        /// image and so no script line.
        /// </summary>
        static bool IsImageChar(string c)
        {
            // Only the first UTF-16 unit is tested, so a character made of a surrogate pair is
            // treated as an image character.
            return !char.IsControl(c, 0) && !char.IsWhiteSpace(c, 0);
        }

        private void buttonOutput_Click(object sender, RoutedEventArgs e)
        {
            // The format is checked up front, but its message is shown only after the folder and
            // input checks pass, so only one problem is reported at a time, in this order.
            string format_error_msg = CheckOutputNameFormat();
            if (string.IsNullOrEmpty(fileTextBoxOutput.FilePath))
            {
                MessageBox.Show("出力先を指定してください");
            }
            else if (!System.IO.Directory.Exists(fileTextBoxOutput.FilePath))
            {
                MessageBox.Show("指定されたフォルダが見つかりません");
            }else if (string.IsNullOrEmpty(OutputChars))
            {
                MessageBox.Show("出力文字が空です");
            }
            else if (format_error_msg != "")
            {
                MessageBox.Show(format_error_msg);
            }
            else
            {
                // Unlike the user-input checks above, a missing Project throws instead of showing
                // a message.
                if (Project == null) throw new InvalidOperationException("Projectが設定されていません");
                List<string> error_chars = new List<string>();
                string error_msg = "";
                // Each string from SplitChars is handled as one character; characters IsImageChar
                // rejects, such as line breaks, produce no file.
                foreach (string c in DecoTextGenerator.SplitChars(OutputChars))
                {
                    if (IsImageChar(c))
                    {
                        BitmapSource img = DecoTextGenerator.Create(c, Project);
                        // Png unless the Project selects Jpg or Bmp; Jpg wins if both are set.
                        MileZo.ImageType imagetype = MileZo.ImageType.Png;
                        if (Project.OutputAsJpg)
                        {
                            imagetype = MileZo.ImageType.Jpg;
                        }
                        else if (Project.OutputAsBmp)
                        {
                            imagetype = MileZo.ImageType.Bmp;
                        }
                        // %w and %h receive the rendered image's width and height, truncated to
                        // int.
                        string output_file_path = fileTextBoxOutput.FilePath + "\\" +
                            GetOutputName(c, (int)img.Width, (int)img.Height);

                        // Declining the overwrite prompt ends the whole export at once: characters
                        // already saved stay on disk and no summary message appears.
                        if (Project.IsCheckOutputOverride && System.IO.File.Exists(output_file_path))
                        {
                            if (MessageBox.Show("同名のファイルが存在します。上書きしますか？\nファイル名 : " +
                                System.IO.Path.GetFileName(output_file_path), "確認", MessageBoxButton.OKCancel) !=
                                MessageBoxResult.OK)
                            {
                                return;
                            }
                        }
                        try
                        {
                            MileZo.Calc.SaveImage(imagetype, img, output_file_path);
                        }
                        catch (Exception ex)
                        {
                            // A failure is recorded and the loop moves on; each failing character
                            // is listed once, but only the last exception's message is kept for
                            // the report.
                            if(!error_chars.Contains(c))error_chars.Add(c);
                            error_msg = ex.Message;
                            continue;
                        }
                    }
                }
                // The report lists every failed character with that single reason; otherwise one
                // success message covers all files.
                if (error_chars.Count > 0)
                {
                    string error = "以下の文字が出力できませんでした\n";
                    foreach (string c in error_chars)
                    {
                        error += c + " ";
                    }
                    error += "\n\n理由：\n";
                    error += error_msg;
                    MessageBox.Show(error, "出力エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("ファイルを出力しました", "出力成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                
            }
        }

        private void textBoxOutputName_TextChanged(object sender, TextChangedEventArgs e)
        {
            CreateOutputNamePreview();
        }

        private void radioButtonImageType_Checked(object sender, RoutedEventArgs e)
        {
            CreateOutputNamePreview();
        }

        private void buttonAddScript_Click(object sender, RoutedEventArgs e)
        {
            // New entries start with this file name and the empty Header, Content and Footer set
            // by ScriptData's constructor.
            Project.Scripts.Add(new ScriptData()
            {
                FileName = "new_script.txt"
            });
        }

        private void buttonDeleteScript_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no script is selected.
            ScriptData script = listBoxScript.SelectedItem as ScriptData;
            if (script == null) return;
            Project.Scripts.Remove(script);
        }

        private void listBoxScript_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The editing boxes act on the selected script, so they are disabled while nothing is
            // selected.
            bool is_enable = (listBoxScript.SelectedItem != null);
            
            textBoxScriptFileName.IsEnabled = is_enable;
            textBoxScript1.IsEnabled = is_enable;
            textBoxScript2.IsEnabled = is_enable;
            textBoxScript3.IsEnabled = is_enable;
        }

        private void buttonOutputFormat_Click(object sender, RoutedEventArgs e)
        {
            // Lists the placeholders ReplaceFormat accepts in file names; %f is left out because
            // GetOutputName expands without a file name.
            string str = "";
            str += "%c:文字名\n";
            str += "%u:数値(UTF8)\n";
            str += "%n:数値(順番)\n";
            str += "%w:幅\n";
            str += "%h:高さ\n";
            str += "%%:「%」\n";
            MessageBox.Show(str, "使用可能フォーマット文字", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void buttonScriptFormat_Click(object sender, RoutedEventArgs e)
        {
            // The script help adds %f, which in script Content expands to the image's output file
            // name.
            string str = "";
            str += "%f:ファイル名\n";
            str += "%c:文字名\n";
            str += "%u:数値(UTF8)\n";
            str += "%n:数値(順番)\n";
            str += "%w:幅\n";
            str += "%h:高さ\n";
            str += "%%:「%」\n";
            MessageBox.Show(str, "使用可能フォーマット文字", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void buttonOutputScript_Click(object sender, RoutedEventArgs e)
        {
            // Declared outside the try so the catch block can close a writer left open by an
            // exception.
            StreamWriter sw = null;
            try{
                // Only this check runs before the loop; the file-name and folder checks below run
                // per script, so a failure there stops the remaining scripts after earlier ones
                // were already written.
                if (Project.Scripts.Count == 0)
                {
                    MessageBox.Show("出力するスクリプトがありません");
                    return;
                }
                foreach (ScriptData script in Project.Scripts)
                {
                    if (string.IsNullOrEmpty(script.FileName))
                    {
                        MessageBox.Show("ファイル名が空です", "出力エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    if (string.IsNullOrEmpty(fileTextBoxOutputScript.FilePath))
                    {
                        MessageBox.Show("出力ディレクトリ名が指定されていません", "出力エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    if (!System.IO.Directory.Exists(fileTextBoxOutputScript.FilePath))
                    {
                        MessageBox.Show("指定されたフォルダが見つかりません");
                        return;
                    }
                    String output_script_path = fileTextBoxOutputScript.FilePath + "\\" + script.FileName;
                    if (Project.IsCheckScriptOverride && System.IO.File.Exists(output_script_path))
                    {
                        MessageBoxResult dialog = MessageBox.Show(
                            "同名のファイルが存在します。\n" +
                            script.FileName +
                            "\n上書きしますか？",
                            "確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        // Cancel stops here, leaving earlier scripts written; No skips only this
                        // script and goes on to the next.
                        if (dialog == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                        if (dialog == MessageBoxResult.No)
                        {
                            continue;
                        }
                    }
                    
                    // StreamWriter(path) creates the file or overwrites an existing one, writing
                    // UTF-8.
                    sw = new StreamWriter(output_script_path);
                    //書き出し
                    sw.WriteLine(script.Header);

                    // Only characters that get an image get a line, so every line names an image
                    // that was written. The size comes from GetImageSize instead of rendering.
                    foreach (string c in DecoTextGenerator.SplitChars(textBoxChars.Text)){
                        if (!IsImageChar(c)) continue;
                        DecoTextImageSize imgsize = DecoTextGenerator.GetImageSize(c, Project);
                        int width = (int)imgsize.Width;
                        int height = (int)imgsize.Height;
                        // %f gets the name GetOutputName builds from this size: Content "<img
                        // src="%f">" for "a" at 20×26, with format "%c_%w" and PNG output, gives
                        // "<img src="a_20.png">".
                        string str = ReplaceFormat(script.Content, c, width, height, 
                            GetOutputName(c, width, height));
                        sw.WriteLine(str);
                    }
                    sw.WriteLine(script.Footer);
                    sw.Flush();
                    sw.Close();
                }
                // Shown after the loop even when every script was skipped with No.
                MessageBox.Show("ファイルを出力しました", "出力成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }catch(Exception ex){
                // Releases the file handle of the script being written when the failure occurred;
                // the message carries the exception text.
                if (sw != null) sw.Close();
                MessageBox.Show("ファイルの保存に失敗しました\n\n" + ex.Message + "\n", "保存失敗", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
