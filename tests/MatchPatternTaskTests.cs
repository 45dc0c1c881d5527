/*
 * Exercises MatchPatternTask, which searches an input image for a pattern image and returns a list
 * of scored matches. Each test builds a known image, cuts or pastes the pattern into it, runs the
 * search and checks score, location, rotation or the size of the score image. Other tests check
 * failure cases: a missing input image throws, and a pattern that cannot fit gives an empty list.
 * A location is the pattern centre in logical coordinates: x is pixel x divided by width minus
 * 0.5, and y is 0.5 minus pixel y divided by height, so the image centre is (0, 0) and y grows
 * upward.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging.RawImage;
using Xunit;

namespace Rendario.Common.Utils.Tests
{
    public class MatchPatternTaskTests
    {
        /// <summary>A 48x40 grey image of reproducible noise.</summary>
        private static RawImage Noise()
        {
            // The fixed seed 7 gives the same noise on every run, so the cut pattern has a
            // repeatable best match.
            var random = new Random(7);
            var bytes = new byte[48 * 40];
            random.NextBytes(bytes);
            return TestImages.Raw(48, 40, Encoding.GRAYSTRAIGHT, 8, bytes);
        }

        [Fact]
        public void FindsAPatternCutFromTheImageAtItsPlace()
        {
            RawImage input = Noise();
            var task = new MatchPatternTask
            {
                InputRawImage = input,
                PatternRawImage = ImageUtilities.CopySubImage(input, new Rectangle(20, 12, 10, 8))
            };

            MatchResultList results = task.Run();

            MatchResult match = Assert.Single(results);
            Assert.Equal(1.0, match.Score, 6);
            // Pattern centre (25, 16) of a 48x40 image, in logical coordinates.
            Assert.Equal(25 / 48.0 - 0.5, match.Location.X, 6);
            // 0.5 - 16 / 40 = 0.1, and for x, 25 / 48 - 0.5 is about 0.0208.
            Assert.Equal(0.5 - 16 / 40.0, match.Location.Y, 6);
            Assert.Equal(0.0, match.Rotation);
            // The score image holds one value for each horizontal placement of the pattern: 48 -
            // 10 + 1 = 39 columns.
            Assert.Equal(48 - 10 + 1, task.MatchImage.Image.Descriptor.Width);
        }

        [Fact]
        public void FindsBothCopiesOfAColourPattern()
        {
            // Input and pattern go through the same 24-to-32-bit conversion, so their pixel
            // formats agree.
            RawImage input = ImageUtilities.Convert24RGBTo32BGRA(TestImages.Raw(48, 40, Encoding.RGB, 24, new byte[48 * 40 * 3]));
            RawImage pattern = ImageUtilities.Convert24RGBTo32BGRA(TestImages.Raw(4, 2, Encoding.RGB, 24,
                255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9,
                200, 200, 200, 0, 0, 0, 100, 100, 100, 255, 255, 255));
            // The 4x2 pattern pasted at (4, 30) has its centre at (6, 31), and the copy at (40, 6)
            // has its centre at (42, 7).
            ImageUtilities.PasteImage(input, new Point(4, 30), pattern);
            ImageUtilities.PasteImage(input, new Point(40, 6), pattern);
            // ExpectedNumberOfMatches = 2 asks the search to return both copies, not only the best
            // one.
            var task = new MatchPatternTask { InputRawImage = input, PatternRawImage = pattern, ExpectedNumberOfMatches = 2 };

            MatchResultList results = task.Run();

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Equal(1.0, r.Score, 6));
            // The order of the two matches is not asserted, so each is looked for with Contains
            // and a 1e-9 tolerance.
            Assert.Contains(results, r => Math.Abs(r.Location.X - (6 / 48.0 - 0.5)) < 1e-9 && Math.Abs(r.Location.Y - (0.5 - 31 / 40.0)) < 1e-9);
            Assert.Contains(results, r => Math.Abs(r.Location.X - (42 / 48.0 - 0.5)) < 1e-9 && Math.Abs(r.Location.Y - (0.5 - 7 / 40.0)) < 1e-9);
        }

        [Fact]
        public void RunWithoutInputImageThrows()
        {
            var task = new MatchPatternTask { PatternRawImage = Noise() };

            // Assert.Throws requires the exact type Exception; a subclass would fail the test.
            Assert.Throws<Exception>(() => task.Run());
        }

        [Fact]
        public void AFailingSearchGivesAnEmptyList()
        {
            RawImage input = Noise();
            // The 48x40 pattern is larger than the 4x4 input, so it has no placement, and Run
            // returns an empty list rather than throwing.
            var task = new MatchPatternTask { InputRawImage = ImageUtilities.CopySubImage(input, new Rectangle(0, 0, 4, 4)), PatternRawImage = input };

            Assert.Empty(task.Run());
        }

        [Fact]
        public void ScaleEnlargesThePatternBeforeTheSearch()
        {
            RawImage input = new RawImage(48, 40, Encoding.GRAYSTRAIGHT, 8, Access.Modify);
            // An 8x8 square of grey 200 at (20, 12) spans 20..27 and 12..19, so its centre is (24,
            // 16).
            ImageUtilities.PasteImage(input, new Point(20, 12), TestImages.Raw(8, 8, Encoding.GRAYSTRAIGHT, 8, Enumerable.Repeat((byte)200, 64).ToArray()));
            RawImage pattern = new RawImage(8, 8, Encoding.GRAYSTRAIGHT, 8, Access.Modify);
            // The pattern's 4x4 square at (2, 2) becomes 8x8 under Scale 2.0, the size of the
            // input square.
            ImageUtilities.PasteImage(pattern, new Point(2, 2), TestImages.Raw(4, 4, Encoding.GRAYSTRAIGHT, 8, Enumerable.Repeat((byte)200, 16).ToArray()));
            var task = new MatchPatternTask { InputRawImage = input, PatternRawImage = pattern, Scale = 2.0, ScoreThreshold = 0.9 };

            MatchResult match = Assert.Single(task.Run());

            // The enlarged square lies on the 8x8 square, whose centre (24, 16) is (0, 0.1).
            Assert.Equal(0.0, match.Location.X, 6);
            Assert.Equal(0.1, match.Location.Y, 6);
        }
    }
}
