using System;

public static class ColorUtils {

    /// <summary>
    /// Converts one sRGB component, nominally 0..1, to linear light. Input is not clamped, so
    /// values outside 0..1 go through the same formula. Example: 0.5 gives ((0.5 + 0.055) /
    /// 1.055)^2.4, about 0.214.
    /// </summary>
    public static double SrgbToLinear(double cs) {
        double cl;
        // NOTE: Not quite right... per page https://en.wikipedia.org/wiki/SRGB it should be either 0.0031308
        // or 0.04045 in both spots but it's a very minor difference, and 0.04045 is what this code was working
        // with before, so keeping 0.04045 here.
        if (cs <= 0.04045) {
            cl = cs / 12.92;
        } else {
            cl = Math.Pow((cs + 0.055) / 1.055, 2.4);
        }
        return cl;
    }

    public static double LinearToSrgb(double cl) {
        double cs;
        // Output is clamped to 0..1. Zero or negative input gives 0, and 1 or above gives 1.
        if (cl <= 0.0) {
            cs = 0.0;
        } else if (cl < 0.0031308) {
            cs = 12.92 * cl;
        } else if (cl < 1.0) {
            cs = 1.055 * Math.Pow(cl, (1.0/2.4)) - 0.055;
        } else {
            cs = 1.0;
        }
        return cs;
    }

    public static float SrgbToLinearF(float cs) {
        float cl;
        // NOTE: Not quite right... per page https://en.wikipedia.org/wiki/SRGB it should be either 0.0031308
        // or 0.04045 in both spots but it's a very minor difference, and 0.04045 is what this code was working
        // with before, so keeping 0.04045 here.
        if (cs <= 0.04045F) {
            cl = cs / 12.92F;
        } else {
            cl = (float)Math.Pow((cs + 0.055F) / 1.055F, 2.4F);
        }
        return cl;
    }

    public static float LinearToSrgbF(float cl) {
        float cs;
        // The literals here are doubles, so cl is widened to double for these comparisons only.
        if (cl <= 0.0) {
            cs = 0.0F;
        } else if (cl < 0.0031308) {
            cs = 12.92F * cl;
        } else if (cl < 1.0) {
            cs = 1.055F * (float)Math.Pow(cl, (1.0f / 2.4f)) - 0.055F;
        } else {
            cs = 1.0F;
        }
        return cs;
    }

}
