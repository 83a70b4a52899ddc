/*
 * Shows one card block as a list cell: three labels from the XAML page display FirstValue, Data
 * and ASCIIContent, while KeyBlock, BlockAllData and BlockNum are only stored as bindable values.
 * All six are bindable properties with two-way default binding. The labels are filled by copying
 * the current property values whenever the binding context changes, so later changes to the
 * properties are not copied to the labels by this code. The constructor builds the XAML first and
 * then sets label font sizes per platform.
 */
namespace BlueTooth1.Controls
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MifareBlockCell : ViewCell
    {

        /// <summary>
        /// propertyName must stay equal to the wrapper's name "FirstValue" so that bindings by name
        /// reach this store.
        /// </summary>
        public static readonly BindableProperty FirstValueProperty = BindableProperty.Create(
      propertyName: "FirstValue",
      returnType: typeof(string),
      declaringType: typeof(MifareBlockCell),
      defaultValue: default(string),
      defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty DataProperty = BindableProperty.Create(
      propertyName: "Data",
      returnType: typeof(string),
      declaringType: typeof(MifareBlockCell),
      defaultValue: default(string),
      defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ASCIIContentProperty = BindableProperty.Create(
      propertyName: "ASCIIContent",
      returnType: typeof(string),
      declaringType: typeof(MifareBlockCell),
      defaultValue: default(string),
      defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// The default is the bool false rather than null because returnType is a value type.
        /// </summary>
        public static readonly BindableProperty KeyBlockProperty = BindableProperty.Create(
          propertyName: "KeyBlock",
          returnType: typeof(bool),
          declaringType: typeof(MifareBlockCell),
          defaultValue: false,
          defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty BlockAllDataProperty = BindableProperty.Create(
          propertyName: "BlockAllData",
          returnType: typeof(string),
          declaringType: typeof(MifareBlockCell),
          defaultValue: default(string),
          defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// The (byte) cast matters: a plain 0 is an int, which does not match returnType byte and
        /// would make BindableProperty.Create reject the default.
        /// </summary>
        public static readonly BindableProperty BlockNumProperty = BindableProperty.Create(
         propertyName: "BlockNum",
         returnType: typeof(byte),
         declaringType: typeof(MifareBlockCell),
         defaultValue: (byte)0,
         defaultBindingMode: BindingMode.TwoWay);

        public MifareBlockCell()
        {
            // Creates FirstLabel, dataLabel and ASCIILabel from the XAML; they are null until this
            // runs, so the font code below must follow it.
            InitializeComponent();

            // iOS and Android get the same sizes, Medium for the first two labels and Small for
            // the ASCII one; any other platform keeps the sizes set in XAML.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    FirstLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    dataLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    ASCIILabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    break;

                case Device.Android:
                    FirstLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    dataLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    ASCIILabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    break;
                default:
                    break;

            }
          
           
        }

        /// <summary>
        /// 排序
        /// </summary>
        public string FirstValue
        {
            set { SetValue(FirstValueProperty, value); }
            get { return (string)GetValue(FirstValueProperty); }
        }

        /// <summary>
        /// 資料內容-bit0~bit3
        /// </summary>
        public string Data
        {
            set { SetValue(DataProperty, value); }
            get { return (string)GetValue(DataProperty); }
        }

        /// <summary>
        /// 資料ASCII內容
        /// </summary>
        public string ASCIIContent
        {
            set { SetValue(ASCIIContentProperty, value); }
            get { return (string)GetValue(ASCIIContentProperty); }
        }

        /// <summary>
        /// 是否為金鑰Block
        /// </summary>
        public bool KeyBlock
        {
            set { SetValue(KeyBlockProperty, value); }
            get { return (bool)GetValue(KeyBlockProperty); }
        }

        /// <summary>
        /// 此Block的全部資料內容
        /// </summary>
        public string BlockAllData
        {
            set { SetValue(BlockAllDataProperty, value); }
            get { return (string)GetValue(BlockAllDataProperty); }
        }

        /// <summary>
        /// Block索引
        /// </summary>
        public byte BlockNum
        {
            set { SetValue(BlockNumProperty, value); }
            // The unboxing cast needs a boxed byte, which the (byte)0 default and the typed setter
            // keep.
            get { return (byte)GetValue(BlockNumProperty); }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Labels take the property values as they stand at this moment; when the context
            // becomes null the labels keep their old text.
            if (BindingContext != null)
            {
                FirstLabel.Text = FirstValue;
                dataLabel.Text = Data;
                ASCIILabel.Text = ASCIIContent;
            }
        }

    }
}
