/*
 * Holds one named set of settings: a name, an icon file, a program name and three integer timing
 * values, each kept in a private field behind a plain get/set property with no checks.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Windows.Forms.VisualStyles;

namespace GarraNia
{
    public class config
    {
        /// <summary>
        /// Without a name argument, the name becomes "Blank". The other strings stay null and the
        /// integers stay 0 until they are set.
        /// </summary>
        public config()
        {
            this.ConfgName = "Blank";
        }

        /// <summary>
        /// The name is stored exactly as passed, including null or empty.
        /// </summary>
        public config(string Name)
        {
            this.ConfgName = Name;
        }

        private string _CfgName;

        public string ConfgName
        {
            get { return _CfgName; }
            set { _CfgName = value; }
        }

        string _IconFile;

        public string IconFile
        {
            get { return _IconFile; }
            set { _IconFile = value; }
        }


        string _ProgramName;

        public string ProgramName
        {
            get { return _ProgramName; }
            set { _ProgramName = value; }
        }

        int _PostMasOffMsec;

        /// <summary>
        /// The setters here and below accept any int, including negative values.
        /// </summary>
        public int PostMasOffMsec
        {
            get { return _PostMasOffMsec; }
            set { _PostMasOffMsec = value; }
        }

        int _PostMasOnMsec;

        public int PostMasOnMsec
        {
            get { return _PostMasOnMsec; }
            set { _PostMasOnMsec = value; }
        }

        int _PostMasFlashSecs;

        public int PostMasFlashSecs
        {
            get { return _PostMasFlashSecs; }
            set { _PostMasFlashSecs = value; }
        }
    }
}
