/*
 * Each test class calls one helper here, and Names runs every theory once per variant. Each helper
 * takes the FM…CorePlatformWebGLJS snippets for webgl and the FMMediaCoreJS snippets otherwise,
 * always in the same order. FrameJS is added just before the script for the image codecs, so test
 * scripts can call frame and meanYDifference.
 */
using EvnoTro.FMMedia.Stubs;
using Xunit;

namespace EvnoTro.FMMedia.Tests
{
    /// <summary>
    /// Runs a codec's snippets of one variant as a page does (Init, encoder and decoder classes, both
    /// Create snippets at label 0), then the test's own script, and gives back what that prints.
    /// </summary>
    static class Variants
    {
        /// <summary>
        /// Any name other than webgl takes the FMMediaCoreJS branch in each helper below.
        /// </summary>
        public static TheoryData<string> Names => new TheoryData<string> { "default", "webgl" };

        // A 4:2:0 gradient moved by shift pixels, with U and V near 128, and the mean difference of two Y planes.
        public const string FrameJS = @"
function frame(width, height, shift)
{
    const yuv = new Uint8Array(width * height * 3 / 2);
    for (let y = 0; y < height; y++)
        for (let x = 0; x < width; x++)
            yuv[y * width + x] = 16 + ((x + shift) % width) * 2 + y * 2;
    for (let y = 0; y < height / 2; y++)
        for (let x = 0; x < width / 2; x++)
        {
            yuv[width * height + y * width / 2 + x] = 124 + (x >> 2);
            yuv[width * height * 5 / 4 + y * width / 2 + x] = 124 + (y >> 2);
        }
    return yuv;
}
function meanYDifference(a, b, width, height)
{
    let sum = 0;
    for (let i = 0; i < width * height; i++) sum += Math.abs(a[i] - b[i]);
    return sum / (width * height);
}
";

        /// <summary>
        /// In frame, a shift of 1 moves the pixel at x=63 to (63+1)%64 = 0, so that row starts
        /// again at 16+2y. For 64x48, U runs 124 to 131 across columns and V runs 124 to 129 down
        /// rows.
        /// </summary>
        public static string Jpeg(string variant, string script) => variant == "webgl"
            ? Page.Run(FMJPEGCorePlatformWebGLJS.fmjpeg_core_InitJS, FMJPEGCorePlatformWebGLJS.fmjpegEncoderJS, FMJPEGCorePlatformWebGLJS.fmjpegDecoderJS,
                FMJPEGCorePlatformWebGLJS.fmjpegEncoderCreateJS(0), FMJPEGCorePlatformWebGLJS.fmjpegDecoderCreateJS(0), FrameJS, script)
            : Page.Run(FMMediaCoreJS.fmjpeg_core_InitJS, FMMediaCoreJS.fmjpegEncoderJS, FMMediaCoreJS.fmjpegDecoderJS,
                FMMediaCoreJS.fmjpegEncoderCreateJS(0), FMMediaCoreJS.fmjpegDecoderCreateJS(0), FrameJS, script);

        /// <summary>
        /// No FrameJS here, because Opus scripts build their own PCM. channels goes to both Create
        /// snippets, and the sample rate is fixed at 48000.
        /// </summary>
        public static string Opus(string variant, int channels, string script) => variant == "webgl"
            ? Page.Run(FMOPUSCorePlatformWebGLJS.fmopus_core_InitJS, FMOPUSCorePlatformWebGLJS.fmopusEncoderJS, FMOPUSCorePlatformWebGLJS.fmopusDecoderJS,
                FMOPUSCorePlatformWebGLJS.fmopusEncoderCreateJS(0, 48000, channels, 2049, 4000), FMOPUSCorePlatformWebGLJS.fmopusDecoderCreateJS(0, 48000, channels), script)
            : Page.Run(FMMediaCoreJS.fmopus_core_InitJS, FMMediaCoreJS.fmopusEncoderJS, FMMediaCoreJS.fmopusDecoderJS,
                FMMediaCoreJS.fmopusEncoderCreateJS(0, 48000, channels, 2049, 4000), FMMediaCoreJS.fmopusDecoderCreateJS(0, 48000, channels), script);

        /// <summary>
        /// Encoder and decoder are both created for 64x48, the only frame size Vp8Tests sends.
        /// </summary>
        public static string Vp8(string variant, string script) => variant == "webgl"
            ? Page.Run(FMVPXCorePlatformWebGLJS.fmvpx_core_InitJS, FMVPXCorePlatformWebGLJS.fmvpxEncoderJS, FMVPXCorePlatformWebGLJS.fmvpxDecoderJS,
                FMVPXCorePlatformWebGLJS.fmvpxEncoderCreateJS(0, 64, 48, 30, 500, 30, 0, 1, 1), FMVPXCorePlatformWebGLJS.fmvpxDecoderCreateJS(0, 64, 48), FrameJS, script)
            : Page.Run(FMMediaCoreJS.fmvpx_core_InitJS, FMMediaCoreJS.fmvpxEncoderJS, FMMediaCoreJS.fmvpxDecoderJS,
                FMMediaCoreJS.fmvpxEncoderCreateJS(0, 64, 48, 30, 500, 30, 0, 1, 1), FMMediaCoreJS.fmvpxDecoderCreateJS(0, 64, 48), FrameJS, script);
    }
}
