/*
 * Holds the layout and styling settings for group boxes, picture boxes and text boxes as plain
 * property bags, and adds a button that paints itself as an ellipse. The config classes do no
 * validation or drawing of their own. Each stores a name, a size and a location, and the box types
 * also store colours split into separate alpha, red, green and blue integers plus a font name,
 * size and style. PicConfig pairs eight image file paths, which take part in XML serialization,
 * with eight in-memory Image slots marked XmlIgnore, so only the paths are persisted. A two-value
 * SearchDirection enum sits outside the namespace.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Timers;
using System.Xml.Serialization;
using SharpAESCrypt;

namespace GarraNia
{
    /// <summary>
    /// Describes one group box: its name, border text, bounds, background and foreground colours,
    /// font, and a second, independent colour set for its text, so BoxForeColor and TxtForeColor
    /// each keep their own four channels.
    /// </summary>
    public class GrpConfig
    {
        //Private class members
        #region Private Class Members
            private string grpname;
            /// <summary>
            /// Neither constructor assigns this, so it stays null until set.
            /// </summary>
            private string grpbordertxt;
            /// <summary>
            /// Size and location default to 0 until set; nothing here rejects negative values.
            /// </summary>
            private int width;
            private int height;
            private int locx;
            private int locy;
            /// <summary>
            /// Background colour is split into alpha, red, green and blue channels; nothing here
            /// limits them to 0 to 255, so a value such as 300 is stored as given.
            /// </summary>
            private int backcolorA;
            private int backcolorR;
            private int backcolorG;
            private int backcolorB;
            private string fontname;
            /// <summary>
            /// Font size is kept as a string, so nothing here checks that it parses as a number.
            /// </summary>
            private string fontsize;
            /// <summary>
            /// FontStyle is a flags enum, so one value can combine styles such as Bold with Italic;
            /// left unset it is Regular.
            /// </summary>
            private FontStyle style;
            private int forecolorA;
            private int forecolorR;
            private int forecolorG;
            private int forecolorB;
            /// <summary>
            /// Text colour channels, kept apart from the foreground channels above.
            /// </summary>
            private int txtForecolorA;
            private int txtForecolorR;
            private int txtForecolorG;
            private int txtForecolorB;
        #endregion

        //Constructors
        public GrpConfig()
        {
            // XmlSerializer needs a public parameterless constructor; this one sets the name to
            // the placeholder Blank and leaves every other field at its default of 0, null or
            // Regular.
            grpname = "Blank";
        }
        /// <summary>
        /// The name is stored as given, including null or empty, with no check.
        /// </summary>
        public GrpConfig(string Name)
        {
            grpname = Name;
        }

        //Accessors and Mutators
        #region Accessors and Mutators
            public string GrpName
            {
                get { return grpname; }
                set { grpname = value; }
            }
            public string GrpBorderText
            {
                get { return grpbordertxt; }
                set { grpbordertxt = value; }
            }
            public int BoxWidth
            {
                get { return width; }
                set { width = value; }
            }
            public int BoxHeight
            {
                get { return height; }
                set { height = value; }
            }
            public int BoxLocX
            {
                get { return locx; }
                set { locx = value; }
            }
            public int BoxLocY
            {
                get { return locy; }
                set { locy = value; }
            }
            public int BoxBackColorA
            {
                get { return backcolorA; }
                set { backcolorA = value; }
            }
            public int BoxBackColorR
            {
                get { return backcolorR; }
                set { backcolorR = value; }
            }
            public int BoxBackColorG
            {
                get { return backcolorG; }
                set { backcolorG = value; }
            }
            public int BoxBackColorB
            {
                get { return backcolorB; }
                set { backcolorB = value; }
            }
            public string BoxFontName
            {
                get { return fontname; }
                set { fontname = value; }
            }
            public string BoxFontSize
            {
                get { return fontsize; }
                set { fontsize = value; }
            }
            public FontStyle BoxStyle
            {
                get { return style; }
                set { style = value; }
            }
            public int BoxForeColorA
            {
                get { return forecolorA; }
                set { forecolorA = value; }
            }
            public int BoxForeColorR
            {
                get { return forecolorR; }
                set { forecolorR = value; }
            }
            public int BoxForeColorG
            {
                get { return forecolorG; }
                set { forecolorG = value; }
            }
            public int BoxForeColorB
            {
                get { return forecolorB; }
                set { forecolorB = value; }
            }
            /// <summary>
            /// These four mirror the BoxForeColor properties but read and write the separate text
            /// colour fields.
            /// </summary>
            public int TxtForeColorA
            {
                get { return txtForecolorA; }
                set { txtForecolorA = value; }
            }
            public int TxtForeColorR
            {
                get { return txtForecolorR; }
                set { txtForecolorR = value; }
            }
            public int TxtForeColorG
            {
                get { return txtForecolorG; }
                set { txtForecolorG = value; }
            }
            public int TxtForeColorB
            {
                get { return txtForecolorB; }
                set { txtForecolorB = value; }
            }
        #endregion
    }

    /// <summary>
    /// Describes one picture box that can show up to eight states numbered 0 to 7; state n uses the
    /// matching StatenImageFile path and StatenImage slot, for example state 3 uses State3ImageFile
    /// and State3Image.
    /// </summary>
    public class PicConfig
    {
        //Class Level Variables
        #region Class Level Variables
            private string picname;
            private int width;
            private int height;
            private int locx;
            private int locy;
            /// <summary>
            /// Paths are plain strings; nothing here checks that a file exists or loads it into the
            /// matching Image field.
            /// </summary>
            private string state0image;
            private string state1image;
            private string state2image;
            private string state3image;
            private string state4image;
            private string state5image;
            private string state6image;
            private string state7image;
            /// <summary>
            /// These are never filled from the paths in this class, so a caller has to set them;
            /// after deserialization all eight are null.
            /// </summary>
            private Image state0picture;
            private Image state1picture;
            private Image state2picture;
            private Image state3picture;
            private Image state4picture;
            private Image state5picture;
            private Image state6picture;
            private Image state7picture;
        #endregion
        /// <summary>
        /// Parameterless constructor for XmlSerializer; the name becomes Blank and all paths and
        /// images stay null.
        /// </summary>
        public PicConfig()
        {
            picname = "Blank";
        }
        public PicConfig(string Name)
        {
            picname = Name;
        }

        //Accessors and mutators
        #region Accessors and mutators

            public string PicName
            {
                get { return picname; }
                set { picname = value; }
            }
            public int Width
            {
                get { return width; }
                set { width = value; }
            }
            public int Height
            {
                get { return height; }
                set { height = value; }
            }
            public int LocX
            {
                get { return locx; }
                set { locx = value; }
            }
            public int LocY
            {
                get { return locy; }
                set { locy = value; }
            }
            /// <summary>
            /// File-path properties are the persisted half of each state; the XmlIgnore properties
            /// below are the in-memory half.
            /// </summary>
            public string State0ImageFile
            {
                get { return state0image; }
                set { state0image = value; }
            }
            public string State1ImageFile
            {
                get { return state1image; }
                set { state1image = value; }
            }
            public string State2ImageFile
            {
                get { return state2image; }
                set { state2image = value; }
            }
            public string State3ImageFile
            {
                get { return state3image; }
                set { state3image = value; }
            }
            public string State4ImageFile
            {
                get { return state4image; }
                set { state4image = value; }
            }
            public string State5ImageFile
            {
                get { return state5image; }
                set { state5image = value; }
            }
            public string State6ImageFile
            {
                get { return state6image; }
                set { state6image = value; }
            }
            public string State7ImageFile
            {
                get { return state7image; }
                set { state7image = value; }
            }
            /// <summary>
            /// XmlIgnore leaves the Image out of XML output and input, so after a save and load
            /// round trip this is null and only State0ImageFile is restored.
            /// </summary>
            [XmlIgnore]
            public Image State0Image
            {
                get { return state0picture; }
                set { state0picture = value; }
            }
            [XmlIgnore] 
            public Image State1Image
            {
                get { return state1picture; }
                set { state1picture = value; }
            }
            [XmlIgnore]
            public Image State2Image
            {
                get { return state2picture; }
                set { state2picture = value; }
            }
            [XmlIgnore]
            public Image State3Image
            {
                get { return state3picture; }
                set { state3picture = value; }
            }
            [XmlIgnore]
            public Image State4Image
            {
                get { return state4picture; }
                set { state4picture = value; }
            }
            [XmlIgnore]
            public Image State5Image
            {
                get { return state5picture; }
                set { state5picture = value; }
            }
            [XmlIgnore]
            public Image State6Image
            {
                get { return state6picture; }
                set { state6picture = value; }
            }
            [XmlIgnore]
            public Image State7Image
            {
                get { return state7picture; }
                set { state7picture = value; }
            }
        #endregion
    }

    /// <summary>
    /// A Button whose visible and clickable area is cut to the ellipse that fills its client
    /// rectangle.
    /// </summary>
    public class RoundButton : Button
    {
        /// <summary>
        /// The region is rebuilt on every paint, so it follows size changes: a button 120 wide and
        /// 60 tall becomes an ellipse 120 by 60, with the corners cut off.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The ellipse is built from ClientSize, not Size, so it fits the client area rather
            // than the outer bounds.
            System.Drawing.Drawing2D.GraphicsPath buttonPath = new System.Drawing.Drawing2D.GraphicsPath();

            // Round button code
            buttonPath.AddEllipse(0, 0, ClientSize.Width, ClientSize.Height);

            // The previous region is held so it can be disposed only after the new one is
            // assigned; disposing it first would leave the control pointing at a disposed region.
            Region oldRegion = this.Region;
            this.Region = new Region(buttonPath);
            // On the first paint Region is null, and the null-conditional call skips disposal
            // then.
            oldRegion?.Dispose();
            // The path is only needed to build the region, so it is released on each paint rather
            // than kept.
            buttonPath.Dispose();

            // Call the OnPaint method of the base class.
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Describes one text box with the same size, location, colour and font fields as GrpConfig,
    /// but without border text or a separate text colour; its property names drop the Box prefix.
    /// </summary>
    public class TxtConfig
    {
        //Class Level Variables
        #region Class Level Variables
            private string txtboxname;
            private int width;
            private int height;
            private int locx;
            private int locy;
            private int backcolorA;
            private int backcolorR;
            private int backcolorG;
            private int backcolorB;
            private string fontname;
            /// <summary>
            /// Font size is a string here too, so nothing checks that it is numeric.
            /// </summary>
            private string fontsize;
            /// <summary>
            /// Defaults to FontStyle.Regular when never set.
            /// </summary>
            private FontStyle style;
            private int forecolorA;
            private int forecolorR;
            private int forecolorG;
            private int forecolorB;
        #endregion

        
        /// <summary>
        /// Parameterless constructor for XmlSerializer; the name becomes Blank and all other fields
        /// keep their defaults.
        /// </summary>
        public TxtConfig()
        {
            txtboxname = "Blank";
        }
        /// <summary>
        /// The given name is stored without any check for null or empty.
        /// </summary>
        public TxtConfig(string Name)
        {
            txtboxname = Name;
        }

        //Accessors and mutators
        #region Accessors and mutators

            public string TxtBoxName
            {
                get { return txtboxname; }
                set { txtboxname = value; }
            }
            public int Width
            {
                get { return width; }
                set { width = value; }
            }
            public int Height
            {
                get { return height; }
                set { height = value; }
            }
            public int LocX
            {
                get { return locx; }
                set { locx = value; }
            }
            public int LocY
            {
                get { return locy; }
                set { locy = value; }
            }
            public int BackColorA
            {
                get { return backcolorA; }
                set { backcolorA = value; }
            }
            public int BackColorR
            {
                get { return backcolorR; }
                set { backcolorR = value; }
            }
            public int BackColorG
            {
                get { return backcolorG; }
                set { backcolorG = value; }
            }
            public int BackColorB
            {
                get { return backcolorB; }
                set { backcolorB = value; }
            }
            public string FontName
            {
                get { return fontname; }
                set { fontname = value; }
            }
            public string FontSize
            {
                get { return fontsize; }
                set { fontsize = value; }
            }
            public FontStyle Style
            {
                get { return style; }
                set { style = value; }
            }
            public int ForeColorA
            {
                get { return forecolorA; }
                set { forecolorA = value; }
            }
            public int ForeColorR
            {
                get { return forecolorR; }
                set { forecolorR = value; }
            }
            public int ForeColorG
            {
                get { return forecolorG; }
                set { forecolorG = value; }
            }
            public int ForeColorB
            {
                get { return forecolorB; }
                set { forecolorB = value; }
            }
        #endregion
    }
}

/// <summary>
/// This enum is declared outside the GarraNia namespace, so it belongs to the global namespace
/// and is referred to without a namespace qualifier.
/// </summary>
public enum SearchDirection
    {
        /// <summary>
        /// With no explicit values, Up is 0 and Down is 1, so default(SearchDirection) is Up.
        /// </summary>
        Up,
        Down
    }
