/*
 * Checks that each saved-layout class keeps its values through an XmlSerializer write and read,
 * and that a RoundButton rebuilds its elliptical Region whenever it paints. Every layout test
 * builds an object with known values, passes it through RoundTrip and compares the read-back
 * object field by field. For classes that also carry Image properties, it searches the XML text to
 * show that only the image file paths are written. The last test paints the button into a bitmap
 * twice, changing its size in between.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using GarraNia;
using Xunit;

namespace GarraNia.Tests
{
    public class SettingsTests
    {
        // Writes the settings object with XmlSerializer, as the console saves it, and reads it back.
        private static T RoundTrip<T>(T saved, out string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, saved);
            // The XML text is handed back through the out parameter so a test can check what was
            // written, not only what reads back.
            xml = writer.ToString();
            return (T)serializer.Deserialize(new StringReader(xml));
        }

        [Fact]
        public void SettingsSetRoundTripsAndAnUnnamedSetIsBlank()
        {
            // The constructor's string becomes ConfgName, while the parameterless constructor that
            // XmlSerializer needs leaves it as Blank, as the last assertion shows.
            config saved = new config("Room 2") { IconFile = "xray.ico", ProgramName = "Console", PostMasOffMsec = 300, PostMasOnMsec = 700, PostMasFlashSecs = 5 };
            string xml;
            config loaded = RoundTrip(saved, out xml);

            Assert.Equal("Room 2", loaded.ConfgName);
            Assert.Equal("xray.ico", loaded.IconFile);
            Assert.Equal("Console", loaded.ProgramName);
            Assert.Equal(300, loaded.PostMasOffMsec);
            Assert.Equal(700, loaded.PostMasOnMsec);
            Assert.Equal(5, loaded.PostMasFlashSecs);
            Assert.Equal("Blank", new config().ConfgName);
        }

        [Fact]
        public void ButtonLayoutRoundTripsWithoutImages()
        {
            // UpImageOn gets a 4×4 bitmap only to show that an image held in memory is not
            // written: the XML has no UpImageOn element and the loaded image is null, so images
            // must be loaded again from the four file paths.
            BtnConfig saved = new BtnConfig("Prep") { Width = 80, Height = 60, LocX = 10, LocY = 20, UpImageOnFile = "upon.png", DnImageOnFile = "dnon.png", UpImageOffFile = "upoff.png", DnImageOffFile = "dnoff.png", UpImageOn = new Bitmap(4, 4) };
            string xml;
            BtnConfig loaded = RoundTrip(saved, out xml);

            Assert.Equal("Prep", loaded.BtnName);
            Assert.Equal(new[] { 80, 60, 10, 20 }, new[] { loaded.Width, loaded.Height, loaded.LocX, loaded.LocY });
            Assert.Equal(new[] { "upon.png", "dnon.png", "upoff.png", "dnoff.png" }, new[] { loaded.UpImageOnFile, loaded.DnImageOnFile, loaded.UpImageOffFile, loaded.DnImageOffFile });
            Assert.DoesNotContain("<UpImageOn>", xml);
            Assert.Null(loaded.UpImageOn);
        }

        [Fact]
        public void GroupBoxLayoutRoundTripsColoursFontAndStyleFlags()
        {
            // BoxStyle holds two flags at once, and XmlSerializer writes a flags enum as its
            // member names separated by a space, which the XML check expects. The font size is
            // kept as text, so 12.5 reads back as the string 12.5.
            GrpConfig saved = new GrpConfig("Technique") { GrpBorderText = "kVp", BoxWidth = 200, BoxHeight = 120, BoxLocX = 5, BoxLocY = 6, BoxBackColorA = 255, BoxBackColorR = 0, BoxBackColorG = 128, BoxBackColorB = 0, BoxForeColorA = 255, BoxForeColorR = 250, BoxForeColorG = 240, BoxForeColorB = 230, TxtForeColorA = 128, TxtForeColorR = 1, TxtForeColorG = 2, TxtForeColorB = 3, BoxFontName = "Arial", BoxFontSize = "12.5", BoxStyle = FontStyle.Bold | FontStyle.Italic };
            string xml;
            GrpConfig loaded = RoundTrip(saved, out xml);

            Assert.Contains("<BoxStyle>Bold Italic</BoxStyle>", xml);
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, loaded.BoxStyle);
            Assert.Equal("Technique", loaded.GrpName);
            Assert.Equal("kVp", loaded.GrpBorderText);
            Assert.Equal(new[] { 200, 120, 5, 6 }, new[] { loaded.BoxWidth, loaded.BoxHeight, loaded.BoxLocX, loaded.BoxLocY });
            // Each colour is stored as four separate A, R, G, B numbers, so the test rebuilds
            // Color values from them to compare all four channels in one assertion.
            Assert.Equal(Color.FromArgb(255, 0, 128, 0), Color.FromArgb(loaded.BoxBackColorA, loaded.BoxBackColorR, loaded.BoxBackColorG, loaded.BoxBackColorB));
            Assert.Equal(Color.FromArgb(255, 250, 240, 230), Color.FromArgb(loaded.BoxForeColorA, loaded.BoxForeColorR, loaded.BoxForeColorG, loaded.BoxForeColorB));
            Assert.Equal(Color.FromArgb(128, 1, 2, 3), Color.FromArgb(loaded.TxtForeColorA, loaded.TxtForeColorR, loaded.TxtForeColorG, loaded.TxtForeColorB));
            Assert.Equal("Arial", loaded.BoxFontName);
            Assert.Equal("12.5", loaded.BoxFontSize);
        }

        [Fact]
        public void StatusPictureLayoutRoundTripsTheEightPathsWithoutImages()
        {
            PicConfig saved = new PicConfig("Ready") { Width = 32, Height = 33, LocX = 34, LocY = 35, State0ImageFile = "s0.png", State1ImageFile = "s1.png", State2ImageFile = "s2.png", State3ImageFile = "s3.png", State4ImageFile = "s4.png", State5ImageFile = "s5.png", State6ImageFile = "s6.png", State7ImageFile = "s7.png", State0Image = new Bitmap(4, 4) };
            string xml;
            PicConfig loaded = RoundTrip(saved, out xml);

            Assert.Equal("Ready", loaded.PicName);
            Assert.Equal(new[] { 32, 33, 34, 35 }, new[] { loaded.Width, loaded.Height, loaded.LocX, loaded.LocY });
            Assert.Equal(new[] { "s0.png", "s1.png", "s2.png", "s3.png", "s4.png", "s5.png", "s6.png", "s7.png" },
                new[] { loaded.State0ImageFile, loaded.State1ImageFile, loaded.State2ImageFile, loaded.State3ImageFile, loaded.State4ImageFile, loaded.State5ImageFile, loaded.State6ImageFile, loaded.State7ImageFile });
            Assert.DoesNotContain("<State0Image>", xml);
            Assert.Null(loaded.State0Image);
        }

        [Fact]
        public void TextBoxLayoutRoundTripsColoursAndFont()
        {
            TxtConfig saved = new TxtConfig("mAs") { Width = 90, Height = 24, LocX = 7, LocY = 8, BackColorA = 255, BackColorR = 10, BackColorG = 20, BackColorB = 30, ForeColorA = 255, ForeColorR = 200, ForeColorG = 210, ForeColorB = 220, FontName = "Courier New", FontSize = "9", Style = FontStyle.Underline };
            string xml;
            TxtConfig loaded = RoundTrip(saved, out xml);

            Assert.Equal("mAs", loaded.TxtBoxName);
            Assert.Equal(new[] { 90, 24, 7, 8 }, new[] { loaded.Width, loaded.Height, loaded.LocX, loaded.LocY });
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), Color.FromArgb(loaded.BackColorA, loaded.BackColorR, loaded.BackColorG, loaded.BackColorB));
            Assert.Equal(Color.FromArgb(255, 200, 210, 220), Color.FromArgb(loaded.ForeColorA, loaded.ForeColorR, loaded.ForeColorG, loaded.ForeColorB));
            Assert.Equal("Courier New", loaded.FontName);
            Assert.Equal("9", loaded.FontSize);
            Assert.Equal(FontStyle.Underline, loaded.Style);
        }

        [Fact]
        public void RoundButtonRegionIsTheEllipseOfItsClientSizeAfterEachPaint()
        {
            using (RoundButton button = new RoundButton { Size = new Size(100, 40) })
            using (Bitmap bitmap = new Bitmap(100, 40))
            {
                // DrawToBitmap makes the button paint, and the Region is checked afterwards. At
                // 100×40 the ellipse is centred on (50, 20), which is inside, while the corner (2,
                // 2) gives (48/50)² + (18/20)² ≈ 1.73, outside.
                button.DrawToBitmap(bitmap, new Rectangle(0, 0, 100, 40));
                Assert.True(button.Region.IsVisible(50, 20));
                Assert.False(button.Region.IsVisible(2, 2));

                // The next paint must build the ellipse from the new 40×100 size, not from the
                // 40×40 rectangle drawn into. (20, 90) gives 0 + (40/50)² = 0.64, inside the new
                // ellipse but below the old one, and the corner (38, 2) is outside.
                button.Size = new Size(40, 100);
                button.DrawToBitmap(bitmap, new Rectangle(0, 0, 40, 40));
                Assert.True(button.Region.IsVisible(20, 90));
                Assert.False(button.Region.IsVisible(38, 2));
            }
        }
    }
}
