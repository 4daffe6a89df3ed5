/*
 * Renders the launcher's animated backdrop onto a caller's Graphics: slanted rain, timed lightning
 * with a colour wash and forked bolts, and a light sweep across a crest image. The constructor
 * scales the crest once and derives a per-pixel alpha mask and a highlight profile, which
 * PaintReflection combines into a reused premultiplied bitmap on each frame. Rain positions and
 * bolt shapes come from the deterministic Hash, so they depend only on elapsed time or strike
 * number. Lightning keeps state: it tracks the current strike and caches that strike's bolt paths
 * until the strike changes. Verify renders sample frames and throws InvalidDataException if an
 * effect is missing, static or drawn outside the crest.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class LauncherAtmosphere : IDisposable
{
    /// <summary>
    /// Screen size that rain and lightning are laid out for; Verify's sample bitmap has this size.
    /// </summary>
    public const int Width = 1280, Height = 637;
    private const int ReflectionRadius = 66;
    /// <summary>
    /// Diagonal shifts the reflection band 0.58 px left per row. Rain world units are divided by
    /// RainScale, so one world unit spans 1.2 screen pixels.
    /// </summary>
    private const double Diagonal = 0.58, RainScale = 5 / 6.0;
    private readonly Bitmap reflection;
    /// <summary>
    /// mask holds one alpha per crest pixel. pixels first holds the scaled crest in BGRA order,
    /// then serves as the frame buffer for each reflection frame.
    /// </summary>
    private readonly byte[] mask, pixels;
    /// <summary>
    /// Pens work in pairs: rain layer one uses indices 0 and 1, layer two uses 2 and 3. The higher
    /// index draws the full streak and the lower one a brighter 60% overlay.
    /// </summary>
    private readonly Pen[] rainPens = new Pen[] { new Pen(Color.FromArgb(57, 177, 147, 193), 1.05f), new Pen(Color.FromArgb(29, 177, 147, 193), .9f), new Pen(Color.FromArgb(78, 177, 147, 193), 1.25f), new Pen(Color.FromArgb(39, 177, 147, 193), .95f) };
    /// <summary>
    /// Brightness across the sweep band, indexed by pixel offset from the band centre plus
    /// ReflectionRadius, giving 133 entries.
    /// </summary>
    private readonly float[] highlight = new float[ReflectionRadius * 2 + 1];
    private int strike;
    /// <summary>
    /// strikeStart is the start time of the current strike in seconds. lastWeatherTime detects
    /// elapsed going backwards so the strike sequence can restart.
    /// </summary>
    private double strikeStart = 2.7, lastWeatherTime;

    public LauncherAtmosphere(Image crest, int width)
    {
        // Keeps the crest's aspect ratio at the requested width, e.g. a 400×200 crest at width 300
        // becomes 300×150.
        int height = (int)Math.Round(width * (double)crest.Height / crest.Width);
        reflection = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        mask = new byte[width * height]; pixels = new byte[mask.Length * 4];
        using (Bitmap source = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
            // SourceCopy writes the crest's alpha exactly instead of blending it over the blank
            // bitmap.
            using (Graphics crestSurface = Graphics.FromImage(source)) { crestSurface.CompositingMode = CompositingMode.SourceCopy; crestSurface.DrawImage(crest, 0, 0, width, height); }
            BitmapData bits = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // A 32-bit row has no padding, so the locked bits are copied as one block of
            // width×height×4 bytes.
            try { Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length); } finally { source.UnlockBits(bits); }
        }
        for (int pixel = 0; pixel < mask.Length; pixel++) {
            int bgra = pixel * 4;
            // Weighted luma from R, G and B in a 3:6:1 ratio; bytes are stored B, G, R, A.
            int luma = (pixels[bgra + 2] * 3 + pixels[bgra + 1] * 6 + pixels[bgra]) / 10;
            // Opaque white gives 255 and opaque black 112, so dark areas still catch some light,
            // while transparent pixels give 0 and are never lit.
            mask[pixel] = (byte)(pixels[bgra + 3] * (112 + luma * 143 / 255) / 255);
        }
        for (int x = -ReflectionRadius; x <= ReflectionRadius; x++) {
            double core = x / 27.0, glint = x / 9.0, stripe = (x + 15) / 4.2;
            // Sum of three Gaussians: a wide core, a narrow glint and a small stripe offset 15 px
            // to one side. At the centre they add to about 1.04, which is capped at 1.
            highlight[x + ReflectionRadius] = (float)Math.Min(1, .39 * Math.Exp(-core * core) + .65 * Math.Exp(-glint * glint) + .11 * Math.Exp(-stripe * stripe));
        }
    }

    private static double Fraction(double n) { return n - Math.Floor(n); }
    /// <summary>
    /// Maps a coordinate pair to a repeatable value in [0, 1). Equal inputs always give the same
    /// value, which keeps rain gaps and bolt jitter stable from frame to frame.
    /// </summary>
    private static double Hash(double x, double y)
    {
        double a = Fraction(x * .1031), b = Fraction(y * .103), c = Fraction(x * .0973);
        double dot = a * (b + 33.33) + b * (c + 33.33) + c * (a + 33.33);
        return Fraction((a + b + 2 * dot) * (c + dot));
    }

    public void PaintRain(Graphics g, double elapsed)
    {
        // Wrapping time every hour keeps travel distances small enough for float precision. The
        // far layer is slower and sparser; the near layer is offset by 53 units.
        RainLayer(g, elapsed % 3600, 190, 19, 80, 9, 0, 0);
        RainLayer(g, elapsed % 3600, 335, 32, 105, 15, 53, 2);
    }

    private void RainLayer(Graphics g, double elapsed, int speed, int pitchX, int pitchY, int length, int offset, int pen)
    {
        // 73 diagonal lanes span the screen around the centre column at x = 640.
        for (int lane = -36; lane <= 36; lane++) {
            // Each lane gets its own speed, between 0.85 and 1.15 times the layer speed, and its
            // own phase, so lanes do not fall in step.
            double seed = Hash(lane, 19), travel = elapsed * speed * (.85 + .3 * seed) + seed * 173;
            // World-space range of drop ends that map from screen y = Height up to y = 0, widened
            // by one streak length so drops entering at the top are drawn.
            double startY = (360 - Height) * RainScale + offset + travel, endY = 360 * RainScale + offset + travel + length;
            for (int band = (int)Math.Floor(startY / pitchY); band <= endY / pitchY; band++) {
                double chance = Hash(lane, band);
                // About a quarter of the band slots are left empty, which breaks up the grid.
                if (chance < .26) continue;
                double worldY = band * pitchY - travel;
                // As travel grows, worldY falls and y grows, so drops move down. x places the drop
                // at a random spot inside its lane, then adds a slant of 0.23 per unit of height.
                float y = (float)(360 - (worldY - offset) / RainScale), x = (float)(640 + (lane * pitchX + 2 + (pitchX - 4) * chance + .23 * (band * pitchY - travel) - offset) / RainScale), l = (float)(length / RainScale);
                if (y < 0 || y > Height + length || x < -6 || x > Width + 6) continue;
                // The streak runs from upper right to the drop head at (x, y), with the same 0.23
                // slant as the lanes.
                g.DrawLine(rainPens[pen + 1], x + l * .23f, y - l, x, y);
                g.DrawLine(rainPens[pen], x + l * .6f * .23f, y - l * .6f, x, y);
            }
        }
    }

    // CSS-equivalent envelope: rise 25ms, linear flash, then exponential decay. Seeded strikes are ~9s apart.
    public double LightningIntensity(double elapsed)
    {
        // When time moves backwards, for example after Verify or a restart, the strike sequence
        // returns to its first strike at 2.7 s.
        if (elapsed < lastWeatherTime) { strike = 0; strikeStart = 2.7; branches = null; }
        lastWeatherTime = elapsed;
        // A strike lasts 0.85 s. The gap to the next one is 6.65 s plus (strike × 2.73) mod 4,
        // e.g. 6.65 + 2.73 = 9.38 s after the first strike. Changing strike drops the cached bolt
        // paths.
        while (elapsed - strikeStart >= .85) { strike++; strikeStart += 6.65 + strike * 2.73 % 4; branches = null; }
        double age = elapsed - strikeStart;
        // At elapsed 2.73 the age is 0.03, so the rise factor is capped at 1 and the result is
        // exp(−0.162) ≈ 0.85.
        return age <= 0 ? 0 : Math.Min(1, age / .025) * Math.Exp(-age * 5.4);
    }

    public void PaintLightning(Graphics g, double elapsed)
    {
        double light = LightningIntensity(elapsed);
        // Near the end of a strike the wash alphas would round to zero, so drawing is skipped.
        if (light < .008) return;
        Rectangle bounds = new Rectangle(0, 0, Width, Height);
        using (LinearGradientBrush wash = new LinearGradientBrush(bounds, Color.FromArgb((int)(82 * light), 223, 188, 233), Color.FromArgb((int)(33 * light), 170, 127, 166), LinearGradientMode.Vertical))
            g.FillRectangle(wash, bounds);
        // One path per branch and three stroke layers: glow, core, and a thin secondary layer.
        if (branches == null) {
            // Stepping by the golden-ratio fraction spreads successive strikes across 2.5%–97.5%
            // of the width. The seed gives each strike its own bolt shape.
            double origin = .025 + .95 * Fraction(strike * .618034 + .21), seed = 3 + strike % 71;
            // Forks share the main bolt's origin and seed, and their extra offsets are zero at
            // their top, so they start exactly on the main path at heights 0.79 and 0.86.
            branches = new PointF[][] { Bolt(origin, seed, 1, .46, 0), Bolt(origin, seed, .79, .66, 1), Bolt(origin, seed, .86, .58, 2) };
        }
        using (Pen glow = new Pen(Color.FromArgb((int)(58 * light), 186, 154, 242), 8)) using (Pen core = new Pen(Color.FromArgb((int)(247 * light), 247, 234, 255), 2.15f)) using (Pen thin = new Pen(Color.FromArgb((int)(198 * light), 238, 216, 254), 1.2f)) {
            foreach (PointF[] path in branches) g.DrawLines(glow, path);
            g.DrawLines(core, branches[0]);
            g.DrawLines(thin, branches[1]); g.DrawLines(thin, branches[2]);
        }
    }
    private PointF[][] branches;
    // The launcher keeps each strike's shape until the next strike.
    private static PointF[] Bolt(double origin, double seed, double top, double bottom, int fork)
    {
        // About 96 points per unit of height, plus the end point; the main bolt gets
        // ceil(0.54×96)+1 = 53 points.
        PointF[] points = new PointF[(int)Math.Ceiling((top - bottom) * 96) + 1];
        for (int i = 0; i < points.Length; i++) {
            double y = top - (top - bottom) * i / (points.Length - 1);
            double path = y * 22, cell = Math.Floor(path);
            // Interpolated value noise over 22 cells per unit of height, plus a triangle wave. The
            // (1 − y) term makes the bolt drift right as it descends.
            double jitter = (Hash(cell, seed) + (Hash(cell + 1, seed) - Hash(cell, seed)) * Fraction(path)) * .057 + Math.Abs(Fraction(y * 4.4 + seed) * 2 - 1) * .039 - .045 + (1 - y) * .17;
            // Fork 1 bends left and fork 2 bends right, each with a small sine wobble.
            if (fork == 1) jitter -= (.79 - y) * .46 - .008 * Math.Sin((.79 - y) * 78);
            if (fork == 2) jitter += (.86 - y) * .56 + .008 * Math.Sin((.86 - y) * 95);
            // y = 1 is the screen top and one unit spans 720 px, so the main bolt ends 389 px
            // down.
            points[i] = new PointF((float)(origin * Width + jitter * 720), (float)((1 - y) * 720));
        }
        return points;
    }

    public void PaintReflection(Graphics g, RectangleF bounds, double elapsed)
    {
        // The sweep repeats every 5.8 s and is visible only while elapsed mod 5.8 is between 0.36
        // and 2.23.
        double progress = (elapsed % 5.8 - .36) / 1.87;
        if (progress <= 0 || progress >= 1) return;
        int w = reflection.Width, h = reflection.Height;
        // The band centre at row 0 runs from −radius to past w + h×Diagonal + radius. Because
        // lower rows sit further left, the band starts and ends fully outside the crest.
        double start = -ReflectionRadius + progress * (w + h * Diagonal + ReflectionRadius * 2);
        // The buffer still holds the previous frame; only pixels inside the band are written, so
        // everything else must be cleared to transparent.
        Array.Clear(pixels, 0, pixels.Length);
        for (int row = 0; row < h; row++) {
            int band = (int)Math.Round(start - row * Diagonal);
            int left = Math.Max(0, band - ReflectionRadius), right = Math.Min(w - 1, band + ReflectionRadius);
            for (int x = left; x <= right; x++) {
                int pixel = row * w + x;
                // The crest mask limits the sweep to the crest's shape and brightness, and
                // highlight shapes it across the band.
                int alpha = (int)(mask[pixel] * highlight[x - band + ReflectionRadius]);
                if (alpha == 0) continue;
                int bgra = pixel * 4;
                // Premultiplied format requires each colour byte to be at most alpha. Blue is
                // slightly lower, which gives a faintly warm white.
                pixels[bgra] = (byte)(alpha * 249 / 255);
                pixels[bgra + 1] = (byte)alpha;
                pixels[bgra + 2] = (byte)alpha;
                pixels[bgra + 3] = (byte)alpha;
            }
        }
        BitmapData target = reflection.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try { Marshal.Copy(pixels, 0, target.Scan0, pixels.Length); } finally { reflection.UnlockBits(target); }
        g.DrawImage(reflection, bounds);
    }

    /// <summary>
    /// Self-test. It advances the lightning state, and the reflection must fit inside Width×Height
    /// because it is read back from the sample bitmap.
    /// </summary>
    internal void Verify()
    {
        RectangleF bounds = new RectangleF(0, 0, reflection.Width, reflection.Height);
        using (Bitmap sample = new Bitmap(Width, Height)) using (Graphics g = Graphics.FromImage(sample)) {
            // These times give sweep progress of about 0.30 and 0.73, so the lit centre must move
            // at least 170 px right.
            double left = ReflectionCenter(sample, g, bounds, .92), right = ReflectionCenter(sample, g, bounds, 1.73);
            if (right - left < 170) throw new InvalidDataException("The crest reflection did not cross from left to right.");
            g.Clear(Color.Transparent); PaintRain(g, .4);
            // Counts alpha changes on a 3-pixel grid between frames 0.16 s apart; fewer than 60
            // changed samples means the rain is static.
            using (Bitmap before = (Bitmap)sample.Clone()) { g.Clear(Color.Transparent); PaintRain(g, .56); int moved = 0; for (int y = 38; y < Height; y += 3) for (int x = 14; x < Width; x += 3) if (sample.GetPixel(x, y).A != before.GetPixel(x, y).A) moved++; if (moved < 60) throw new InvalidDataException("Launcher rain did not move."); }
            g.Clear(Color.Transparent); PaintLightning(g, 2.73);
            Color topLight = sample.GetPixel(16, 45), lowerLight = sample.GetPixel(16, Height - 18);
            if (topLight.A < 50 || lowerLight.A < 12) throw new InvalidDataException("Launcher lightning did not light the backdrop.");
            // At 3.7 s the first strike is 1.0 s old, so it ends and the next starts at 12.08 s,
            // giving zero intensity and an empty frame.
            g.Clear(Color.Transparent); PaintLightning(g, 3.7);
            if (sample.GetPixel(16, 45).A != 0) throw new InvalidDataException("Launcher lightning did not fade.");
        }
    }
    /// <summary>
    /// Returns the alpha-weighted mean x of the drawn sweep, sampled every second pixel in both
    /// directions.
    /// </summary>
    private double ReflectionCenter(Bitmap sample, Graphics g, RectangleF bounds, double time)
    {
        g.Clear(Color.Transparent); PaintReflection(g, bounds, time);
        long alpha = 0, weightedX = 0;
        for (int y = 0; y < reflection.Height; y += 2) for (int x = 0; x < reflection.Width; x += 2) {
            int drawn = sample.GetPixel(x, y).A;
            // A drawn alpha above 1 where the mask is zero means light escaped the crest; alpha 1
            // is allowed for rounding.
            if (mask[y * reflection.Width + x] == 0 && drawn > 1) throw new InvalidDataException("The crest reflection escaped its alpha mask.");
            alpha += drawn; weightedX += (long)drawn * x;
        }
        if (alpha < 1000) throw new InvalidDataException("The crest reflection is missing.");
        return (double)weightedX / alpha;
    }
    /// <summary>
    /// Disposes the cached reflection bitmap and rain pens; lightning pens are created and disposed
    /// per frame.
    /// </summary>
    public void Dispose() { reflection.Dispose(); foreach (Pen pen in rainPens) pen.Dispose(); }
}
