/*
 * Builds one flat list of JavaScript snippets and passes it to Page.Run, then writes out the text
 * that comes back. The order inside the list matters. The three Init snippets come first, then the
 * six encoder and decoder class snippets, then the six Create snippets at label 0, and RoundTripJS
 * comes last, because it uses index 0 of every encoder and decoder array. The Create arguments fit
 * what the script sends: 64x48 frames and a 48000 Hz tone on one channel.
 */
using System;
using EvnoTro.FMMedia.Stubs;

namespace EvnoTro.FMMedia.Example
{
    /// <summary>
    /// Loads one variant's codecs into the page at label 0 (the default variant, or the WebGL one
    /// when the first argument is webgl), round-trips a frame and a tone through each, and prints
    /// what the page prints.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Worked sizes: a 64x48 I420 frame is 3072 luma bytes plus two 768-byte chroma planes,
        /// 4608 in all. Luma runs from 16 up to 16 + 126 + 94 = 236 and chroma stays at 128. The
        /// tone is 960 samples of 440 Hz at amplitude 8000, which is 20 ms at 48000 Hz and 1920
        /// bytes, passed as a byte view of the same buffer. All six instances are closed at the
        /// end.
        /// </summary>
        const string RoundTripJS =
@"
const width = 64, height = 48;
const yuv = new Uint8Array(width * height * 3 / 2).fill(128);
for (let y = 0; y < height; y++)
    for (let x = 0; x < width; x++)
        yuv[y * width + x] = 16 + x * 2 + y * 2;

const jpeg = fmjpegEncoderArray[0].Encode(yuv, width, height, 90, false);
const jpegYuv = fmjpegDecoderArray[0].Decode(jpeg);
console.log(`JPEG: ${yuv.length} bytes of I420 -> ${jpeg.length} bytes of JPEG -> ${jpegYuv.length} bytes of I420, ${fmjpegDecoderArray[0].GetWidth()}x${fmjpegDecoderArray[0].GetHeight()}`);

const pcm = new Int16Array(960);
for (let i = 0; i < pcm.length; i++) pcm[i] = Math.round(8000 * Math.sin(2 * Math.PI * 440 * i / 48000));
const opus = fmopusEncoderArray[0].Encode(new Uint8Array(pcm.buffer), 960, 16);
const decodedPcm = fmopusDecoderArray[0].Decode(opus, 960, 960, 16);
console.log(`Opus: ${pcm.byteLength} bytes of PCM -> ${opus.length} bytes of Opus -> ${decodedPcm.length} bytes of PCM`);

const vp8 = fmvpxEncoderArray[0].Encode(yuv);
const vp8Yuv = fmvpxDecoderArray[0].Decode(vp8);
console.log(`VP8: ${yuv.length} bytes of I420 -> ${vp8.length} bytes of VP8 -> ${vp8Yuv.length} bytes of I420, ${fmvpxDecoderArray[0].GetWidth()}x${fmvpxDecoderArray[0].GetHeight()}`);

for (const instance of [fmjpegEncoderArray[0], fmjpegDecoderArray[0], fmopusEncoderArray[0], fmopusDecoderArray[0], fmvpxEncoderArray[0], fmvpxDecoderArray[0]])
{
    instance.Close();
}
";

        /// <summary>
        /// Exits with whatever Page.Run throws, for example when node exits with a nonzero code.
        /// </summary>
        public static void Main(string[] args)
        {
            // Any first argument other than webgl, or none at all, picks the FMMediaCoreJS
            // snippets. Both lists keep the same order and the same Create arguments, so only the
            // class the snippets come from differs.
            var snippets = args.Length > 0 && args[0] == "webgl"
                ? new[]
                {
                    FMJPEGCorePlatformWebGLJS.fmjpeg_core_InitJS, FMOPUSCorePlatformWebGLJS.fmopus_core_InitJS, FMVPXCorePlatformWebGLJS.fmvpx_core_InitJS,
                    FMJPEGCorePlatformWebGLJS.fmjpegEncoderJS, FMJPEGCorePlatformWebGLJS.fmjpegDecoderJS,
                    FMOPUSCorePlatformWebGLJS.fmopusEncoderJS, FMOPUSCorePlatformWebGLJS.fmopusDecoderJS,
                    FMVPXCorePlatformWebGLJS.fmvpxEncoderJS, FMVPXCorePlatformWebGLJS.fmvpxDecoderJS,
                    FMJPEGCorePlatformWebGLJS.fmjpegEncoderCreateJS(0), FMJPEGCorePlatformWebGLJS.fmjpegDecoderCreateJS(0),
                    FMOPUSCorePlatformWebGLJS.fmopusEncoderCreateJS(0, 48000, 1, 2049, 4000), FMOPUSCorePlatformWebGLJS.fmopusDecoderCreateJS(0, 48000, 1),
                    FMVPXCorePlatformWebGLJS.fmvpxEncoderCreateJS(0, 64, 48, 30, 500, 30, 0, 1, 1), FMVPXCorePlatformWebGLJS.fmvpxDecoderCreateJS(0, 64, 48),
                    RoundTripJS,
                }
                : new[]
                {
                    FMMediaCoreJS.fmjpeg_core_InitJS, FMMediaCoreJS.fmopus_core_InitJS, FMMediaCoreJS.fmvpx_core_InitJS,
                    FMMediaCoreJS.fmjpegEncoderJS, FMMediaCoreJS.fmjpegDecoderJS,
                    FMMediaCoreJS.fmopusEncoderJS, FMMediaCoreJS.fmopusDecoderJS,
                    FMMediaCoreJS.fmvpxEncoderJS, FMMediaCoreJS.fmvpxDecoderJS,
                    FMMediaCoreJS.fmjpegEncoderCreateJS(0), FMMediaCoreJS.fmjpegDecoderCreateJS(0),
                    FMMediaCoreJS.fmopusEncoderCreateJS(0, 48000, 1, 2049, 4000), FMMediaCoreJS.fmopusDecoderCreateJS(0, 48000, 1),
                    FMMediaCoreJS.fmvpxEncoderCreateJS(0, 64, 48, 30, 500, 30, 0, 1, 1), FMMediaCoreJS.fmvpxDecoderCreateJS(0, 64, 48),
                    RoundTripJS,
                };
            // Write rather than WriteLine, so the returned text is passed on without an added line
            // break.
            Console.Write(Page.Run(snippets));
        }
    }
}
