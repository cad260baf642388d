/*
 * A TextBox for editing a typed number held in the Num dependency property. Typing turns the
 * background light pink to mark an uncommitted edit. Pressing Enter or leaving the box commits it
 * through UpdateNum: the subclass's Parse converts the text, and a new value updates Num and
 * raises NumChanged. Text that cannot be parsed is replaced by the current Num. Concrete
 * subclasses parse int, float and double.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MileZo
{
    [DefaultEvent("NumChanged")]
    public abstract class NumBoxBase<T>:TextBox
    {
        #region Property ÊÂ¼þ¼°Í¨Öª
        #region 
		/// <summary>
		/// Raised only by UpdateNum, when a committed value differs from the previous one. Setting
		/// Num from code or a binding does not raise it.
		/// </summary>
		public event NumBoxChangedEventHandler NumChanged;
		public delegate void NumBoxChangedEventHandler(object sender,NumChangeEventArgs<T> e);
        #endregion
        #endregion

        /// <summary>
        /// Captures the first non-null Background it sees and keeps that brush for good.
        /// OnTextChanged reads it before setting pink, so the captured brush is the original
        /// background rather than pink.
        /// </summary>
        private Brush DefaultBrush
        {
            get
            {
                if (Background != null && _default_brush == null)
                {
                    _default_brush = Background;
                }
                return _default_brush;
            }
        }
        private Brush _default_brush;

        #region Num
        public T Num
        {
            get
            {
                return (T)GetValue(NumProperty);
            }
            set
            {
                SetValue(NumProperty, value);
            }
        }
        public static readonly DependencyProperty NumProperty =
            DependencyProperty.Register("Num",typeof(T),typeof(NumBoxBase<T>),
            new FrameworkPropertyMetadata(default(T), OnNumPropertyChanged) { BindsTwoWayByDefault = true }
        );
        /// <summary>
        /// Setting Text makes OnTextChanged turn the box pink, so the background is restored
        /// afterwards. A value pushed in from outside therefore never appears as an uncommitted
        /// edit.
        /// </summary>
        private static void OnNumPropertyChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
        {
            NumBoxBase<T> numbox = (NumBoxBase<T>)d;
            numbox.Text = e.NewValue.ToString();
            numbox.Background = numbox.DefaultBrush;
        }
        #endregion
        public NumBoxBase()
        {
            // Shows default(T) at the start, for example "0" for NumBox.
            Text = Num.ToString();
        }

        #region Action
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Return)
            {
                UpdateNum();
            }
        }
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            //·ÀÖ¹ÏÈÓÚ¹¹Ôìº¯Êýµ÷ÓÃ
            if (DefaultBrush != null)
                Background = Brushes.LightPink;
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Selecting all text on focus and on every mouse-up means a click cannot place the
            // caret, and new typing replaces the whole number.
            SelectAll();
        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            SelectAll();
        }
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            UpdateNum();
        }
        #endregion
        //×ª»»ÎªÄ³ÖÖÖµ
        protected abstract T Parse(string str);

        //³¢ÊÔ½âÎöÊý¾Ý²¢ÒýÆð½»»¥ÊÂ¼þ
        void UpdateNum()
        {
            // For example, with Num 5, the text "7" commits as 7 and raises NumChanged(5, 7). The
            // text "abc" throws inside Parse, and the catch resets the text to "5". The text "07"
            // while Num is 7 changes nothing, so "07" stays on screen.
            try
            {
                T temp = Parse(Text);
                T last = Num;
                if (!last.Equals(temp))
                {
                    // Text is set before Num so the display is normalised, for example "3.50"
                    // becomes "3.5". The change callback then writes the same text again.
                    Text = temp.ToString();
                    Num = temp;
                    if (NumChanged != null)
                    {
                        NumChanged(this, new NumChangeEventArgs<T>(last, temp));
                    }
                }
            }
            catch
            {
                // Catches every exception from Parse, including overflow. For example,
                // "99999999999" in a NumBox falls back to the current value.
                Text = Num.ToString();
            }
            // The background is reset on both success and failure, so the pink marker disappears
            // after every commit attempt.
            Background = DefaultBrush;
        }
    }

    public class NumBox : NumBoxBase<int>
    {
        //×ª»»ÎªÊýÖµ
        protected override int Parse(string str)
        {
            // int.Parse, float.Parse and double.Parse use the current culture, so the accepted
            // decimal and group separators depend on it.
            return int.Parse(str);
        }
    }

    public class NumFBox : NumBoxBase<float>
    {
        //×ª»»ÎªÊýÖµ
        protected override float Parse(string str)
        {
            return float.Parse(str);
        }
    }


    public class NumDBox : NumBoxBase<double>
    {
        //×ª»»ÎªÊýÖµ
        protected override double Parse(string str)
        {
            return double.Parse(str);
        }
    }
}
