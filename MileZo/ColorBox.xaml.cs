/*
 * A colour swatch control whose Color dependency property holds colour text; each change repaints
 * the rectangle's fill. Once the first layout pass has run, the image element receives a
 * checkerboard sized to the control. Border brushes reflect two flags, selection and pointer
 * hover, and SetupBorder recomputes them whenever either flag changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MileZo
{
    //ÑÕÉ«ÕýÐÎÑùÊ½
    public partial class ColorBox : UserControl
    {
        #region Property ÊÂ¼þ¼°Í¨Öª
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised from the Color change callback so that listeners on PropertyChanged also see
        /// Color updates.
        /// </summary>
        internal void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #endregion

        #region Color
        public string Color
        {
            get
            {
                return (string)GetValue(ColorProperty);
            }
            set
            {
                SetValue(ColorProperty, value);
            }
        }
        /// <summary>
        /// The default is opaque white. The property binds two-way unless a binding says otherwise.
        /// </summary>
        public static DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(string), typeof(ColorBox),
            new FrameworkPropertyMetadata("#FFFFFFFF",OnPropertyChanged) { BindsTwoWayByDefault = true });
        static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorBox ctrl = d as ColorBox;
            ctrl.NotifyPropertyChanged("Color");
            // A null value is painted as fully transparent black. Any other text goes through
            // ColorConverter, which also accepts colour names and throws on text it cannot parse.
            string str = ((string)e.NewValue == null)?"#00000000" : (string)e.NewValue;
            Color c=(Color)ColorConverter.ConvertFromString(str);
            ctrl.rectangle.Fill = new SolidColorBrush(c);
        }
        #endregion

        public bool IsSelected
        {
            get { return _is_select; }
            // The setter redraws the borders at once but raises no change notification.
            set { _is_select = value;SetupBorder(); }
        }
        bool _is_over;
        bool _is_select;
        
        public ColorBox()
        {
            InitializeComponent();
            // The change callback does not run for the default value, so the constructor paints
            // the initial fill itself.
            Color c = (Color)ColorConverter.ConvertFromString(Color);
            rectangle.Fill = new SolidColorBrush(c);

            //ÑÓÊ±ÊÓÈ«²¿¼ÓÔØÍê
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This runs at Loaded priority because ActualWidth and ActualHeight are still
                    // 0 before layout. The checkerboard is built once here, with 11-pixel squares,
                    // and is not rebuilt if the control is later resized.
                    image.Source = Calc.GetAlphaBackImage((int)ActualWidth, (int)ActualHeight,11);
                }), DispatcherPriority.Loaded);
        }

        #region Setup Border
        enum BorderState { Default=0,Select=1,Over=2 }
        void SetupBorder()
        {
            // Selection takes precedence: a selected box shows red borders whether or not the
            // pointer is over it.
            if(_is_select)
            {
                if(_is_over)
                {
                    border1.BorderBrush = new SolidColorBrush(Colors.Red);
                    border2.BorderBrush = new SolidColorBrush(Colors.DarkRed);
                }
                else
                {
                    border1.BorderBrush = new SolidColorBrush(Colors.Red);
                    border2.BorderBrush = new SolidColorBrush(Colors.DarkRed);
                }
            }
            else
            {
                if(_is_over)
                {
                    border1.BorderBrush = new SolidColorBrush(Colors.Orange);
                    border2.BorderBrush = new SolidColorBrush(Colors.Chocolate);
                }
                else
                {
                    border1.BorderBrush = new SolidColorBrush(Colors.Silver);
                    border2.BorderBrush = new SolidColorBrush(Colors.Gray);
                }
            }
        }
        #endregion

        #region Mouse Action
        private void rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void rectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover is tracked only through the rectangle's enter and leave events.
            _is_over = true;
            SetupBorder();
        }

        private void rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            _is_over = false;
            SetupBorder();
        }
        #endregion
    }
}
