/*
 * The two rendering intents the ICC conversions accept. The values are the ICC intent numbers, which
 * the colour engines take as they are.
 */
namespace RenraVik.Pdf;

public enum IccRenderingIntent { Perceptual = 0, RelativeColorimetric = 1 }
