using Microsoft.Research.Kinect.Nui;

namespace KBot.Tests
{
    /// <summary>Kinect frames as the sensor gives them, built by the tests.</summary>
    internal static class Frames
    {
        /// <summary>An 80x60 depth frame, 2 bytes a pixel, every pixel at depth mm.</summary>
        public static ImageFrame Depth(int mm = 0)
        {
            // Row-major: pixel (x, y) starts at byte (y x 80 + x) x 2.
            byte[] bits = new byte[80 * 60 * 2];
            ImageFrame frame = new ImageFrame(new PlanarImage(80, 60, 2, bits));
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 80; x++)
                    SetDepth(frame, x, y, mm);
            return frame;
        }

        public static void SetDepth(ImageFrame frame, int x, int y, int mm)
        {
            // For example, (60, 29) starts at (29 x 80 + 60) x 2 = 4760. Nothing checks that x is
            // 0..79 and y is 0..59.
            int i = (y * 80 + x) * 2;
            // Low byte first: 2000 (0x07D0) is stored as 0xD0, 0x07. Depths above 65535 lose their
            // high bits.
            frame.Image.Bits[i] = (byte)(mm & 0xFF);
            frame.Image.Bits[i + 1] = (byte)(mm >> 8);
        }

        /// <summary>A white 640x480 colour frame, 4 bytes a pixel (BGRX).</summary>
        public static ImageFrame Colour()
        {
            byte[] bits = new byte[640 * 480 * 4];
            for (int i = 0; i < bits.Length; i++)
                bits[i] = 255;
            return new ImageFrame(new PlanarImage(640, 480, 4, bits));
        }

        /// <summary>
        /// Draws a glyph (25 characters, '0' dark) of 20-pixel cells whose box, once the detector has
        /// mirrored the picture, starts at (left, top). The Kinect picture is mirrored, so it is drawn mirrored.
        /// </summary>
        public static void DrawGlyph(ImageFrame frame, string cells, int left, int top)
        {
            const int cell = 20;
            // The 100 x 100 box must lie inside 640 x 480; nothing checks it.
            for (int y = 0; y < 5 * cell; y++)
            {
                for (int x = 0; x < 5 * cell; x++)
                {
                    // Cells are read five to a row: cell (row, col) is cells[row x 5 + col].
                    byte shade = cells[(y / cell) * 5 + x / cell] == '0' ? (byte)0 : (byte)255;
                    // Mirrored across the 640-pixel width: left 110 puts the box at x 529 down to
                    // 430.
                    int mirroredX = 639 - (left + x);
                    int i = ((top + y) * 640 + mirroredX) * 4;
                    // Only B, G and R are set; X keeps its 255.
                    frame.Image.Bits[i] = frame.Image.Bits[i + 1] = frame.Image.Bits[i + 2] = shade;
                }
            }
        }
    }
}
