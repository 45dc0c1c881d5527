/*
 * Describes a named tint for grayscale display: which of red, green and blue it keeps, an opacity
 * from 0 to 1, and an optional inversion. These are precomputed both as double multipliers and as
 * byte multipliers equal to the alpha. Instances cannot be changed from outside the class, and the
 * static presets are found by name through FromString.
 */
namespace Rendario.Applications.Common.Utils
{
    using System;
    using System.Drawing;

    public class TransparentColor
    {
        public readonly static TransparentColor None = new TransparentColor("None", 1.0, true, true, true);
        public readonly static TransparentColor Inverted = new TransparentColor("Inverted", 0.5, true, true, true) { Invert = true };
        public readonly static TransparentColor Grayscale = new TransparentColor("Grayscale", 0.5, true, true, true);
        public readonly static TransparentColor Red = new TransparentColor("Red", 0.5, true, false, false);
        public readonly static TransparentColor Green = new TransparentColor("Green", 0.5, false, true, false);
        public readonly static TransparentColor Blue = new TransparentColor("Blue", 0.5, false, false, true);
        public readonly static TransparentColor Cyan = new TransparentColor("Cyan", 0.5, false, true, true);
        public readonly static TransparentColor Yellow = new TransparentColor("Yellow", 0.5, true, true, false);
        public readonly static TransparentColor Purple = new TransparentColor("Purple", 0.5, true, false, true);
        /// <summary>
        /// Must stay below the presets it lists, because static fields initialize in text order and
        /// an earlier position would capture nulls. None is not in this list, so FromString never
        /// returns it.
        /// </summary>
        public readonly static TransparentColor[] AvailableColors = new TransparentColor[]{Grayscale, Inverted, Red, Green, Blue, Yellow, Cyan, Purple};
        private double _transparency = 1;

        public string Name { get; private set; }
        public Color Color { get; private set; }
        public bool Invert { get; private set; }
        /// <summary>
        /// Derived from the byte multiplier, so a color whose transparency is under 1/255 gets
        /// alpha 0 and reports false here even for a requested channel.
        /// </summary>
        public bool HasRed { get { return RedMultiplierInt > 0; } }
        public bool HasGreen { get { return GreenMultiplierInt > 0; } }
        public bool HasBlue { get { return BlueMultiplierInt > 0; } }
        public double RedMultiplier { get; private set; }
        public double GreenMultiplier { get; private set; }
        public double BlueMultiplier { get; private set; }
        public byte Alpha { get { return this.Color.A; } }
        public byte RedMultiplierInt { get; private set; }
        public byte GreenMultiplierInt { get; private set; }
        public byte BlueMultiplierInt { get; private set; }

        public double Transparency
        {
            get
            {
                return _transparency;
            }
            private set
            {
                if (value < 0.0 || value > 1.0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                _transparency = value;
                // Alpha is truncated, so 0.5 gives (byte)127.5 = 127, while the red, green and
                // blue of Color are kept.
                this.Color = Color.FromArgb((byte)(_transparency * 255.0), Color);
            }
        }

        public TransparentColor(string name, double transparency, bool red, bool green, bool blue)
        {
            Name = name;
            // Alpha starts at 0 and is set by the Transparency setter below. That setter must run
            // before the multipliers, which read _transparency and Color.A.
            Color = Color.FromArgb(0, red ? 255 : 0, green ? 255 : 0, blue ? 255 : 0);
            Transparency = transparency;
            // For the 0.5 presets each kept channel gets 0.5 here and 127 in the byte multiplier
            // below; for None they are 1.0 and 255.
            RedMultiplier = red ? _transparency : 0;
            GreenMultiplier = green ? _transparency : 0;
            BlueMultiplier = blue ? _transparency : 0;
            byte alpha = this.Color.A;
            byte zero = 0;
            RedMultiplierInt = red ? alpha : zero;
            GreenMultiplierInt = green ? alpha : zero;
            BlueMultiplierInt = blue ? alpha : zero;
        }

        /// <summary>
        /// Scales each channel by its multiplier and truncates; Red at 0.5 turns R 200, G 100, B 50
        /// into alpha 127, red 100, green 0, blue 0.
        /// </summary>
        public Color MakeTransparentPreMultiplied(Color colorToMakeTransparent)
        {
            return Color.FromArgb(this.Color.A, (byte)(this.RedMultiplier * colorToMakeTransparent.R), (byte)(this.GreenMultiplier * colorToMakeTransparent.G), (byte)(this.BlueMultiplier * colorToMakeTransparent.B));
        }

        public override string ToString()
        {
            return Name;
        }

        public static TransparentColor FromString(string name)
        {
            foreach (TransparentColor transparentColor in TransparentColor.AvailableColors)
            {
                // Comparison is ordinal and case-sensitive, so a null, unknown or differently
                // cased name returns null.
                if (transparentColor.Name.Equals(name))
                {
                    return transparentColor;
                }
            }
            return null;
        }
    }
}
