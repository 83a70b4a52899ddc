/*
 * Shows one data block as a list cell. Bindable properties hold a sequence number, a lock flag,
 * four byte strings and an ASCII text, and a new binding context copies those values into the
 * cell's labels. The properties bind two-way by default and have no change callbacks. A label
 * therefore changes only when the binding context is set again, not when a property changes on its
 * own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using BlueTooth1.Utility;

namespace BlueTooth1.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BlockCell : ViewCell
    {
        /// <summary>
        /// The default -1 means the cell has no sequence number yet; OnBindingContextChanged would
        /// show it as "[FFFFFFFF]", because a negative int prints all eight hex digits.
        /// </summary>
        public static readonly BindableProperty SeqProperty =
            BindableProperty.Create(nameof(Seq), typeof(int), typeof(BlockCell), -1, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty LockProperty =
            BindableProperty.Create(nameof(Lock), typeof(bool), typeof(BlockCell), false, BindingMode.TwoWay, null, null);
        /// <summary>
        /// The four byte strings reach their labels as given, with no parsing or formatting; a null
        /// value leaves that label empty.
        /// </summary>
        public static readonly BindableProperty Byte_1Property =
            BindableProperty.Create(nameof(Byte_1), typeof(string), typeof(BlockCell), null, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty Byte_2Property =
            BindableProperty.Create(nameof(Byte_2), typeof(string), typeof(BlockCell), null, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty Byte_3Property =
            BindableProperty.Create(nameof(Byte_3), typeof(string), typeof(BlockCell), null, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty Byte_4Property =
            BindableProperty.Create(nameof(Byte_4), typeof(string), typeof(BlockCell), null, BindingMode.TwoWay, null, null);
        /// <summary>
        /// ASCIIContent is shown as given, like the byte strings.
        /// </summary>
        public static readonly BindableProperty ASCIIContentProperty =
            BindableProperty.Create(nameof(ASCIIContent), typeof(string), typeof(BlockCell), null, BindingMode.TwoWay, null, null);

        public BlockCell()
        {
            InitializeComponent();
        }

        public int Seq
        {
            get { return (int)GetValue(SeqProperty); }
            set { SetValue(SeqProperty, value); }
        }

        public bool Lock
        {
            get { return (bool)GetValue(LockProperty); }
            set { SetValue(LockProperty, value); }
        }

        public string Byte_1
        {
            get { return (string)GetValue(Byte_1Property); }
            set { SetValue(Byte_1Property, value); }
        }

        public string Byte_2
        {
            get { return (string)GetValue(Byte_2Property); }
            set { SetValue(Byte_2Property, value); }
        }

        public string Byte_3
        {
            get { return (string)GetValue(Byte_3Property); }
            set { SetValue(Byte_3Property, value); }
        }

        public string Byte_4
        {
            get { return (string)GetValue(Byte_4Property); }
            set { SetValue(Byte_4Property, value); }
        }
        public string ASCIIContent
        {
            get { return (string)GetValue(ASCIIContentProperty); }
            set { SetValue(ASCIIContentProperty, value); }
        }

        /// <summary>
        /// The base call runs first so the inherited binding context handling finishes before the
        /// labels are filled. A null context skips the update, and the labels keep their previous
        /// text.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (this.BindingContext != null)
            {
                // Seq is shown as uppercase hex of at least two digits, in brackets: 10 becomes
                // "[0A]", 300 becomes "[12C]".
                SeqLabel.Text = "[" + Seq.ToString("X2") + "]";
                // A set lock shows "*", a clear one shows ".".
                if (Lock)
                {
                    LockLabel.Text = "*";
                }
                else
                {
                    LockLabel.Text = ".";
                }
                Byte_1Label.Text = Byte_1;
                Byte_2Label.Text = Byte_2;
                Byte_3Label.Text = Byte_3;
                Byte_4Label.Text = Byte_4;
                ASCIIContentLabel.Text = ASCIIContent;
            }
        }
    }
}
