/*
 * Stores the name, size, position and four image file paths for one button, in a form that
 * XmlSerializer can read and write. The four Image properties are left out of the XML, so only the
 * paths are saved. After deserialization the images stay null until code outside this class
 * assigns them.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace GarraNia
{
    public class BtnConfig
    {
        private string btnName;
        private int width;
        private int height;
        private int locX;
        private int locY;
        private string upImageOnFile;
        private string dnImageOnFile;
        private string upImageOffFile;
        private string dnImageOffFile;
        private Image upImageOn;
        private Image upImageOff;
        private Image dnImageOn;
        private Image dnImageOff;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances, and the name
        /// defaults to "Blank" until the XML overwrites it.
        /// </summary>
        public BtnConfig()
        {
            BtnName = "Blank";
        }
        public BtnConfig(string Name)
        {
            BtnName = Name;
        }
        #region Properties
        public string BtnName
        {
            get { return btnName; }
            set { btnName = value; }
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
            get { return locX; }
            set { locX = value; }
        }
        public int LocY
        {
            get { return locY; }
            set { locY = value; }
        }
        /// <summary>
        /// The Up/Dn and On/Off prefixes combine into four slots. Each path here has a matching
        /// Image property with the same prefix.
        /// </summary>
        public string UpImageOnFile
        {
            get { return upImageOnFile; }
            set { upImageOnFile = value; }
        }
        public string DnImageOnFile
        {
            get { return dnImageOnFile; }
            set { dnImageOnFile = value; }
        }
        public string UpImageOffFile
        {
            get { return upImageOffFile; }
            set { upImageOffFile = value; }
        }
        public string DnImageOffFile
        {
            get { return dnImageOffFile; }
            set { dnImageOffFile = value; }
        }

        /// <summary>
        /// XmlSerializer cannot write or rebuild an abstract Image, so each Image property is
        /// ignored and only the path strings persist.
        /// </summary>
        [XmlIgnore]
        public Image UpImageOn
        {
            get { return upImageOn; }
            set { upImageOn = value; }
        }
        [XmlIgnore]
        public Image UpImageOff
        {
            get { return upImageOff; }
            set { upImageOff = value; }
        }
        [XmlIgnore]
        public Image DnImageOn
        {
            get { return dnImageOn; }
            set { dnImageOn = value; }
        }
        [XmlIgnore]
        public Image DnImageOff
        {
            get { return dnImageOff; }
            set { dnImageOff = value; }
        }
        #endregion
    }
}
