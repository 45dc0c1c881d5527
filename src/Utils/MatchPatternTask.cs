/*
 * Finds occurrences of a pattern image inside an input image and returns them as scored positions
 * with rotation. MatchPatternTask is set up through its properties, and Run then resolves the raw
 * images, falling back to the adorned images. Run converts both images to 16-bit straight gray and
 * configures an ImagePatternMatch with threshold acceptance, filter, rotation search and optional
 * pattern scaling. It then executes the match and turns a failed execution into a result marked
 * unsuccessful. TranslateCollection keeps matches above ScoreThreshold, can drop those whose
 * pattern would cross the image border, and converts the remaining pixel positions into
 * coordinates centred on the image.
 */
using Rendario.Imaging.RawImage;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.RawImageImplementation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Immutable result of one accepted match. When built by Run, Location is in the centred
    /// logical coordinates from TranslatePixelsToLogicalCoordinates, not in pixels.
    /// </summary>
    public class MatchResult
    {
        private readonly double score;
        private readonly Point patternLocation;
        private readonly double rotation;

        public MatchResult(double matchScore, Point matchLocation, double matchRotation)
        {
            score = matchScore;
            patternLocation = matchLocation;
            rotation = matchRotation;
        }

        public double Score
        {
            get { return score; }
        }

        public Point Location
        {
            get { return patternLocation; }
        }

        public double Rotation
        {
            get { return rotation; }
        }
    }

    public class MatchResultList : List<MatchResult>
    {
    }

    public class MatchPatternTask
    {
        /// <summary>
        /// Both images are recoded to this bit depth before matching, so the matcher always
        /// receives the same sample format whatever the source images use.
        /// </summary>
        private const int ColorDepth = 16;
        private const double DefaultScalingFactor = 1.0;
        /// <summary>
        /// All angle properties are in radians. For example, 10 degrees times this constant is
        /// about 0.1745.
        /// </summary>
        private const double DegreeToRadian = Math.PI / 180.0;

        public AdornedImage InputImage { get; set; }
        public RawImage InputRawImage { get; set; }
        public AdornedImage PatternImage { get; set; }
        public RawImage PatternRawImage { get; set; }
        public AdornedImage MatchImage { get; set; }
        /// <summary>
        /// Passed on as the maximum number of matches the acceptance stage keeps.
        /// </summary>
        public int ExpectedNumberOfMatches { get; set; }
        public double ScoreThreshold { get; set; }
        /// <summary>
        /// Applied to the pattern only; the input image is never rescaled.
        /// </summary>
        public double Scale { get; set; }
        public PatternMatchFilters FilterToApply { get; set; }
        public double FilterDeviation { get; set; }
        public bool IgnoreClippedPattern { get; set; }
        public bool RotationalCorrectionEnabled { get; set; }
        /// <summary>
        /// Nominal angle, half-width of the search range and step of the rotation search, each in
        /// radians.
        /// </summary>
        public double NominalAngle { get; set; }
        public double SearchRangeAngle { get; set; }
        public double IncrementAngle { get; set; }

        public MatchPatternTask()
        {
            ExpectedNumberOfMatches = 1;
            ScoreThreshold = 0;
            Scale = DefaultScalingFactor;
            FilterToApply = PatternMatchFilters.None;
            FilterDeviation = 1.0;
            ScoreThreshold = 0.0;
            IgnoreClippedPattern = true;
            RotationalCorrectionEnabled = false;
            NominalAngle = 0.0;
            SearchRangeAngle = 10.0 * DegreeToRadian; //(+-) 10 degrees => 20 degrees search range
            IncrementAngle = 0.1 * DegreeToRadian; //0.1 degrees search increment
        }

        public MatchResultList Run()
        {
            // Raw images take precedence. An adorned image is read only when its raw property is
            // null, and its Image is then stored into that raw property, so a later Run keeps
            // using it even if InputImage or PatternImage is replaced.
            if (InputRawImage == null)
            {
                if (InputImage == null)
                {
                    throw new Exception("Attempted pattern match without input image. (null reference)");
                }
                else
                {
                    InputRawImage = InputImage.Image;
                }
            }
            if (PatternRawImage == null)
            {
                if (PatternImage == null)
                {
                    throw new Exception("Attempted pattern match without reference pattern. (null reference image)");
                }
                else
                {
                    PatternRawImage = PatternImage.Image;
                }
            }

            ImagePatternMatch imagePatternMatcher = new ImagePatternMatch();
            IImageMatchResults matchResults;

            try
            {
                // These strategy settings are fixed for every run. Only the filter, rotation and
                // acceptance values come from the properties.
                imagePatternMatcher.MatchStrategy = new PatternMatchAlgorithm();
                imagePatternMatcher.MatchStrategy.Standard = true;
                imagePatternMatcher.MatchStrategy.DeteriorationCorrection = true;
                imagePatternMatcher.MatchStrategy.DeteriorationThreshold = 1.0;
                imagePatternMatcher.PatternLocation = Rectangle.Empty;
                imagePatternMatcher.RotationThreshold = 0;

                //Filters
                imagePatternMatcher.MatchStrategy.FilterToApply = FilterToApply;
                imagePatternMatcher.MatchStrategy.FilterDeviation = FilterDeviation;

                //Images
                RIPL rawImageProcessor = new RIPL();
                // The matcher works on the recoded images. The untouched InputRawImage is still
                // used later for the image size in result filtering and coordinates.
                imagePatternMatcher.InputImage = (RawImage)rawImageProcessor.Conversions.Recode(InputRawImage,
                    RIPL.Reformat_Layout.ConventionalMonoChromatic,
                    ColorDepth,
                    Encoding.GRAYSTRAIGHT);

                imagePatternMatcher.PatternImage = (RawImage)rawImageProcessor.Conversions.Recode(PatternRawImage,
                    RIPL.Reformat_Layout.ConventionalMonoChromatic,
                    ColorDepth,
                    Encoding.GRAYSTRAIGHT);

                // Acceptance keeps at most ExpectedNumberOfMatches results at ScoreThreshold.
                // TranslateCollection applies the threshold again, as a strict greater-than test.
                AcceptByThreshold acceptance = new AcceptByThreshold();
                acceptance.MaxNumberOfMatches = ExpectedNumberOfMatches;
                acceptance.Threshold = ScoreThreshold;
                imagePatternMatcher.Acceptance = acceptance;

                // Rotational Correction Search parameters
                imagePatternMatcher.MatchStrategy.EnableRotationCorrection = RotationalCorrectionEnabled;
                // These values are handed to the matcher even when rotation correction is
                // disabled.
                imagePatternMatcher.MatchStrategy.NominalRotation = NominalAngle;
                imagePatternMatcher.MatchStrategy.RangeOfRotation = SearchRangeAngle; 
                imagePatternMatcher.MatchStrategy.IncrementOfRotation = IncrementAngle; 

                //Scaling
                if (Scale != DefaultScalingFactor)
                {
                    // Runs only when Scale differs exactly from 1.0. The scaled pattern replaces
                    // the recoded one, so its size is the one used later in the border test.
                    imagePatternMatcher.PatternImage = ScaleImage(rawImageProcessor,
                        imagePatternMatcher.PatternImage, Scale);
                }
            }
            catch
            {
                throw;
            }

            try
            {
                // Any exception from Execute is swallowed and replaced by a result marked
                // Unsuccesful, so Run continues to translate results and set MatchImage instead of
                // throwing.
                matchResults = imagePatternMatcher.Execute();
            }
            catch (Exception)
            {
                matchResults = new ImageMatchResults()
                {
                    ImageMatchStatus = SuccesStatus.Unsuccesful
                };
            }

            // Results are measured against the original input and the pattern as it was searched,
            // scaled where Scale is set.
            MatchResultList results = TranslateCollection(matchResults, InputRawImage.Descriptor, imagePatternMatcher.PatternImage.Descriptor);

            // Wraps the matcher's match image for callers; it is replaced on every Run.
            MatchImage = new AdornedImage((RawImage)matchResults.MatchImage, null);

            return results;
        }

        /// <summary>
        /// If the pattern location is within a border which equals half of the pattern match width and height from the
        /// original image border, ignore the match.
        /// </summary>
        /// <param name="matchResults"></param>
        /// <param name="imageSize"></param>
        /// <param name="patternSize"></param>
        /// <returns></returns>
        private MatchResultList TranslateCollection(IImageMatchResults matchResults, DescriptorData imageSize, DescriptorData patternSize)
        {
            MatchResultList resultCollection = new MatchResultList();

            // Score must be strictly above ScoreThreshold, so with the default of 0 a match
            // scoring exactly 0 is dropped.
            for (int i = 0; i < matchResults.ResultCollection.Count; i++)
            {
                Match match = (Match)matchResults.ResultCollection[i];
                if (match.Score > ScoreThreshold)
                {
                    if (IgnoreClippedPattern)
                    {
                        // Position is treated as the pattern centre. With a 100-pixel-wide pattern
                        // in a 1000-pixel-wide image, X must lie within 50 to 950; X = 40 gives
                        // -10 and the match is skipped.
                        if (match.Position.X - patternSize.Width / 2.0f < 0)
                        {
                            continue;
                        }
                        else if (match.Position.X + patternSize.Width / 2.0f > imageSize.Width)
                        {
                            continue;
                        }
                        else if (match.Position.Y - patternSize.Height / 2.0f < 0)
                        {
                            continue;
                        }
                        else if (match.Position.Y + patternSize.Height / 2.0f > imageSize.Height)
                        {
                            continue;
                        }
                    }

                    Point position = TranslatePixelsToLogicalCoordinates(match.Position, imageSize.Width, imageSize.Height);
                    resultCollection.Add(new MatchResult(match.Score, position,
                        (double)match.Rotation));
                }
            }

            return resultCollection;
        }

        /// <summary>
        /// Maps a pixel position to a system centred on the image, with x running from -0.5 at the
        /// left edge to 0.5 at the right, and y flipped so up is positive. For example, pixel (750,
        /// 200) in a 1000 x 800 image becomes (0.25, 0.25).
        /// </summary>
        private static Point TranslatePixelsToLogicalCoordinates(PointF pixelPosition, int imageWidthInPixels, int imageHeightInPixels)
        {
            double logicalX = ((pixelPosition.X / (double)imageWidthInPixels) - 0.5);
            double logicalY = -((pixelPosition.Y / (double)imageHeightInPixels) - 0.5);
            return new Point(logicalX, logicalY);
        }

        private static RawImage ScaleImage(RIPL rawImageProcessor, RawImage image, double scale)
        {
            // Scaled sizes are truncated. For example, a 101 x 75 pattern at 0.5 becomes 50 x 37.
            int scaledImageWidth = (int)(image.Descriptor.Width * scale);
            int scaledImageHeight = (int)(image.Descriptor.Height * scale);

            RawImage scaledImage = rawImageProcessor.Geometric.Scale(image,
                new Size(scaledImageWidth, scaledImageHeight));

            return scaledImage;
        }
    }
}
