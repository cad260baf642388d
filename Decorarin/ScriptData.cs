/*
 * Holds one script template for OutputWindow's script export: Header is written first, Content is
 * expanded once per image character with the %-placeholders, and Footer is written last, all into
 * a file named FileName. Each property reads and writes through GetValue and SetValue under a key
 * equal to its name.
 */
namespace Decorarin
{
    /// <summary>
    /// スクリプトの設定値を格納する
    /// </summary>
    public class ScriptData : ProjectBase
    {
        /// <summary>
        /// ファイル名
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return GetValue<string>("FileName");
            }
            set
            {
                SetValue("FileName", value);
            }
        }
        /// <summary>
        /// スクリプトのヘッダ
        /// </summary>
        /// <value>スクリプトのヘッダ</value>
        public string Header
        {
            get
            {
                return GetValue<string>("Header");
            }
            set
            {
                SetValue("Header", value);
            }
        }
        /// <summary>
        /// スクリプトの内容
        /// </summary>
        /// <value>スクリプトの内容</value>
        public string Content
        {
            get
            {
                return GetValue<string>("Content");
            }
            set
            {
                SetValue("Content", value);
            }
        }
        /// <summary>
        /// スクリプトのフッタ
        /// </summary>
        /// <value>スクリプトのフッタ</value>
        public string Footer
        {
            get
            {
                return GetValue<string>("Footer");
            }
            set
            {
                SetValue("Footer", value);
            }
        }
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public ScriptData()
        {
            // Content must not be null, since ReplaceFormat reads its Length, so all three text
            // parts start empty; FileName is left unset here, and OutputWindow assigns one when it
            // adds a script.
            Header = "";
            Content = "";
            Footer = "";
        }
        /// <summary>
        /// 文字列化
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            // Returns FileName as the display text, which is null on an instance whose FileName
            // was never assigned.
            return FileName;
        }
    }
}
