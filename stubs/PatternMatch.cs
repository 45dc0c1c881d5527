// Stand-in for the maker's image-processing library (Rendario.ImageProcessing), which is not available
// here: the members MatchPatternTask uses. Recode converts the library's raw-image encodings to 16-bit
// grey, Scale resamples bilinearly, and Execute searches by normalized cross-correlation at every
// position where the pattern lies wholly inside the input. Rotation is not searched (every match has
// rotation 0), and the filter and deterioration settings are accepted but not applied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Imaging.RawImage;

namespace Rendario.ImageProcessing.Interface
{
    public enum PatternMatchFilters { None }

    public enum SuccesStatus { Succesful, Unsuccesful }

    public class Match
    {
        public double Score { get; set; }
        /// <summary>Centre of the pattern in input pixels.</summary>
        public PointF Position { get; set; }
        public double Rotation { get; set; }
    }

    public interface IImageMatchResults
    {
        IList ResultCollection { get; }
        object MatchImage { get; }
        SuccesStatus ImageMatchStatus { get; }
    }
}

namespace Rendario.ImageProcessing.Interface.Raw
{
    public class AdornedImage
    {
        public AdornedImage(RawImage image, object adornments)
        {
            Image = image;
        }

        public RawImage Image { get; private set; }
    }
}

namespace Rendario.ImageProcessing.RawImageImplementation
{
    using Rendario.ImageProcessing.Interface;

    public class ImageMatchResults : IImageMatchResults
    {
        public IList ResultCollection { get; } = new List<Match>();
        public object MatchImage { get; set; }
        public SuccesStatus ImageMatchStatus { get; set; }
    }

    public class PatternMatchAlgorithm
    {
        public bool Standard { get; set; }
        public bool DeteriorationCorrection { get; set; }
        public double DeteriorationThreshold { get; set; }
        public PatternMatchFilters FilterToApply { get; set; }
        public double FilterDeviation { get; set; }
        public bool EnableRotationCorrection { get; set; }
        public double NominalRotation { get; set; }
        public double RangeOfRotation { get; set; }
        public double IncrementOfRotation { get; set; }
    }

    public class AcceptByThreshold
    {
        public int MaxNumberOfMatches { get; set; }
        public double Threshold { get; set; }
    }

    public class ImagePatternMatch
    {
        public PatternMatchAlgorithm MatchStrategy { get; set; }
        public Rectangle PatternLocation { get; set; }
        public double RotationThreshold { get; set; }
        public RawImage InputImage { get; set; }
        public RawImage PatternImage { get; set; }
        public AcceptByThreshold Acceptance { get; set; }

        public IImageMatchResults Execute()
        {
            DescriptorData input = InputImage.Descriptor;
            DescriptorData pattern = PatternImage.Descriptor;
            if (pattern.Width < 1 || pattern.Height < 1 || pattern.Width > input.Width || pattern.Height > input.Height)
                throw new InvalidOperationException("The pattern does not fit in the input image.");

            // Pattern deviations from its mean; their sum is zero, so the correlation needs no
            // window mean in its numerator.
            int n = pattern.Width * pattern.Height;
            double[] patternValues = GreyValues(PatternImage);
            double[] inputValues = GreyValues(InputImage);
            double patternMean = patternValues.Average();
            for (int i = 0; i < n; i++)
                patternValues[i] -= patternMean;
            double patternEnergy = patternValues.Sum(v => v * v);

            int mapWidth = input.Width - pattern.Width + 1;
            int mapHeight = input.Height - pattern.Height + 1;
            double[] scores = new double[mapWidth * mapHeight];
            var matchImage = new RawImage(mapWidth, mapHeight, Encoding.GRAYSTRAIGHT, 16, Access.Modify);
            for (int oy = 0; oy < mapHeight; oy++)
            {
                for (int ox = 0; ox < mapWidth; ox++)
                {
                    double sum = 0, sumSquares = 0, cross = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double v = inputValues[(oy + i / pattern.Width) * input.Width + ox + i % pattern.Width];
                        sum += v;
                        sumSquares += v * v;
                        cross += v * patternValues[i];
                    }
                    double windowEnergy = sumSquares - sum * sum / n;
                    double score = windowEnergy > 0 && patternEnergy > 0 ? cross / Math.Sqrt(windowEnergy * patternEnergy) : 0;
                    scores[oy * mapWidth + ox] = score;
                    RIPL.SetGrey16(matchImage, ox, oy, (int)(Math.Max(0, Math.Min(1, score)) * 65535));
                }
            }

            var results = new ImageMatchResults { ImageMatchStatus = SuccesStatus.Succesful, MatchImage = matchImage };
            var accepted = new List<Point>();
            foreach (int index in Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]))
            {
                if (accepted.Count >= Acceptance.MaxNumberOfMatches || scores[index] <= Acceptance.Threshold)
                    break;
                var place = new Point(index % mapWidth, index / mapWidth);
                if (accepted.Any(a => Math.Abs(a.X - place.X) < pattern.Width && Math.Abs(a.Y - place.Y) < pattern.Height))
                    continue;
                accepted.Add(place);
                results.ResultCollection.Add(new Match
                {
                    Score = scores[index],
                    Position = new PointF(place.X + pattern.Width / 2f, place.Y + pattern.Height / 2f),
                    Rotation = 0
                });
            }
            return results;
        }

        /// <summary>The grey values of an image, read once, row by row.</summary>
        private static double[] GreyValues(RawImage image)
        {
            int width = image.Descriptor.Width;
            var values = new double[width * image.Descriptor.Height];
            for (int i = 0; i < values.Length; i++)
                values[i] = RIPL.GetGrey16(image, i % width, i / width);
            return values;
        }
    }

    public class RIPL
    {
        public enum Reformat_Layout { ConventionalMonoChromatic }

        public ConversionOperations Conversions { get; } = new ConversionOperations();
        public GeometricOperations Geometric { get; } = new GeometricOperations();

        public class ConversionOperations
        {
            /// <summary>Converts grey 8/16, RGB/BGR 24 and BGRA 32 images to 16-bit grey.</summary>
            public RawImage Recode(RawImage image, Reformat_Layout layout, int bits, Encoding encoding)
            {
                if (bits != 16 || encoding != Encoding.GRAYSTRAIGHT)
                    throw new NotSupportedException(string.Format("Recoding to {0}-bit {1} is not supported.", bits, encoding));
                DescriptorData source = image.Descriptor;
                var result = new RawImage(source.Width, source.Height, Encoding.GRAYSTRAIGHT, 16, Access.Modify);
                for (int y = 0; y < source.Height; y++)
                    for (int x = 0; x < source.Width; x++)
                        SetGrey16(result, x, y, GetGrey16(image, x, y));
                return result;
            }
        }

        public class GeometricOperations
        {
            /// <summary>Resamples a 16-bit grey image bilinearly to the given size.</summary>
            public RawImage Scale(RawImage image, Size size)
            {
                DescriptorData source = image.Descriptor;
                var result = new RawImage(size.Width, size.Height, Encoding.GRAYSTRAIGHT, 16, Access.Modify);
                for (int y = 0; y < size.Height; y++)
                {
                    double fy = Math.Max(0, Math.Min(source.Height - 1, (y + 0.5) * source.Height / size.Height - 0.5));
                    int y0 = (int)fy, y1 = Math.Min(y0 + 1, source.Height - 1);
                    for (int x = 0; x < size.Width; x++)
                    {
                        double fx = Math.Max(0, Math.Min(source.Width - 1, (x + 0.5) * source.Width / size.Width - 0.5));
                        int x0 = (int)fx, x1 = Math.Min(x0 + 1, source.Width - 1);
                        double top = GetGrey16(image, x0, y0) * (1 - (fx - x0)) + GetGrey16(image, x1, y0) * (fx - x0);
                        double bottom = GetGrey16(image, x0, y1) * (1 - (fx - x0)) + GetGrey16(image, x1, y1) * (fx - x0);
                        SetGrey16(result, x, y, (int)Math.Round(top * (1 - (fy - y0)) + bottom * (fy - y0)));
                    }
                }
                return result;
            }
        }

        internal static int GetGrey16(RawImage image, int x, int y)
        {
            DescriptorData d = image.Descriptor;
            byte[] p = image.Pixels;
            int i = d.Offset + y * d.StrideY + x * d.StrideX;
            if (d.Encoding == Encoding.GRAYSTRAIGHT && d.Bits == 8)
                return p[i] * 257;
            if (d.Encoding == Encoding.GRAYSTRAIGHT && d.Bits == 16)
                return p[i] | (p[i + 1] << 8);
            if (d.Encoding == Encoding.RGB && d.Bits == 24)
                return Luminance(p[i], p[i + 1], p[i + 2]);
            if ((d.Encoding == Encoding.BGR && d.Bits == 24) || (d.Encoding == Encoding.BGRA && d.Bits == 32))
                return Luminance(p[i + 2], p[i + 1], p[i]);
            throw new NotSupportedException(string.Format("{0}-bit {1} images are not supported.", d.Bits, d.Encoding));
        }

        internal static void SetGrey16(RawImage image, int x, int y, int value)
        {
            DescriptorData d = image.Descriptor;
            int i = d.Offset + y * d.StrideY + x * d.StrideX;
            image.Pixels[i] = (byte)value;
            image.Pixels[i + 1] = (byte)(value >> 8);
        }

        private static int Luminance(byte red, byte green, byte blue)
        {
            return (int)Math.Round((0.299 * red + 0.587 * green + 0.114 * blue) * 257);
        }
    }
}
