/*
 * Runs xUnit theories over JPEG snippets for both variants through Variants.Jpeg. Each one
 * compares the line its script prints with an expected string. The scripts use the encoder and
 * decoder at index 0 and the frame and meanYDifference helpers from FrameJS. Output is trimmed so
 * the newline that console.log adds does not matter.
 */
using Xunit;

namespace EvnoTro.FMMedia.Tests
{
    public class JpegTests
    {
        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void EncodesAnI420FrameAndDecodesItBack(string variant)
        {
            var output = Variants.Jpeg(variant, @"
const yuv = frame(64, 48, 0);
const jpeg = Uint8Array.from(fmjpegEncoderArray[0].Encode(yuv, 64, 48, 90, false));
const decoded = fmjpegDecoderArray[0].Decode(jpeg);
console.log(jpeg[0].toString(16), jpeg[1].toString(16), jpeg[jpeg.length - 2].toString(16), jpeg[jpeg.length - 1].toString(16),
    decoded.length, fmjpegDecoderArray[0].GetWidth(), fmjpegDecoderArray[0].GetHeight(), meanYDifference(yuv, decoded, 64, 48) < 3);
");
            // ff d8 and ff d9 are the JPEG start-of-image and end-of-image markers. 4608 is
            // 64*48*3/2, the I420 size. A mean Y difference under 3 allows for lossy coding at
            // quality 90.
            Assert.Equal("ff d8 ff d9 4608 64 48 true", output.Trim());
        }

        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void ASmallerFrameAfterALargerOneReportsItsOwnSize(string variant)
        {
            // The same decoder first gets a 64x48 frame and then a 48x32 one, so the length and
            // GetWidth/GetHeight must follow the second frame.
            var output = Variants.Jpeg(variant, @"
fmjpegDecoderArray[0].Decode(Uint8Array.from(fmjpegEncoderArray[0].Encode(frame(64, 48, 0), 64, 48, 90, false)));
const decoded = fmjpegDecoderArray[0].Decode(Uint8Array.from(fmjpegEncoderArray[0].Encode(frame(48, 32, 0), 48, 32, 90, false)));
console.log(decoded.length, fmjpegDecoderArray[0].GetWidth(), fmjpegDecoderArray[0].GetHeight());
");
            // 2304 is 48*32*3/2.
            Assert.Equal("2304 48 32", output.Trim());
        }

        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void ASmallFrameAndANoisyFrameAtFullQualityFitTheOutputBuffer(string variant)
        {
            // The noisy frame comes from a linear congruential step that keeps the top byte of
            // each 32-bit state, which gives content that compresses poorly. It is encoded at
            // quality 100, so its JPEG is large.
            var output = Variants.Jpeg(variant, @"
const noisy = new Uint8Array(64 * 48 * 3 / 2);
for (let i = 0, s = 1; i < noisy.length; i++) { s = (Math.imul(s, 1103515245) + 12345) >>> 0; noisy[i] = s >>> 24; }
const small = fmjpegDecoderArray[0].Decode(Uint8Array.from(fmjpegEncoderArray[0].Encode(frame(16, 16, 0), 16, 16, 90, false)));
const large = fmjpegDecoderArray[0].Decode(Uint8Array.from(fmjpegEncoderArray[0].Encode(noisy, 64, 48, 100, false)));
console.log(small.length, large.length);
");
            // 384 is 16*16*3/2 and 4608 is 64*48*3/2, so both frames must decode in full.
            Assert.Equal("384 4608", output.Trim());
        }

        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void BytesThatAreNotAJpegDecodeToNull(string variant)
        {
            // Ten bytes that do not start with ff d8; console.log prints a null result as null.
            var output = Variants.Jpeg(variant, "console.log(fmjpegDecoderArray[0].Decode(Uint8Array.from([1, 2, 3, 4, 5, 6, 7, 8, 9, 10])));");
            Assert.Equal("null", output.Trim());
        }
    }
}
