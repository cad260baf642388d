/*
 * A path picker: the button opens a Windows Forms file dialog or, when IsDirectorySelect is set, a
 * folder dialog. The chosen path goes into the FilePath dependency property. The property's change
 * callback copies the value into the textbox, and typing in the textbox writes the value back.
 * FileLoaded is raised after each path change that comes from the dialog or from the textbox, so a
 * path set through a binding also raises it once it reaches the textbox.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MileZo
{
    //ÎÄ¼þÐ¡¿ÉÊÓ»¯¿Ø¼þ<freecontrollib>
    //ÉÏÑÔ°´Å¥¿Éµ¥»÷Ñ¡ÔñÎÄ¼þ
    //ÏÂÑÔÎÄ±¾¿òÏÔÊ¾ÎÄ¼þÃû£¬¿ÉÓÃKeyboardÊäÈë£¨Ã»ÓÐµÀÂÛÓÐÐ§ĞÔ£©
    public partial class FileTextBox : UserControl, INotifyPropertyChanged
    {
        #region Property ÊÂ¼þ¼°Í¨Öª
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #region FileLoaded
        /// <summary>
        /// The event carries no data; handlers read FilePath to get the new value.
        /// </summary>
        public event EventHandler FileLoaded;
        #endregion
        #endregion

        #region File Path
        //ÎÄ¼þÂ·¾¶
        public string FilePath
        {
            get
            {
                // The "as" cast makes the getter return null rather than throw if the value is not
                // a string.
                return GetValue(FilePathProperty) as string;
            }
            set
            {
                SetValue(FilePathProperty, value);
                // PropertyChanged fires only when code assigns through this setter. Bindings and
                // SetCurrentValue bypass it.
                OnPropertyChanged("FilePath");
            }
        }
        /// <summary>
        /// The default is an empty string, and the property binds two-way by default so edits flow
        /// back to the bound source.
        /// </summary>
        public static readonly DependencyProperty FilePathProperty =
            DependencyProperty.Register("FilePath", typeof(string), typeof(FileTextBox),
            new FrameworkPropertyMetadata("", OnFilePathPropertyChanged) { BindsTwoWayByDefault = true }
        );
        private static void OnFilePathPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FileTextBox filebox = d as FileTextBox;
            // Setting the textbox text raises textBox_TextChanged only when the text actually
            // differs, which then raises FileLoaded.
            filebox.textBox.Text = e.NewValue as string;
        }
        #endregion
        //Ñ¡ÔñÄ¿Â¼×÷Îª¼à¿ØÄ¿±ê
        public bool IsDirectorySelect { get; set; }

        //ÊÇ·ñ¿ÉÊÖ¶¯¸ÄÄÚÈÝ£¨Í¨³£²»ÔÊĞí£©
        public bool IsTextboxReadOnly
        {
            get
            {
                // The read-only flag is stored on the inner textbox, so this property only works
                // after InitializeComponent has run.
                return textBox.IsReadOnly;
            }
            set
            {
                textBox.IsReadOnly = value;
            }
        }

        public FileTextBox()
        {
            InitializeComponent();
            IsDirectorySelect = false;
        }

        //°´Å¥¼ÓÔØÎÄ¼ş
        private void button_Click(object sender, RoutedEventArgs e)
        {
            //ÎÊÑ¡Ôñ·½·¨
            if (!IsDirectorySelect)
            {
                // A cancelled dialog leaves FilePath unchanged and raises nothing.
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SetDialogPath(dlg.FileName);
                }
            }
            else
            {
                System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SetDialogPath(dlg.SelectedPath);
                }
            }
        }

        private void SetDialogPath(string path)
        {
            // SetCurrentValue keeps any existing binding on FilePath. A new path reaches the
            // textbox, whose TextChanged raises FileLoaded, so it is raised here only for the
            // same path.
            string old_path = FilePath;
            this.SetCurrentValue(FilePathProperty, path);
            if (FileLoaded != null && old_path == FilePath)
            {
                FileLoaded(this, EventArgs.Empty);
            }
        }

        //ÊÖ¶¯ÎÄ±¾²Ù×÷ÆäÓÐÐ§ĞÔ
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning the value the property already holds does not rerun the change callback.
            // This stops the loop with OnFilePathPropertyChanged after one round.
            this.SetCurrentValue(FilePathProperty, textBox.Text);
            if (FileLoaded != null)
            {
                FileLoaded(this, EventArgs.Empty);
            }
        }
    }
}
