using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MMM8x8;
using Xunit;

namespace MMM8x8.Tests
{
    /// <summary>
    /// The picture, its copy and the configuration file, as the window uses them.
    /// </summary>
    public class LedMatrixDataTests
    {
        /// <summary>
        /// A picture with LEDs at (column, row) (0,0), (1,1), (1,4) (column 1 also holds row 4),
        /// (3,7) and (7,1).
        /// </summary>
        private static LedMatrix DrawPicture()
        {
            // LEDs are indexed column * 8 + row.
            LedMatrix matrix = new LedMatrix();
            matrix.Leds[0 * 8 + 0].LedToggle();
            matrix.Leds[1 * 8 + 1].LedToggle();
            // LedActive on (1,4) keeps column 1's LED at row 1, which LedToggle switched on.
            matrix.Leds[1 * 8 + 4].LedActive();
            matrix.Leds[3 * 8 + 7].LedToggle();
            matrix.Leds[7 * 8 + 1].LedActive();
            return matrix;
        }

        private static bool[] States(LedMatrix matrix)
        {
            return matrix.Leds.Select(led => led.IsActive).ToArray();
        }

        [Fact]
        public void StoredPictureGivesTheProtocolDisplayDataAndComesBack()
        {
            LedMatrix matrix = DrawPicture();
            LedMatrixData data = new LedMatrixData();
            data.TimeSeconds = 2;
            data.TimeDecimalPlaces = 5;
            data.SetLeds(matrix);

            // One byte per column, with row r as bit r. Column 1 holds rows 1 and 4: 0x02 | 0x10 =
            // 0x12. Column 3 row 7 gives 0x80. The last byte is the time in tenths: 2 * 10 + 5 =
            // 25.
            Assert.Equal(new byte[] { 0x01, 0x12, 0x00, 0x80, 0x00, 0x00, 0x00, 0x02, 25 }, data.GetDisplayData());
            // Building a LedMatrix from the data must give back every LED state.
            Assert.Equal(States(matrix), States(new LedMatrix(data)));
        }

        [Fact]
        public void CopyStaysWhenItsSourceIsEdited()
        {
            LedMatrixData source = new LedMatrixData();
            source.SetLeds(DrawPicture());
            // The copy must not share state with source; the edits below must leave it unchanged.
            LedMatrixData copy = new LedMatrixData(source);
            byte[] before = copy.GetDisplayData();

            source.SetLeds(new LedMatrix());
            source.TimeSeconds = 7;

            Assert.Equal(before, copy.GetDisplayData());
        }

        [Fact]
        public void CombineAddsAndInverseCombineRemovesTheActiveLeds()
        {
            LedMatrixData clipboard = new LedMatrixData();
            clipboard.SetLeds(DrawPicture());
            LedMatrix matrix = new LedMatrix();
            matrix.Leds[2 * 8 + 2].LedActive();
            matrix.Leds[1 * 8 + 1].LedActive();

            // Combining only switches clipboard LEDs on. (2,2) stays, and (1,1), already on, stays
            // on.
            matrix.CombineMatrix(clipboard);
            bool[] expected = States(DrawPicture());
            expected[2 * 8 + 2] = true;
            Assert.Equal(expected, States(matrix));

            // This switches off every LED that is on in the clipboard, including (1,1), which was
            // on before the combine. So this is not an undo; only (2,2) remains.
            matrix.InverseCombineMatrix(clipboard);
            expected = new bool[64];
            expected[2 * 8 + 2] = true;
            Assert.Equal(expected, States(matrix));
        }

        [Fact]
        public void ConfigurationComesBackFromItsXmlFile()
        {
            MMM8x8Configuration configuration = new MMM8x8Configuration();
            LedMatrixData first = new LedMatrixData();
            first.SetLeds(DrawPicture());
            first.TimeSeconds = 25;
            first.TimeDecimalPlaces = 5;
            LedMatrixData second = new LedMatrixData();
            second.SetLeds(new LedMatrix());
            configuration.MatrixData.Add(first);
            configuration.MatrixData.Add(second);
            // A copy as a third frame must be written and read back as its own frame.
            configuration.MatrixData.Add(new LedMatrixData(first));
            configuration.MovingText = "Hallo Welt";
            configuration.TextSpeed = 200;

            // As SaveMMM8x8Configuration and OpenMMM8x8Configuration do it.
            string filename = Path.GetTempFileName();
            XmlSerializer serializer = new XmlSerializer(typeof(MMM8x8Configuration));
            TextWriter writer = new StreamWriter(filename);
            serializer.Serialize(writer, configuration);
            // Closing flushes the file before it is read.
            writer.Close();
            TextReader reader = new StreamReader(filename);
            MMM8x8Configuration read = (MMM8x8Configuration)serializer.Deserialize(reader);
            reader.Close();
            File.Delete(filename);

            Assert.Equal(configuration.MatrixData.Select(frame => frame.GetDisplayData()),
                         read.MatrixData.Select(frame => frame.GetDisplayData()));
            // second never set TimeSeconds and reads back 0.
            Assert.Equal(new List<int> { 25, 0, 25 }, read.MatrixData.Select(frame => frame.TimeSeconds).ToList());
            Assert.Equal("Hallo Welt", read.MovingText);
            Assert.Equal(200, read.TextSpeed);
        }
    }
}
