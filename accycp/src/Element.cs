using System.Windows.Forms;

namespace accycp
{
    /// <summary>
    /// One configuration item; value and defaultValue are arrays so TextBox items can hold several
    /// numbers, while other items use only value[0].
    /// </summary>
    public class Element
    {
        public string tag;                          // tag name in cp.xml file
        public string type;                         // type of the UI form is: TextBox / ComboBox / NumericUpDown
        /// <summary>
        /// Size in bits: the unpack code divides it by 8 to get bytes per number and only fills
        /// five-byte records into items of size 32.
        /// </summary>
        public ushort size;                         // size of data type
        public ushort sizeArrLength;                // user define array length
        public byte q_format;                       // Q format specification

        public ushort product;                      // product ID
        public string label;                        // name of form
        public string[] items;                      // content in ComboBox list
        public decimal[] itemValues;                // value of each content in ComboBox
        public decimal minimum;                     // minimum value
        public decimal maximum;                     // maximum value
        public decimal step;                        // step value (only valid for NumericUpDown)

        public string datatype;                     // data type
        public string component;                    // type of subcomponent
        /// <summary>
        /// Position of the item within its product; the unpack code uses it as the record id and as
        /// an array index, so it must be unique per product.
        /// </summary>
        public ushort index;                        // index of element
        public decimal[] value;                     // current value
        public decimal[] defaultValue;              // default value
        /// <summary>
        /// When set, packCodeplugData writes this item into its output.
        /// </summary>
        public bool edit;                           // is this element changed value?
        public bool show;                           // show element or not
        public string description;                  // description of element
        public string note;                         // special note (currently, for TextBox and CheckedListBox)
        public object controlLbl;                   // label control
        public object control;                      // value control
        public string[] dialog;                     // global: for multi TextBox, specfied file path; for CheckedListBox, specified dilog title
    }
}
