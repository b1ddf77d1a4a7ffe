// Example: builds a console window from a saved layout file with the GarraNia settings classes.
// Usage: mono GarraNiaExample.exe <layout.xml>
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using GarraNia;

namespace GarraNiaExample
{
    // One saved layout: the settings set and the layouts of the window's controls.
    public class Layout
    {
        public config Config = new config();
        public List<BtnConfig> Buttons = new List<BtnConfig>();
        public List<GrpConfig> Groups = new List<GrpConfig>();
        public List<PicConfig> Pictures = new List<PicConfig>();
        public List<TxtConfig> TextBoxes = new List<TxtConfig>();
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono GarraNiaExample.exe <layout.xml>");
                return 1;
            }
            Layout layout;
            using (StreamReader reader = new StreamReader(args[0]))
                layout = (Layout)new XmlSerializer(typeof(Layout)).Deserialize(reader);
            string folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));

            Form form = new Form { Text = layout.Config.ProgramName };
            // A round button is painted once before the window shows: Mono clips a control's drawing
            // to its Region only from the paint after the one that set it. Its colour shows the shape.
            foreach (BtnConfig button in layout.Buttons)
            {
                RoundButton round = new RoundButton { Text = button.BtnName, Location = new Point(button.LocX, button.LocY), Size = new Size(button.Width, button.Height), BackColor = Color.SteelBlue, ForeColor = Color.White };
                round.DrawToBitmap(new Bitmap(round.Width, round.Height), new Rectangle(Point.Empty, round.Size));
                form.Controls.Add(round);
            }
            foreach (PicConfig picture in layout.Pictures)
            {
                PictureBox box = new PictureBox { Location = new Point(picture.LocX, picture.LocY), Size = new Size(picture.Width, picture.Height), SizeMode = PictureBoxSizeMode.StretchImage };
                string file = picture.State0ImageFile == null ? null : Path.Combine(folder, picture.State0ImageFile);
                if (File.Exists(file))
                    box.Image = Image.FromFile(file);
                form.Controls.Add(box);
            }
            foreach (TxtConfig text in layout.TextBoxes)
                form.Controls.Add(new TextBox
                {
                    Text = text.TxtBoxName,
                    Multiline = true,
                    Location = new Point(text.LocX, text.LocY),
                    Size = new Size(text.Width, text.Height),
                    BackColor = Color.FromArgb(text.BackColorA, text.BackColorR, text.BackColorG, text.BackColorB),
                    ForeColor = Color.FromArgb(text.ForeColorA, text.ForeColorR, text.ForeColorG, text.ForeColorB),
                    Font = new Font(text.FontName, float.Parse(text.FontSize, CultureInfo.InvariantCulture), text.Style),
                });

            // Group boxes come last, so they stand behind the controls placed on them.
            foreach (GrpConfig group in layout.Groups)
                form.Controls.Add(new GroupBox
                {
                    Text = group.GrpBorderText,
                    Location = new Point(group.BoxLocX, group.BoxLocY),
                    Size = new Size(group.BoxWidth, group.BoxHeight),
                    BackColor = Color.FromArgb(group.BoxBackColorA, group.BoxBackColorR, group.BoxBackColorG, group.BoxBackColorB),
                    ForeColor = Color.FromArgb(group.BoxForeColorA, group.BoxForeColorR, group.BoxForeColorG, group.BoxForeColorB),
                    Font = new Font(group.BoxFontName, float.Parse(group.BoxFontSize, CultureInfo.InvariantCulture), group.BoxStyle),
                });

            // The window fits the controls, with a margin.
            Size size = new Size(0, 0);
            foreach (Control control in form.Controls)
                size = new Size(Math.Max(size.Width, control.Right + 12), Math.Max(size.Height, control.Bottom + 12));
            form.ClientSize = size;
            Application.Run(form);
            return 0;
        }
    }
}
